/*
 * Entry point that, in Awake, sets up logging, binds and shares the settings, installs the
 * features and applies the Harmony patches, in that order. Each frame it ticks the config reloader
 * and the world watch, and runs the opener's tick only while the add-on is on. Dispose, reached
 * from OnDestroy, stops the watcher and features, unpatches and clears the caches. The fields it
 * nulls are skipped on a second call, while the shutdown and clear calls repeat.
 */
using System;
using System.IO;
using BepInEx;
using ChestDecor.Configuration;
using ChestDecor.Core;
using ChestDecor.Features.Attachments.Infrastructure;
using ChestDecor.Features.Colours.Infrastructure;
using ChestDecor.Integrations.Harmony;
using ChestDecor.Presentation.Editor;
using ChestDecor.Ui;
using KydlCore.Common;
using HarmonyLib;

namespace ChestDecor.Bootstrap
{
    /// <summary>
    /// Decorate chests with custom colours and attached items.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.kydldev.FensaroCore", "1.2.3")]
    public sealed class Plugin : BaseUnityPlugin, IDisposable
    {
        /// <summary>
        /// Also the Harmony instance id, so UnpatchAll(Id) removes only the patches made under it.
        /// </summary>
        internal const string ModGuid = "com.kydldev.chestdecor";
        internal const string ModName = "ChestDecor";
        internal const string ModVersion = "2.0.3";

        private ConfigReloader _cfgWatcher;

        private Harmony _harmony;
        private ModInstaller _installer;

        private void Awake()
        {
            // The predicate checks for null because DebugLog is bound later, in ModSettings.Bind.
            ModLog.Init(Logger, ModName, () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value);
            ModLog.Info("ChestDecor " + ModVersion + " loaded (dll built " + File.GetLastWriteTime(typeof(Plugin).Assembly.Location).ToString("yyyy-MM-dd HH:mm:ss") + ")");

            // rule evaluation -> the same debug log as everything else
            RuleLog.Sink = ModLog.Verbose;
            RuleLog.DebugOn = () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value;

            // Settings are bound before ShareAdminOnly marks entries of the file and before the
            // features that read them are installed.
            ModSettings.Bind(Config);
            ModSync.ShareAdminOnly(Config);
            _cfgWatcher = new ConfigReloader(Config);
            Loc.Register(UiText.En);
            _installer = new ModInstaller(Config);
            var installed = _installer.Install();
            // Any setting change refreshes the features; the null check covers changes after
            // Dispose has dropped the installer.
            Config.SettingChanged += (s, e) => { if (_installer != null) { _installer.Refresh(); } };
            ModLog.Verbose("Plugin: ModInstaller " + (installed ? "installed" : "reported a problem"));

            _harmony = new Harmony(ModGuid);
            // Apply returns the number of patches not applied, which only shapes the ready
            // message.
            var missing = PatchInstaller.Apply(_harmony);

            ModLog.Info("ChestDecor ready: customize hotkey " + ModSettings.Hotkey.Value + (missing > 0 ? ", " + missing + " patch(es) missing" : ""));
        }

        private void Update()
        {
            if (RuleLog.IsOn()) { ModLog.Every("Plugin.Update", RuleLog.StatusSeconds, $"Plugin.Update: tick - cfgWatcher={_cfgWatcher != null}, mod on={ModSettings.On}"); }
            if (_cfgWatcher != null) { _cfgWatcher.Tick(); }
            // World watching runs even while the add-on is off.
            DecorOpener.WatchWorld();
            if (!ModSettings.On) { if (RuleLog.IsOn()) { ModLog.Every("Plugin.Update:72", RuleLog.StatusSeconds, $"Plugin.Update: returns - when !ModSettings.On: ModSettings.On={ModSettings.On}"); } return; }   // mod off: hotkey / gamepad inert
            DecorOpener.Tick();
        }

        private void OnDestroy()
        {
            Dispose();
            // _cfgWatcher is null by now, so this logs false.
            ModLog.Verbose($"Plugin.OnDestroy: done - cfgWatcher={_cfgWatcher != null}");
        }

        /// <summary>Releases config watcher, harmony patches and caches (safe to call more than once).</summary>
        public void Dispose()
        {
            // The watcher goes first, then the features are stopped before the patches are removed
            // and the caches cleared.
            if (_cfgWatcher != null) { _cfgWatcher.Dispose(); _cfgWatcher = null; }
            if (_installer != null) { _installer.Uninstall(); _installer = null; }
            DecorOpener.Shutdown();
            _harmony?.UnpatchAll(_harmony.Id);
            _harmony = null;
            NeutralTextures.Clear();
            ZoneMap.Clear();
            AttachCatalog.Invalidate();
            AttachVisuals.ClearCache();
            AttachCost.ClearCache();
            ModLog.Verbose($"Plugin: destroyed (patches removed, caches cleared) - cfgWatcher={_cfgWatcher != null}");
        }

        /// <summary>
        /// A list-affecting setting changed: the catalog is dropped so it is rebuilt on
        /// next use, and the open window is told about it.
        /// </summary>
        internal static void OnCatalogSettingChanged(string what)
        {
            ModLog.Verbose("Plugin: '" + what + "' changed - attachment list rebuilt on next use");
            // Dropped before the window is told, so a window that reads the list at once gets a
            // rebuilt one.
            AttachCatalog.Invalidate();
            ChestDecorUI.CatalogChanged();
        }
    }
}
