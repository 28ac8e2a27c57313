/*
 * Extends the attach catalog after the rule pass in two ways: with the names in the Extra
 * Decorative Prefabs setting, and with the prefabs ModItems.Collect gathers from the companion
 * mod. Both public methods wrap the five shared collections in one CatalogEntries.EntrySet. Each
 * candidate is first looked up in ByName. A name already listed is only updated: it gains Decor,
 * or the KyItems category, qualification, visibility and a provenance note. A new name becomes an
 * item entry or, failing that, a piece entry. Companion prefabs with no visible model, or that are
 * neither an item nor a piece, are recorded in AttachCatalog.Excluded instead.
 */
using System.Collections.Generic;
using ChestDecor.Configuration;
using ChestDecor.Core;
using ChestDecor.Features.Attachments.Domain;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure;

/// <summary>
/// Adds to the attach catalog: the configured extra decor prefabs and the KY-Items models.
/// </summary>
internal static class CatalogExtras
{
    /// <summary>
    /// Entry point for the configured extras. It does nothing unless the setting holds at least one
    /// non-blank name.
    /// </summary>
    internal static void AddExtras(List<AttachEntry> entries, Dictionary<string, AttachEntry> byName, Dictionary<string, int> prices,
        Dictionary<string, Recipe> recipes, Dictionary<string, AttachPieceInfo> pieces)
    {
        // The raw setting string is kept so the summary log below can echo it unchanged.
        var extras = ModSettings.ExtraDecorPrefabs.Value;
        if (string.IsNullOrWhiteSpace(extras))
        {
            if (RuleLog.IsOn()) ModLog.Every("CatalogExtras.AddExtras:none", RuleLog.StatusSeconds, $"CatalogExtras.AddExtras: nothing to add (Extra Decorative Prefabs = '{extras}')");
            return; // no extras configured
        }

        // Bundles the caller's collections so the helpers can read prices, recipes and pieces and
        // add entries through one object.
        var set = new CatalogEntries.EntrySet(entries, byName, prices, recipes, pieces);
        // Two separators in a row produce no empty token. A token made only of spaces trims to an
        // empty string and is skipped by the length check.
        foreach (var token in extras.Split(CatalogEntries.ExtraSeparators, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var name = token.Trim();
            if (name.Length > 0) AddExtra(name, set);
        }

        ModLog.Verbose($"CatalogExtras: Extra Decorative Prefabs '{extras}' - {entries.Count} entr(ies) now");
    }

    /// <summary>Adds the KY-Items models as attach entries, and tags every already listed entry whose name they share
    /// (so it reads as added by KY-Items). Returns the number of entries tagged or added.</summary>
    internal static int AddKyItems(List<AttachEntry> entries, Dictionary<string, AttachEntry> byName, Dictionary<string, int> prices,
        Dictionary<string, Recipe> recipes, Dictionary<string, AttachPieceInfo> pieces)
    {
        // Returns tagged plus added. For example, 10 collected prefabs with 3 tagged and 5 added
        // log 2 left out and return 8.
        var set = new CatalogEntries.EntrySet(entries, byName, prices, recipes, pieces);
        var modItems = ModItems.Collect();
        var tagged = 0;
        var added = 0;
        foreach (var pair in modItems)
        {
            // Each prefab resolves to exactly one outcome, so the three counters always sum to the
            // number collected.
            var outcome = AddKyItem(pair.Value, set);
            tagged += outcome == CatalogEntries.KyOutcome.Tagged ? 1 : 0;
            added += outcome == CatalogEntries.KyOutcome.Added ? 1 : 0;
        }

        ModLog.Verbose($"CatalogExtras: KY-Items - {tagged} already listed entr(ies) tagged, {added} " +
                       $"added, {modItems.Count - tagged - added} left out");
        return tagged + added;
    }

    /// <summary>Adds one configured Extra Decorative Prefab: a listed entry gains Decor, a build-table piece becomes a
    /// piece entry, any other prefab an item or (failing that) a piece entry.</summary>
    private static void AddExtra(string name, CatalogEntries.EntrySet set)
    {
        // An entry already in the catalog is not replaced. It only gains the Decor bit, and its
        // cost, visibility and sources stay as the earlier rule set them.
        if (set.ByName.TryGetValue(name, out var existing))
        {
            existing.Categories |= AttachCategory.Decor; // already listed by another rule: just add Decor
            if (RuleLog.IsOn()) ModLog.Every("CatalogExtras.AddExtra:listed", RuleLog.StatusSeconds, $"CatalogExtras.AddExtra: {name} already listed, Decor added ({existing.Categories})");
            return;
        }

        // A build-table piece is tried before the general prefab lookup, so a name kept from a
        // build table becomes a piece entry that takes its Listed flag from that table.
        var entry = ExtraPiece(name, set.Pieces) ?? ExtraPrefab(name, set);
        if (entry != null) set.Add(entry);
        if (RuleLog.IsOn()) ModLog.Every("CatalogExtras.AddExtra", RuleLog.StatusSeconds, $"CatalogExtras.AddExtra: {name} -> {entry?.Prefab ?? "not added"}");
    }

    /// <summary>The extra decor entry for a name kept from a build table, or null when it is not one.</summary>
    private static AttachEntry ExtraPiece(string name, Dictionary<string, AttachPieceInfo> pieces)
    {
        var isPiece = pieces.TryGetValue(name, out var piece);
        // The entry's visibility comes from the build table's own Listed flag for that piece.
        var entry = isPiece ? CatalogEntries.MakePieceEntry(piece.Object, piece.Listed) : null;
        if (RuleLog.IsOn()) ModLog.Every("CatalogExtras.ExtraPiece", RuleLog.StatusSeconds, $"CatalogExtras.ExtraPiece: returns {entry?.Prefab ?? "null"} (in a build table {isPiece})");
        return entry;
    }

    /// <summary>The extra decor entry for a prefab that is not a kept build-table piece: an item entry with Decor, or
    /// failing that a piece entry; anything else is warned about and dropped.</summary>
    private static AttachEntry ExtraPrefab(string name, CatalogEntries.EntrySet set)
    {
        // Returns null when the name matches no prefab. A warning is logged, and the name is
        // skipped without reaching the item or piece tests.
        var prefab = AttachCatalog.ResolvePrefab(name);
        if (prefab == null)
        {
            ModLog.Warn($"Extra decor prefab '{name}' was not found.");
            return null;
        }
        // An item entry is tried first with the Decor category. Only when that yields null does
        // the prefab become an unlisted piece entry.
        var entry = CatalogEntries.ItemEntry(prefab, set, AttachCategory.Decor, false) ?? CatalogEntries.MakePieceEntry(prefab, false);
        if (entry == null) ModLog.Warn($"Extra decor prefab '{name}' is neither an item nor a piece, ignored.");
        if (RuleLog.IsOn()) ModLog.Every("CatalogExtras.ExtraPrefab", RuleLog.StatusSeconds, $"CatalogExtras.ExtraPrefab: returns {entry?.Prefab ?? "null"} for '{name}'");
        return entry;
    }

    /// <summary>
    /// Works out the outcome for one companion prefab, and the order of checks matters. An
    /// already-listed name is tagged without any model test. Only new names must have a valid model
    /// and be an item or a piece.
    /// </summary>
    private static CatalogEntries.KyOutcome AddKyItem(ModItems.Found item, CatalogEntries.EntrySet set)
    {
        var go = item.Prefab;
        // The provenance text names the mod the prefab came from. It is written onto new entries
        // and appended to existing ones.
        var source = $"KY-Items ({item.Mod})";
        if (set.ByName.TryGetValue(go.name, out var existing))
        {
            TagKyItem(existing, go.name, set.Pieces, source);
            if (RuleLog.IsOn()) ModLog.Every("CatalogExtras.AddKyItem:tagged", RuleLog.StatusSeconds, $"CatalogExtras.AddKyItem: {go.name} already listed, tagged ({existing.Categories})");
            return CatalogEntries.KyOutcome.Tagged;
        }

        // Without a model there is nothing to hang on a chest, so the prefab is left out and the
        // reason is recorded for the exclusion report.
        var hasModel = AttachVisuals.GetModel(go).Valid;
        if (!hasModel)
        {
            AttachCatalog.Excluded.Add($"{go.name}: KY-Items from {item.Mod}, but no physical model to show");
            ModLog.Verbose($"CatalogExtras.AddKyItem: {go.name} from {item.Mod} left out, no physical model");
            return CatalogEntries.KyOutcome.LeftOut;
        }

        // An item entry in the KyItems category is preferred. A prefab that is not an item but
        // carries a Piece component falls back to KyPieceEntry.
        var entry = CatalogEntries.ItemEntry(go, set, AttachCategory.KyItems, true) ?? KyPieceEntry(go, set.Pieces);
        if (entry == null)
        {
            AttachCatalog.Excluded.Add($"{go.name}: KY-Items from {item.Mod}, but neither an item nor a piece");
            ModLog.Verbose($"CatalogExtras.AddKyItem: {go.name} from {item.Mod} left out, neither item nor piece");
            return CatalogEntries.KyOutcome.LeftOut;
        }
        // A new entry gets the companion source as its whole provenance line, replacing whatever
        // the factory set.
        entry.Sources = source;
        set.Add(entry);
        if (RuleLog.IsOn()) ModLog.Every("CatalogExtras.AddKyItem:added", RuleLog.StatusSeconds, $"CatalogExtras.AddKyItem: {go.name} added (cost {entry.Cost}, listed {entry.Listed})");
        return CatalogEntries.KyOutcome.Added;
    }

    /// <summary>Tags an already listed entry as matching KY-Items: the category, the qualification (so the menu shows
    /// it without the Full mode) and the build-table visibility (kept when the entry is an item, or a piece a build
    /// table lists). The source is added to the entry's provenance line.</summary>
    private static void TagKyItem(AttachEntry existing, string name, Dictionary<string, AttachPieceInfo> pieces, string source)
    {
        // Flags are only ever added here, never removed, so tagging twice leaves the entry
        // unchanged apart from a second source note.
        existing.Categories |= AttachCategory.KyItems;
        existing.Qualified = true; // carries a rule, so it is not hidden behind the Full mode
        var buildable = pieces.TryGetValue(name, out var piece) && piece != null && piece.Listed;
        // Listed can only turn on. An item entry always becomes listed. A piece entry becomes
        // listed only if a build table lists that piece, so an unlisted table piece stays hidden.
        existing.Listed |= !existing.IsPiece || buildable;
        existing.Sources = Join(existing.Sources, source);
        if (RuleLog.IsOn()) ModLog.Every("CatalogExtras.TagKyItem", RuleLog.StatusSeconds, $"CatalogExtras.TagKyItem: {name} listed {existing.Listed} (piece {existing.IsPiece}, " +
                                                             $"buildable {buildable})");
    }

    /// <summary>The KY-Items entry for a KY-Items piece model: listed as its build table says or, outside
    /// one, when it has ingredients, and shown in the menu.</summary>
    private static AttachEntry KyPieceEntry(GameObject go, Dictionary<string, AttachPieceInfo> pieces)
    {
        // Only prefabs with a Piece component qualify. Anything else returns null, and the caller
        // then records the prefab as neither item nor piece.
        var piece = go.GetComponent<Piece>();
        if (piece == null)
        {
            if (RuleLog.IsOn()) ModLog.Every("CatalogExtras.KyPieceEntry:noPiece", RuleLog.StatusSeconds, $"CatalogExtras.KyPieceEntry: returns null, {go.name} has no Piece");
            return null;
        }
        var isPiece = pieces.TryGetValue(go.name, out var info);
        // A piece found in a build table takes its visibility from that table. Outside any table,
        // it is listed only when its resource list has ingredients.
        var listed = isPiece ? info.Listed : CatalogSources.HasIngredients(piece.m_resources);
        var kyEntry = CatalogEntries.MakePieceEntry(go, listed);
        kyEntry.Categories = AttachCategory.KyItems;
        kyEntry.Qualified = true; // KY-Items: shown without the Full mode
        if (RuleLog.IsOn()) ModLog.Every("CatalogExtras.KyPieceEntry", RuleLog.StatusSeconds, $"CatalogExtras.KyPieceEntry: returns {go.name} (listed {listed}, in a build table {isPiece})");
        return kyEntry;
    }

    /// <summary>Appends a source to a provenance line, separated by "; ".</summary>
    private static string Join(string first, string second)
    {
        // An empty or null first part yields just the second. For example, "sold by A" and
        // "KY-Items (M)" join to "sold by A; KY-Items (M)".
        var joined = string.IsNullOrEmpty(first) ? second : first + "; " + second;
        if (RuleLog.IsOn()) ModLog.Every("CatalogExtras.Join:returns", RuleLog.StatusSeconds, $"CatalogExtras.Join: returns {joined}");
        return joined;
    }
}
