/*
 * Checks the plugin lifecycle end to end: building a World over a fresh temp root and running one
 * engine frame must log startup, write the config, start features 0 to 3 and patch
 * Container.Awake. Destroying the mod object must then clear the installer and remove the postfix.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using ChestDecor.Bootstrap;
using ChestDecor.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChestDecor.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsBindsInstallsAndStops()
        {
            var lines = new List<string>();
            // LineWritten is a static event, so the handler is removed in finally to keep later
            // tests from collecting lines.
            ManualLogSource.LineWritten += lines.Add;
            // A new GUID folder gives each run its own config file.
            var root = Path.Combine(Path.GetTempPath(), "chestdecor-start-" + System.Guid.NewGuid());
            try
            {
                var world = new World(root);
                EngineLoop.Frame();
                Assert.Contains(lines, l => l.Contains("ChestDecor 2.0.3 loaded"));
                Assert.Contains(lines, l => l.EndsWith("ChestDecor ready: customize hotkey K"));
                var cfg = File.ReadAllText(Path.Combine(root, "BepInEx", "config", "com.kydldev.chestdecor.cfg"));
                foreach (var key in new[] { "[General]", "Enable Mod = true", "Customize Hotkey = K", "[DebugLog]", "DumpCatalog = false" })
                    Assert.Contains(key, cfg);
                foreach (var id in new[] { "0", "1", "2", "3" })
                    Assert.True(ModInstaller.Current.Features.IsRunning(id), "feature " + id);
                Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), "Awake")));

                Object.Destroy(world.Mod);
                // Destroying the mod component is expected to clear the installer.
                Assert.Null(ModInstaller.Current);
                var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), "Awake"));
                // Either no patch info or no postfixes counts as unpatched.
                Assert.True(info == null || info.Postfixes.Count == 0);
            }
            finally { ManualLogSource.LineWritten -= lines.Add; EngineLoop.Reset(); }
        }
    }
}
