using System;
using ChestDecor.Common;
using ChestDecor.Services;
using ChestDecor.Ui;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
namespace ChestDecor.Testing
{
    /// <summary>
    /// In-game checks: mod integrity at startup and ChestDecor state once a world is loaded.
    /// Each result starts with PASS:, FAIL: or SKIP:.
    /// </summary>
    internal static class InGameTests // testing: in-game checks of configuration, dependencies and the item list
    {
        // ------------------------------------ startup, checkable as soon as the world loads

        private static string Startup_ConfigBound()
        {
            // A null EnableAll means Bind never ran, so it is checked before the settings are read
            // below.
            if (ModSettings.EnableAll == null) return "FAIL: ModSettings.Bind did not run (EnableAll is null)";
            if (!ModSettings.On) return "SKIP: EnableAll is off in the config";
            return $"PASS: EnableAll on, customize hotkey {ModSettings.Hotkey.Value}, max attachments {ModSettings.MaxAttachments.Value}";
        }

        private static string Startup_CoreLoaded()
        {
            // The Chainloader key is the plugin GUID and must match the dependency's GUID exactly.
            bool loaded = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.velvemex.FensaroCore");
            ModLog.Verbose("InGameTests: Startup_CoreLoaded " + loaded);
            if (!loaded) return "FAIL: com.velvemex.FensaroCore is not loaded (this mod requires it)";
            return "PASS: com.velvemex.FensaroCore is loaded";
        }

        private static string Startup_UiPanel()
        {
            if (KyUi.Root == null) return "FAIL: KyUi.Root is null - the decorate window cannot open";
            return "PASS: Core's UI Toolkit root ready";
        }

        // ------------------------------------ world, needs the chest prefab list and a loaded game

        private static string World_CatalogBuilt()
        {
            int n = AttachCatalog.Entries.Count;
            ModLog.Verbose($"InGameTests: World_CatalogBuilt {n} entries, {AttachCatalog.KyListed} KY-Items");
            if (n == 0) return "FAIL: the attachment list is empty 5 s after the world loaded";
            return $"PASS: {n} attachable entries, {AttachCatalog.KyListed} KY-Items (KY-Items filter " +
                   (AttachCatalog.KyListed > 0 ? "shown" : "hidden") + ")";
        }

        private static string World_KyItemsSourced()
        {
            int bad = 0, listed = 0;
            string example = null;
            // Only entries flagged KyItems are counted; each one must name KY-Items in its
            // Sources.
            foreach (var e in AttachCatalog.Entries) if ((e.Categories & AttachCategory.KyItems) != 0)
            {
                listed++;
                // Only the first offending prefab is kept, as the example in the message.
                if (e.Sources == null || e.Sources.IndexOf("KY-Items", StringComparison.Ordinal) < 0) { bad++; example = example ?? e.Prefab; }
            }
            // With nothing listed there is nothing to check, so this is a SKIP rather than a PASS.
            if (listed == 0) return "SKIP: no KY-Items listed (no other com.velvemex.* mod with items is loaded)";
            if (bad != 0) return $"FAIL: {bad} of {listed} KY-Items without a source, first '{example}'";
            return $"PASS: {listed} KY-Items, all with their source mod";
        }
    }
}
