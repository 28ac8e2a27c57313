/*
 * Acts as the BepInEx entry point and ties the mod's parts to Unity's lifecycle. Awake first
 * starts logging, then binds the settings, starts config reloading, registers the English texts,
 * installs the mod parts and applies the Harmony patches. Update drives the config watcher and the
 * chest opener every frame, and the opener's own tick runs only while the mod is on. OnDestroy
 * undoes these steps and clears the caches.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ChestDecor.Bootstrap;
using ChestDecor.Ui;
using HarmonyLib;
using Jotunn.Utils;
using KydlCore.Common;

namespace ChestDecor
{
    /// <summary>Entry point: binds the settings, installs the mod parts and applies the patches.</summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.velvemex.KydlCore", "1.1.1")]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Patch)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.velvemex.chestdecor";
        public const string ModName = "ChestDecor";
        public const string ModVersion = "2.0.1";

        internal static Plugin Instance;

        private Harmony _harmony;
        private ConfigReloader _cfgWatcher;
        private ModInstaller _installer;

        private void Awake()
        {
            Instance = this;
            // The debug gate is a lambda with a null check because logging starts before Bind, so
            // verbose output stays off until DebugLog is bound and set on.
            ModLog.Init(Logger, ModName, () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value);
            ModLog.Info(ModName + " " + ModVersion + " loaded (dll built " +
                        File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location)
                            .ToString("yyyy-MM-dd HH:mm:ss") + ")");

            // Has to come before the reloader, the installer and the Hotkey value read in the
            // ready line below, since all of them use the bound entries.
            ModSettings.Bind(Config);
            _cfgWatcher = new ConfigReloader(Config);
            Loc.Register(UiText.En);

            _installer = new ModInstaller(Config);
            bool installed = _installer.Install();
            // A change to any entry of the file refreshes the installer. The null check covers
            // events that arrive after OnDestroy has cleared it.
            Config.SettingChanged += (s, e) =>
            {
                if (_installer != null) _installer.Refresh();
            };
            ModLog.Verbose("Plugin: ModInstaller " + (installed ? "installed" : "reported a problem"));

            _harmony = new Harmony(ModGuid);
            // Apply returns the number of patches that could not be applied, and the ready line
            // mentions that number only when it is above zero.
            int missing = PatchInstaller.Apply(_harmony);
            ModLog.Info(ModName + " ready: customize hotkey " + ModSettings.Hotkey.Value +
                        (missing > 0 ? ", " + missing + " patch(es) missing" : ""));
        }

        /// <summary>A setting that shapes the attachment list changed: the list is rebuilt on next use.</summary>
        internal static void OnCatalogSettingChanged(string what)
        {
            ModLog.Verbose("Plugin: '" + what + "' changed - attachment list rebuilt on next use");
            // The list is only marked stale here; the open window is then told that the catalog
            // changed.
            AttachCatalog.Invalidate();
            ChestDecorUI.CatalogChanged();
        }

        private void Update()
        {
            if (_cfgWatcher != null) _cfgWatcher.Tick();
            // WatchWorld runs every frame even while the mod is off. Only DecorOpener.Tick, below,
            // is skipped when On is false.
            DecorOpener.WatchWorld();
            if (!ModSettings.On) return;
            DecorOpener.Tick();
        }

        private void OnDestroy()
        {
            // The watcher and the installer are disposed and then set to null, so the guarded
            // calls in Update and in the SettingChanged handler do nothing afterwards.
            if (_cfgWatcher != null)
            {
                _cfgWatcher.Dispose();
                _cfgWatcher = null;
            }
            if (_installer != null)
            {
                _installer.Uninstall();
                _installer = null;
            }
            DecorOpener.Shutdown();
            // The null-conditional call covers an Awake that stopped before the Harmony instance
            // was created.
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
