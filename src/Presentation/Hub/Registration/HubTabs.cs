/*
 * Adds and removes this mod's settings page in the shared hub, always under the same mod id and
 * the SettingsId tab id. RegisterModPage sets the mod title first, then adds the tab and reports
 * success as a non-null tab. UnregisterModPage removes the tab and asks the hub again.
 */
namespace ChestDecor.Presentation.Hub.Registration;

using BepInEx.Configuration;
using ChestDecor.Core;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;

/// <summary>
/// Chest Decor's settings page in the hub's left column. The host draws the
/// tab and title strip; this draws the settings.
/// </summary>
internal static class HubTabs
{
    /// <summary>The settings tab's id within the pack.</summary>
    internal const string SettingsId = "settings";

    /// <summary>Registers the left-column page and titles the open hub.</summary>
    internal static bool RegisterModPage(ConfigFile config)
    {
        // No icon: the title goes without a sprite
        KyHub.SetModTitle("com.velvemex.chestdecor", "Chest Decor", null);

        // The config entries come from a lambda, so they are built from config each time the hub
        // calls it, not here.
        var tab = KyHub.AddTab(
            "com.velvemex.chestdecor",
            SettingsId,
            "Settings",
            () => KyHub.ConfigEntries(config),
            0);

        ModLog.Verbose("HubTabs: settings tab " + (tab != null ? "registered" : "FAILED"));
        return tab != null;
    }

    /// <summary>Removes the page; returns whether it is gone.</summary>
    internal static bool UnregisterModPage()
    {
        if (RuleLog.IsOn())
        {
            ModLog.Verbose(string.Format(
                "HubTabs.UnregisterModPage: tab present before={0}",
                KyHub.HasTab("com.velvemex.chestdecor", SettingsId)));
        }

        KyHub.RemoveTab("com.velvemex.chestdecor", SettingsId);

        // Success is judged by asking the hub again, so this is also true when there was no tab to
        // remove.
        var removed = !KyHub.HasTab("com.velvemex.chestdecor", SettingsId);
        if (RuleLog.IsOn())
        {
            ModLog.Verbose(string.Format("HubTabs.UnregisterModPage: returns {0}", removed));
        }

        return removed;
    }
}
