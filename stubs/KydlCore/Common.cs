// Stand-in for the core library (named KydlCore and FensaroCore in ChestDecor): logging, strings,
// settings helpers, the config-file watcher, the gamepad combo and the server-sync registration.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using KydlCore.ServerSync;
using UnityEngine;

namespace KydlCore.Common
{
    /// <summary>A plug-in's log: Info/Warn/Error always; Verbose and Every only while debug is on.</summary>
    public static class ModLog
    {
        static ManualLogSource _log;
        static Func<bool> _debug = () => false;
        static readonly Dictionary<string, DateTime> _last = new Dictionary<string, DateTime>();

        public static void Init(ManualLogSource logger, string name, Func<bool> debug)
        {
            _log = logger ?? new ManualLogSource(name);
            _debug = debug ?? (() => false);
            _last.Clear();
        }

        static bool DebugOn { get { try { return _debug(); } catch (Exception) { return false; } } }

        public static void Info(string text) => _log?.LogInfo(text);
        public static void Warn(string text) => _log?.LogWarning(text);
        public static void Error(string text) => _log?.LogError(text);
        public static void Verbose(string text) { if (DebugOn) _log?.LogDebug(text); }
        public static void Verbose(string format, params object[] args) { if (DebugOn) _log?.LogDebug(string.Format(format, args)); }

        /// <summary>A verbose line at most once per <paramref name="seconds"/> for one key.</summary>
        public static void Every(string key, double seconds, string text)
        {
            if (!DebugOn) return;
            var now = DateTime.UtcNow;
            if (_last.TryGetValue(key, out var last) && (now - last).TotalSeconds < seconds) return;
            _last[key] = now;
            _log?.LogDebug(text);
        }

        public static void Every(string key, double seconds, string format, params object[] args) =>
            Every(key, seconds, string.Format(format, args));

        /// <summary>Warns when an expected count and the actual one differ; true when they agree.</summary>
        public static bool Check(string what, int expected, int actual)
        {
            if (expected == actual) { Verbose(what + ": " + actual + " as expected"); return true; }
            Warn(what + ": expected " + expected + ", found " + actual);
            return false;
        }
    }

    /// <summary>The strings of the user interface by key.</summary>
    public static class Loc
    {
        static readonly Dictionary<string, string> _table = new Dictionary<string, string>();

        public static void Register(IDictionary<string, string> table)
        {
            foreach (var kv in table) _table[kv.Key] = kv.Value;
        }

        /// <summary>The text of <paramref name="key"/> formatted with the arguments, or the key itself when unknown.</summary>
        public static string T(string key, params object[] args)
        {
            if (key == null || !_table.TryGetValue(key, out var text)) return key;
            return args != null && args.Length > 0 ? string.Format(text, args) : text;
        }
    }

    /// <summary>A setting declared before the config file exists; bound into the file the plug-in's settings are in.</summary>
    public sealed class Tunable<T>
    {
        static readonly List<Tunable<T>> All = new List<Tunable<T>>();
        readonly string _section, _key, _description;
        readonly T _default;
        readonly AcceptableValueBase _range;
        ConfigEntry<T> _entry;

        public event EventHandler SettingChanged;

        public Tunable(string section, string key, T defaultValue, string description)
        {
            _section = section; _key = key; _default = defaultValue; _description = description;
            All.Add(this);
            TunableBinder.Register(BindPending);
        }

        public Tunable(string section, string key, T defaultValue, T min, T max, string description)
            : this(section, key, defaultValue, description)
        {
            _range = (AcceptableValueBase)Activator.CreateInstance(typeof(AcceptableValueRange<>).MakeGenericType(typeof(T)), min, max);
        }

        public T Value
        {
            get => _entry != null ? _entry.Value : _default;
            set { if (_entry != null) _entry.Value = value; }
        }

        /// <summary>Binds every Tunable not yet bound in this file (a plug-in started anew gets a new file).</summary>
        static void BindPending(ConfigFile config)
        {
            foreach (var t in All)
            {
                if (t._entry != null && t._entry.ConfigFile == config) continue;
                t._entry = config.Bind(t._section, t._key, t._default, new ConfigDescription(t._description, t._range));
                var tunable = t;
                t._entry.SettingChanged += (s, e) => tunable.SettingChanged?.Invoke(tunable, e);
            }
        }
    }

    static class TunableBinder
    {
        static readonly HashSet<Action<ConfigFile>> Binders = new HashSet<Action<ConfigFile>>();
        internal static void Register(Action<ConfigFile> bind) => Binders.Add(bind);
        internal static void BindAll(ConfigFile config) { foreach (var b in Binders) b(config); }
    }

    /// <summary>Reloads a config file when it changed on disk, so its entries raise their change events.</summary>
    public sealed class ConfigReloader : IDisposable
    {
        ConfigFile _config;
        DateTime _stamp;

        public ConfigReloader(ConfigFile config)
        {
            _config = config;
            TunableBinder.BindAll(config);
            _stamp = Stamp();
        }

        DateTime Stamp() => File.Exists(_config.ConfigFilePath) ? File.GetLastWriteTimeUtc(_config.ConfigFilePath) : DateTime.MinValue;

        /// <summary>Called each frame: reloads the file once its time stamp moved.</summary>
        public void Tick()
        {
            if (_config == null) return;
            var stamp = Stamp();
            if (stamp == _stamp) return;
            _config.Reload();
            _stamp = Stamp();
            ModLog.Info("Config reloaded from " + Path.GetFileName(_config.ConfigFilePath));
        }

        public void Dispose() { _config = null; }
    }

    /// <summary>Helpers around a plug-in's config file.</summary>
    public static class ConfigTools
    {
        static Dictionary<ConfigDefinition, string> Orphans(ConfigFile c) =>
            (Dictionary<ConfigDefinition, string>)typeof(ConfigFile)
                .GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(c);

