/*
 * Collects candidate decorations and turns them into the rows players can pick from. Collect first
 * loads trader prices, recipes, build pieces, mob drops, raw food and produce into shared lookups.
 * It then adds entries from item prefabs, furniture and light pieces, plants and two extra passes.
 * All of these share one byName map, so the first source to claim a prefab name keeps it. Every
 * entry then gets a localized display name and is sorted. Listed filters that sorted list into
 * visible rows, so it must run after Collect, and LogSummary reports category counts for whatever
 * list it is given.
 */
using System.Collections.Generic;
using System.Linq;
using ChestDecor.Configuration;
using ChestDecor.Core;
using ChestDecor.Features.Attachments.Domain;
using KydlCore.Common;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    /// <summary>Builds the item attachment list from the game's items, build pieces and plants.</summary>
    internal static class CatalogBuilder
    {
        /// <summary>
        /// Text searched for, case-insensitively, inside a food entry's Sources to count dishes
        /// made at that station in the summary.
        /// </summary>
        private const string PreparedSource = "food preparation table";

        /// <summary>
        /// The caller's byName is filled alongside the returned list, and the three Add steps here
        /// skip any prefab name already in it. A name present before the call therefore never gets
        /// a new entry from those steps.
        /// </summary>
        internal static List<AttachEntry> Collect(ObjectDB db, Dictionary<string, AttachEntry> byName)
        {
            var entries = new List<AttachEntry>();
            // An exception stops the remaining steps but keeps what was already added. That
            // partial list is still named and sorted below, so a failing source shrinks the list
            // instead of emptying it.
            try
            {
                var prices = CatalogSources.CollectTraderPrices(out var sellers);
                var recipes = CatalogSources.CollectRecipes(db);
                var pieces = CatalogSources.CollectBuildPieces(db, recipes);
                var mobDrops = CatalogSources.CollectMobDrops();
                var rawFood = FoodSources.CollectRawFood(db, out var castItems);
                var produce = ProduceCatalog.Collect(db, AttachCatalog.Excluded);
                var lookups = new CatalogEntries.ItemLookups
                {
                    Prices = prices, Recipes = recipes, MobDrops = mobDrops, Sellers = sellers,
                    Produce = produce, RawFood = rawFood, CastItems = castItems,
                };
                // Call order sets precedence. Items go first, so a build piece or plant sharing a
                // prefab name with an item is skipped.
                AddItems(db, lookups, entries, byName);
                AddPieces(pieces, entries, byName);
                AddPlants(produce, entries, byName);
                CatalogExtras.AddExtras(entries, byName, prices, recipes, pieces);
                CatalogExtras.AddKyItems(entries, byName, prices, recipes, pieces);
            }
            catch (System.Exception ex) { ModLog.Warn($"Building the attachment list failed ({ex.GetType().FullName}: {ex.Message}) in CatalogBuilder.Collect - the list keeps the {entries.Count} entries collected so far. {ex}"); }
            // Kept outside the try so partial results also get names. Sorting needs DisplayName,
            // which is set in this step.
            NameAndSort(entries);
            ModLog.Verbose($"CatalogBuilder.Collect: returns {entries.Count} candidate(s)");
            return entries;
        }

        /// <summary>
        /// Only entries whose Listed flag is already true are checked, and each rejected entry has
        /// Listed cleared, so the caller's list is changed in place. Entries are visited in sorted
        /// order, so among unqualified duplicates the first in sort order is the one kept.
        /// </summary>
        internal static List<AttachEntry> Listed(List<AttachEntry> entries)
        {
            // A missing setting counts as off, which hides test items.
            var showTest = ModSettings.ShowTestItems != null && ModSettings.ShowTestItems.Value;
            var listed = new List<AttachEntry>();
            // Signatures of rows already shown are compared case-insensitively. The set lives for
            // the whole loop, so a later unqualified entry with a matching signature is dropped.
            var seenRows = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries.Where(e => e.Listed))
            {
                var reason = NotListedReason(entry, showTest, seenRows);
                if (reason == null) { listed.Add(entry); }
                else
                {
                    entry.Listed = false;
                    // An empty reason marks a silent duplicate, which is dropped without adding a
                    // line to the excluded list.
                    if (reason.Length > 0) { AttachCatalog.Excluded.Add($"{entry.Prefab}: {reason}"); }
                }
            }
            // Runs only on surviving rows, so excluded entries never count as look-alikes.
            LabelLookAlikes(listed);
            ModLog.Verbose($"CatalogBuilder.Listed: returns {listed.Count} of {entries.Count} (test items {showTest})");
            return listed;
        }

        /// <summary>
        /// Returns the number of KyItems entries. An entry carrying several category flags is
        /// counted once under each, so the bracketed numbers can add up to more than the total.
        /// </summary>
        internal static int LogSummary(List<AttachEntry> entries)
        {
            var kyCount = CountOf(entries, AttachCategory.KyItems);
            if (kyCount > 0) { ModLog.Info($"Attachment list: {kyCount} KY-Items from the user's other mods are listed (filter button shown)"); }
            else { ModLog.Verbose($"Attachment list: no KY-Items listed (no other com.velvemex.* mod with items is loaded) - filter button hidden ({entries.Count} entries in the list)"); }
            var plantCount = entries.Count(e => e.IsPlant);
            var preparedCount = entries.Count(IsPrepared);
            ModLog.Info($"Attachment list: {entries.Count} entries ({CountOf(entries, AttachCategory.Trophy)} trophies, " +
                $"{CountOf(entries, AttachCategory.Trader)} trader items / valuables, " +
                $"{CountOf(entries, AttachCategory.Produce)} produce incl. {plantCount} plants, " +
                $"{CountOf(entries, AttachCategory.Ammo)} arrows / bolts, {CountOf(entries, AttachCategory.Food)} food " +
                $"({preparedCount} from the food preparation table), {CountOf(entries, AttachCategory.Drop)} mob drops, " +
                $"{CountOf(entries, AttachCategory.Weapon)} weapons, {CountOf(entries, AttachCategory.Armor)} armor, " +
                $"{CountOf(entries, AttachCategory.Decor)} decorative); {AttachCatalog.Excluded.Count} candidates left out");
            return kyCount;
        }

        private static void AddItems(ObjectDB db, CatalogEntries.ItemLookups lookups,
            List<AttachEntry> entries, Dictionary<string, AttachEntry> byName)
        {
            // A prefab is skipped when MakeItemEntry returns null, when no category applies, or
            // when its name is already taken. For repeated names the first prefab in db.m_items
            // wins.
            foreach (var obj in db.m_items)
            {
                var entry = CatalogEntries.MakeItemEntry(obj, lookups);
                if (entry == null || entry.Categories == AttachCategory.None || byName.ContainsKey(entry.Prefab)) continue;
                entries.Add(entry);
                byName[entry.Prefab] = entry;
            }
            ModLog.Verbose($"CatalogBuilder.AddItems: {entries.Count} entries after {db.m_items.Count} item prefab(s)");
        }

        private static void AddPieces(Dictionary<string, AttachPieceInfo> pieces,
            List<AttachEntry> entries, Dictionary<string, AttachEntry> byName)
        {
            foreach (var piece in pieces.Values)
            {
                // Only furniture or light pieces whose name is still free become entries.
                // piece.Listed is passed through, so an unlisted piece still claims its name in
                // byName and blocks later sources.
                var entry = (piece.Furniture || piece.Light) && !byName.ContainsKey(piece.Object.name)
                    ? CatalogEntries.MakePieceEntry(piece.Object, piece.Listed) : null;
                if (entry == null) continue;
                entries.Add(entry);
                byName[entry.Prefab] = entry;
            }
            ModLog.Verbose($"CatalogBuilder.AddPieces: {entries.Count} entries after {pieces.Count} build piece(s)");
        }

        private static void AddPlants(ProduceInfo produce, List<AttachEntry> entries, Dictionary<string, AttachEntry> byName)
        {
            foreach (var plant in produce.Plants)
            {
                // Plants without an object, or whose name is already used by an item or piece, are
                // skipped.
                if (plant.Object == null || byName.ContainsKey(plant.Object.name)) continue;
                var entry = CatalogEntries.MakePlantEntry(plant);
                entries.Add(entry);
                byName[entry.Prefab] = entry;
            }
            ModLog.Verbose($"CatalogBuilder.AddPlants: {entries.Count} entries after {produce.Plants.Count} plant(s)");
        }

        private static void NameAndSort(List<AttachEntry> entries)
        {
            foreach (var entry in entries)
            {
                // A plant gets a suffix so it reads apart from an item of the same localized name;
                // an item named "Seed" sits next to "Seed (plant)" in the list.
                entry.DisplayName = AttachText.Localize(entry.SharedName, entry.Prefab);
                if (entry.IsPlant) entry.DisplayName += " (plant)";
            }
            entries.Sort(CompareRows);
            ModLog.Verbose($"CatalogBuilder.NameAndSort: {entries.Count} entries named and sorted");
        }

        /// <summary>
        /// Rows are ordered by display name using the current culture and ignoring case. Ties fall
        /// back to an ordinal, case-insensitive prefab compare, so the order stays fixed even
        /// though List.Sort is not stable. For example, two rows both named "Torch" with prefabs
        /// "TorchA" and "TorchB" sort A before B.
        /// </summary>
        private static int CompareRows(AttachEntry a, AttachEntry b)
        {
            int byName = string.Compare(a.DisplayName, b.DisplayName, System.StringComparison.CurrentCultureIgnoreCase);
            var result = byName != 0 ? byName : string.Compare(a.Prefab, b.Prefab, System.StringComparison.OrdinalIgnoreCase);
            if (RuleLog.IsOn()) ModLog.Every("CatalogBuilder.CompareRows", RuleLog.StatusSeconds, $"CatalogBuilder.CompareRows: returns {result} ({a.Prefab} / {b.Prefab})");
            return result;
        }

        /// <summary>Why an entry stays out of this run's list, else null for a listed row. An empty
        /// reason means it duplicates a shown row and is left out without an excluded-list line.</summary>
        private static string NotListedReason(AttachEntry entry, bool showTest, HashSet<string> seenRows)
        {
            // Checks run in order and the first match wins, and the hidden check does not apply to
            // KyItems entries. In the last branch a qualified entry is always listed and never
            // records its signature. An unqualified entry is listed only when seenRows.Add
            // succeeds, meaning it is the first unqualified entry with that signature. An
            // unqualified entry that follows a qualified look-alike is therefore still shown.
            string result;
            if ((entry.Categories & AttachCategory.KyItems) == 0 && AttachFilters.IsHiddenEntry(entry))
                result = "hidden item, never listed";
            else if (!showTest && AttachFilters.IsTestEntry(entry))
                result = "test item (listed only when the 'Show Test Items' setting is on)";
            else if (!AttachVisuals.GetModel(entry.Object).Valid)
                result = "no physical model to show";
            else result = !entry.Qualified && !seenRows.Add(AttachText.RowSignature(entry)) ? string.Empty : null;
            if (RuleLog.IsOn()) ModLog.Every("CatalogBuilder.NotListedReason", RuleLog.StatusSeconds, $"CatalogBuilder.NotListedReason: returns '{result ?? "<listed>"}' for {entry.Prefab}");
            return result;
        }

        private static void LabelLookAlikes(List<AttachEntry> entries)
        {
            // Counts rows per display name, ignoring case; two rows named "Torch" give a count of
            // 2.
            var byLabel = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                // RowLabel is reset on every call, so running Listed again does not stack prefab
                // suffixes.
                entry.RowLabel = entry.DisplayName;
                byLabel[entry.DisplayName] = byLabel.TryGetValue(entry.DisplayName, out var n) ? n + 1 : 1;
            }
            int renamed = 0;
            // Only qualified rows with a shared name get the prefab appended, for example "Torch
            // (TorchA)". Unqualified rows keep the plain name even when it repeats.
            foreach (var entry in entries.Where(e => e.Qualified && byLabel[e.DisplayName] > 1))
            {
                entry.RowLabel = entry.DisplayName + " (" + entry.Prefab + ")";
                renamed++;
            }
            ModLog.Verbose($"CatalogBuilder.LabelLookAlikes: {renamed} row(s) got their prefab name appended");
        }

        /// <summary>
        /// Uses a bit test, so an entry carrying several flags counts toward each category it has.
        /// </summary>
        private static int CountOf(List<AttachEntry> entries, AttachCategory category)
        {
            var result = entries.Count(e => (e.Categories & category) != 0);
            if (RuleLog.IsOn()) ModLog.Every("CatalogBuilder.CountOf", RuleLog.StatusSeconds, $"CatalogBuilder.CountOf: returns {result} for {category}");
            return result;
        }

        private static bool IsPrepared(AttachEntry entry)
        {
            // The null-or-empty check keeps IndexOf from running on missing Sources. Only entries
            // that carry the Food flag are counted.
            var result = (entry.Categories & AttachCategory.Food) != 0 && !string.IsNullOrEmpty(entry.Sources)
                         && entry.Sources.IndexOf(PreparedSource, System.StringComparison.OrdinalIgnoreCase) >= 0;
            if (RuleLog.IsOn()) ModLog.Every("CatalogBuilder.IsPrepared", RuleLog.StatusSeconds, $"CatalogBuilder.IsPrepared: returns {result} for {entry.Prefab}");
            return result;
        }
    }
}
