using System;
using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine.UIElements;
using KyTab = KydlCore.Features.Hub.Contracts.KyTab;

namespace ChestDecor.Presentation.Hub.Registration
{
    /// <summary>Registers Chest Decor's own Hub settings page.</summary>
    internal static class HubTabs
    {
        internal const string SettingsId = "settings";

        /// <summary>
        /// Returns false when the Hub does not hand back a tab, so Install can report failure.
        /// </summary>
        internal static bool RegisterModPage(ConfigFile config)
        {
            KyHub.SetModTitle("com.velvemex.chestdecor", "Chest Decor", null);
            // The tab lists this config's entries with an empty array as the second argument, at
            // order 0.
            KyTab settings = KyHub.AddTab("com.velvemex.chestdecor", SettingsId, "Settings", () => KyHub.ConfigEntries(config, Array.Empty<string>()), 0);
            ModLog.Verbose("HubTabs: settings tab " + (settings != null ? "registered" : "FAILED"));
            return settings != null;
        }

        /// <summary>Unregister the page (called when the mod is disabled).</summary>
        internal static bool UnregisterModPage()
        {
            KyHub.RemoveTab("com.velvemex.chestdecor", SettingsId);
            // Success means the tab no longer exists afterwards, whatever RemoveTab did.
            return !KyHub.HasTab("com.velvemex.chestdecor", SettingsId);
        }
    }
}