        /// <summary>The file's lines as they are before binding (a value that does not parse is lost by Bind).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string[] Capture(ConfigFile c)
        {
            // The caller's Tunables are created now, so they are bound before DropRemoved drops the file's unbound keys.
            foreach (var t in Assembly.GetCallingAssembly().GetTypes())
                if (t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Any(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(Tunable<>)))
                    System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            TunableBinder.BindAll(c);
            return File.Exists(c.ConfigFilePath) ? File.ReadAllLines(c.ConfigFilePath) : new string[0];
        }

        /// <summary>Reads each captured value that ends in commas again without them ("A,B," becomes "A,B").</summary>
        public static int ApplyCommaFix(ConfigFile c, string[] lines)
        {
            int fixedCount = 0;
            string section = "";
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0) continue;
                var value = line.Substring(eq + 1).Trim();
                if (!value.EndsWith(",")) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                if (!c.Keys.Contains(def)) continue;
                c[def].SetSerializedValue(value.TrimEnd(',', ' '));
                fixedCount++;
            }
            return fixedCount;
        }

        /// <summary>Drops the file's keys that no entry is bound to any more and saves it.</summary>
        public static int DropRemoved(ConfigFile c)
        {
            var orphans = Orphans(c);
            int dropped = orphans.Count;
            orphans.Clear();
            c.Save();
            return dropped;
        }
    }

    /// <summary>A gamepad combo: every button but the last held, the last pressed.</summary>
    public sealed class KyPadCombo
    {
        static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
        {
            ["JoyButtonA"] = KeyCode.JoystickButton0, ["JoyButtonB"] = KeyCode.JoystickButton1,
            ["JoyButtonX"] = KeyCode.JoystickButton2, ["JoyButtonY"] = KeyCode.JoystickButton3,
            ["JoyLBumper"] = KeyCode.JoystickButton4, ["JoyRBumper"] = KeyCode.JoystickButton5,
            ["JoyLTrigger"] = KeyCode.JoystickButton6, ["JoyRTrigger"] = KeyCode.JoystickButton7,
        };
        static readonly Dictionary<string, string> Glyph = new Dictionary<string, string>
        {
            ["JoyButtonA"] = "A", ["JoyButtonB"] = "B", ["JoyButtonX"] = "X", ["JoyButtonY"] = "Y",
            ["JoyLBumper"] = "LB", ["JoyRBumper"] = "RB", ["JoyLTrigger"] = "LT", ["JoyRTrigger"] = "RT",
        };
        readonly ConfigEntry<string> _entry;

        KyPadCombo(ConfigEntry<string> entry) { _entry = entry; }

        public static KyPadCombo Bind(ConfigFile c, string section, string key, string defaultCombo, string description) =>
            new KyPadCombo(c.Bind(section, key, defaultCombo, description));

        string[] Parts => (_entry.Value ?? "").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();

        public bool Down()
        {
            var parts = Parts;
            if (parts.Length == 0 || parts.Any(p => !Buttons.ContainsKey(p))) return false;
            for (int i = 0; i < parts.Length - 1; i++)
                if (!Input.GetKey(Buttons[parts[i]])) return false;
            return Input.GetKeyDown(Buttons[parts[parts.Length - 1]]);
        }

        /// <summary>The combo as the pad's button names, e.g. "LT + LB + Y".</summary>
        public string Glyphs() => string.Join(" + ", Parts.Select(p => Glyph.TryGetValue(p, out var g) ? g : p));
    }

    /// <summary>Registers a plug-in with the server's config sync.</summary>
    public static class KyNetwork
    {
        public static ConfigSync Register(string guid, string name, string version) =>
            new ConfigSync(guid) { Name = name, CurrentVersion = version, ModRequired = true };

        public static ConfigEntry<T> Share<T>(ConfigSync sync, ConfigEntry<T> entry)
        {
            sync.Lock(entry);
            return entry;
        }

        /// <summary>
        /// Marks every entry of the file as decided by the server, but the player's own keys
        /// (keyboard shortcuts); returns how many.
        /// </summary>
        public static int ShareAdminOnly(ConfigSync sync, ConfigFile config)
        {
            int marked = 0;
            foreach (var def in config.Keys.ToList())
            {
                var entry = config[def];
                if (entry.SettingType == typeof(KeyboardShortcut)) continue;
                sync.Lock(entry);
                marked++;
            }
            return marked;
        }
    }
}

namespace KydlCore.ServerSync
{
    /// <summary>
    /// One plug-in's shared settings. The server's values win: a locked entry takes no local
    /// change on a client that is not an admin. In one process the local peer is the server.
    /// </summary>
    public sealed class ConfigSync
    {
        readonly HashSet<ConfigEntryBase> _locked = new HashSet<ConfigEntryBase>();
        public string Guid { get; }
        public string Name { get; set; }
        public string CurrentVersion { get; set; }
        public bool ModRequired { get; set; }
        /// <summary>Whether this peer's values count: the server's or an admin's.</summary>
        public static bool IsSourceOfTruth => ZNet.instance == null || ZNet.instance.IsServer();

        public ConfigSync(string guid) { Guid = guid; }

        internal void Lock(ConfigEntryBase entry)
        {
            if (!_locked.Add(entry)) return;
            var serverValue = entry.BoxedValue;
            entry.ConfigFile.SettingChanged += (s, e) =>
            {
                if (e.ChangedSetting != entry) return;
                if (IsSourceOfTruth) { serverValue = entry.BoxedValue; return; }
                if (!Equals(entry.BoxedValue, serverValue)) entry.BoxedValue = serverValue;
            };
        }
    }
}
