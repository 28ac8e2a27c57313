using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ChestDecor.Bootstrap;
using HarmonyLib;
using Jotunn.Utils;
using KydlCore.Common;

namespace ChestDecor
{
    /// <summary>
    /// Plugin identity and version; the Patch strictness means peers must match this version down
    /// to the patch number to connect.
    /// </summary>
    [BepInPlugin(ChestDecor.Plugin.ModGuid, ChestDecor.Plugin.ModName, ChestDecor.Plugin.ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("com.velvemex.KydlCore", "1.0.0")]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Patch)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.velvemex.chestdecor";
        public const string ModName = "ChestDecor";
        public const string ModVersion = "2.0.0";

        internal static Plugin Instance;

        private Harmony _harmony;
        private ConfigReloader _cfgWatcher;
        private ModInstaller _installer;

        private void Awake()
        {
            Instance = this;
            // The debug switch is read through a lambda because DebugLog is bound later in Awake;
            // until then the null check keeps verbose logging off.
            ModLog.Init(Logger, ModName, () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value);
            ModLog.Info("ChestDecor " + ModVersion + " loaded (dll built "
                        + System.IO.File.GetLastWriteTime(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm:ss") + ")");
            // Settings must be bound before anything below reads them, including the installer and
            // the hotkey in the final log line.
            ModSettings.Bind(Config);
            _cfgWatcher = new ConfigReloader(Config);
            Loc.Register(ChestDecor.Ui.UiText.En);
            _installer = new ModInstaller(Config);
            bool installed = _installer.Install();
            // Any setting change, including ones from the reload watcher, makes the installer
            // refresh; the null check covers changes arriving after OnDestroy cleared it.
            Config.SettingChanged += delegate { if (_installer != null) _installer.Refresh(); };
            ModLog.Verbose("Plugin: ModInstaller " + (installed ? "installed" : "reported a problem"));
            _harmony = new Harmony(ModGuid);
            // Apply returns how many patches could not be applied, so zero means all were applied.
            int patched = PatchInstaller.Apply(_harmony);
            ModLog.Info("ChestDecor ready: customize hotkey " + ModSettings.Hotkey.Value
                        + (patched > 0 ? ", " + patched + " patch(es) missing" : ""));
        }

        /// <summary>
        /// Drops the cached attachment list so the next use rebuilds it, and tells an open window
        /// to refresh.
        /// </summary>
        internal static void OnCatalogSettingChanged(string what)
        {
            ModLog.Verbose("Plugin: '" + what + "' changed - attachment list rebuilt on next use");
            AttachCatalog.Invalidate();
            ChestDecorUI.CatalogChanged();
        }

        private void Update()
        {
            if (_cfgWatcher != null) _cfgWatcher.Tick();
            // Runs even while the mod is switched off, so the world watch keeps going regardless
            // of EnableAll.
            DecorOpener.WatchWorld();
            if (!ModSettings.On) return;
            DecorOpener.Tick();
        }

        /// <summary>
        /// Teardown order: stop watching the config file, undo the install, close the opener, then
        /// remove patches and clear caches so nothing is left pointing at this instance.
        /// </summary>
        private void OnDestroy()
        {
            if (_cfgWatcher != null) { _cfgWatcher.Dispose(); _cfgWatcher = null; }
            if (_installer != null) { _installer.Uninstall(); _installer = null; }
            DecorOpener.Shutdown();
            _harmony?.UnpatchSelf();
            NeutralTextures.Clear();
            ZoneMap.Clear();
            AttachCatalog.Invalidate();
            AttachVisuals.ClearCache();
            AttachCost.ClearCache();
            ModLog.Verbose("Plugin: destroyed (patches removed, caches cleared)");
        }
    }
}
