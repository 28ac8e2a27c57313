/*
 * Each check reads live mod state and returns one PASS, SKIP or FAIL line. TestHooks.SelfTest
 * hands this whole type to TestLabSupport.RunInGameTests. The Startup checks cover the settings
 * binding, the core plugin and the UI root. The World checks read AttachCatalog once a world is
 * up.
 */
namespace ChestDecor.Testing;

using System;
using BepInEx.Bootstrap;
using ChestDecor.Configuration;
using ChestDecor.Features.Attachments.Domain;
using ChestDecor.Features.Attachments.Infrastructure;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;

/// <summary>
/// In-game checks for the test lab: the load paths (config bound, core
/// loaded, UI root up) and, once a world is loaded, the attachment catalogue.
///
/// <para>
/// Each returns one line: <c>PASS: …</c>, <c>SKIP: …</c> (a legitimate no-op),
/// or <c>FAIL: …</c>.
/// </para>
/// </summary>
internal static class InGameTests
{
    /// <summary>Config binding ran.</summary>
    internal static string Startup_ConfigBound()
    {
        // Null means binding never ran; this is checked first because the lines below read .Value
        // from the bound entries.
        if (ModSettings.EnableMod == null)
        {
            return "FAIL: ModSettings.Bind did not run (EnableMod is null)";
        }

        // A mod switched off in the config is reported as SKIP, not FAIL.
        if (!ModSettings.On)
        {
            return "SKIP: EnableMod is off in the config";
        }

        return "PASS: EnableMod on, customize hotkey " + ModSettings.Hotkey.Value + ", max attachments " + ModSettings.MaxAttachments.Value;
    }

    /// <summary>KydlCore must be loaded: this mod requires it.</summary>
    internal static string Startup_CoreLoaded()
    {
        // BepInEx keys loaded plugins by their GUID, so this is an exact key lookup.
        var core = Chainloader.PluginInfos.ContainsKey("com.kydldev.FensaroCore");
        ModLog.Verbose("InGameTests: Startup_CoreLoaded " + core);
        if (!core)
        {
            return "FAIL: com.kydldev.FensaroCore is not loaded (this mod requires it)";
        }

        return "PASS: com.kydldev.FensaroCore is loaded";
    }

    /// <summary>The UI root must be up at startup — the decorate window opens in it.</summary>
    internal static string Startup_UiPanel()
    {
        if (KyUi.Root == null)
        {
            return "FAIL: KyUi.Root is null - the decorate window cannot open";
        }

        return "PASS: Core's UI Toolkit root ready";
    }

    // ===== World checks (per world) ========================================
    /// <summary>The build catalogue must be populated a few seconds after load.</summary>
    internal static string World_CatalogBuilt()
    {
        // The FAIL text names a 5 s wait, but that delay is up to whoever runs the check; this
        // line only reads the current count.
        var total = AttachCatalog.Entries.Count;
        ModLog.Verbose("InGameTests: World_CatalogBuilt " + total + " entries, " + AttachCatalog.KyListed + " KY-Items");
        if (total == 0)
        {
            return "FAIL: the attachment list is empty 5 s after the world loaded";
        }

        return "PASS: " + total + " attachable entries, " + AttachCatalog.KyListed
               + " KY-Items (KY-Items filter " + (AttachCatalog.KyListed > 0 ? "shown" : "hidden") + ")";
    }

    /// <summary>
    /// Every KY-Items entry in the catalogue carries its source mod.
    /// </summary>
    internal static string World_KyItemsSourced()
    {
        var total = 0;
        var unsourced = 0;
        string first = null;

        foreach (var entry in AttachCatalog.Entries)
        {
            // Categories is a flag set; entries without the KyItems flag are neither counted nor
            // checked.
            if ((entry.Categories & AttachCategory.KyItems) == 0)
            {
                continue;
            }

            total++;
            // A null Sources counts as unsourced; the search is ordinal, so the case must match.
            if (entry.Sources == null || entry.Sources.IndexOf("KY-Items", StringComparison.Ordinal) < 0)
            {
                unsourced++;
                // ??= keeps only the first offending prefab for the message.
                first ??= entry.Prefab;
            }
        }

        // Tested before unsourced, so an empty category gives SKIP rather than a PASS reporting 0
        // items.
        if (total == 0)
        {
            return "SKIP: no KY-Items listed (no other com.velvemex.* mod with items is loaded)";
        }

        if (unsourced != 0)
        {
            return "FAIL: " + unsourced + " of " + total + " KY-Items without a source, first '" + first + "'";
        }

        return "PASS: " + total + " KY-Items, all with their source mod";
    }
}
