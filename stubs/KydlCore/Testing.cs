// Stand-in for the core library (named KydlCore and FensaroCore in ChestDecor): its test harness.
// Plug-ins mark hooks with [TestHook("key")]; the harness finds them by key, calls them with
// arguments given as text, and runs a class's in-game checks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace KydlCore.Common
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TestHookAttribute : Attribute
    {
        public string Key { get; }
        public TestHookAttribute(string key) { Key = key; }
    }

    public static class TestLabSupport
    {
        const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>The hook with this key in the loaded assemblies, or null.</summary>
        public static MethodInfo FindHook(string key) =>
            AppDomain.CurrentDomain.GetAssemblies().SelectMany(Methods)
                .FirstOrDefault(m => m.GetCustomAttribute<TestHookAttribute>()?.Key == key);

        /// <summary>The static methods of an assembly that refers to this library; none of one that can't be read.</summary>
        static IEnumerable<MethodInfo> Methods(Assembly a)
        {
            if (!a.GetReferencedAssemblies().Any(r => r.Name == typeof(TestLabSupport).Assembly.GetName().Name)) return Enumerable.Empty<MethodInfo>();
            try { return a.GetTypes().SelectMany(t => t.GetMethods(Statics)).ToList(); }
            catch (Exception) { return Enumerable.Empty<MethodInfo>(); }
        }

        /// <summary>
        /// Calls a hook; text arguments are converted to its parameter types (a GameObject by its
        /// name), missing optional ones take their defaults. An exception of the hook is rethrown.
        /// </summary>
        public static object Call(string key, params string[] args)
        {
            var hook = FindHook(key) ?? throw new InvalidOperationException("no test hook '" + key + "'");
            var ps = hook.GetParameters();
            var values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                if (i >= args.Length)
                {
                    if (!ps[i].HasDefaultValue) throw new InvalidOperationException(key + " needs " + ps[i].Name);
                    values[i] = ps[i].DefaultValue;
                }
                else if (ps[i].ParameterType == typeof(GameObject)) values[i] = GameObject.Find(args[i]);
                else values[i] = Convert.ChangeType(args[i], ps[i].ParameterType, CultureInfo.InvariantCulture);
            }
            try { return hook.Invoke(null, values); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>
        /// Runs every parameterless static method of the type that returns a string, in the
        /// order declared, and returns one "name: result" line each and a summary; a check that
        /// throws is a FAIL. With <paramref name="log"/> each line is written to the console too.
        /// </summary>
        public static string RunInGameTests(Type tests, bool log)
        {
            var lines = new List<string>();
            int pass = 0, fail = 0, skip = 0;
            foreach (var m in tests.GetMethods(Statics).Where(m => m.ReturnType == typeof(string) && m.GetParameters().Length == 0).OrderBy(m => m.MetadataToken))
            {
                string result;
                try { result = (string)m.Invoke(null, null); }
                catch (TargetInvocationException e) { result = "FAIL: " + e.InnerException?.GetType().Name + ": " + e.InnerException?.Message; }
                if (result.StartsWith("PASS")) pass++; else if (result.StartsWith("SKIP")) skip++; else fail++;
                lines.Add(m.Name + ": " + result);
                if (log) Debug.Log("[TestLab] " + m.Name + ": " + result);
            }
            lines.Add($"{pass} passed, {fail} failed, {skip} skipped");
            return string.Join("\n", lines);
        }
    }

    /// <summary>The test arena: a clear spot at the world's origin.</summary>
    public static class TestArena
    {
        public static readonly Vector3 Spot = Vector3.zero;

        /// <summary>Moves the local player to the arena; the name of where they landed.</summary>
        public static string MovePlayer()
        {
            var player = Player.m_localPlayer ?? throw new InvalidOperationException("no local player");
            player.transform.position = Spot;
            return "arena " + Spot;
        }
    }
}
