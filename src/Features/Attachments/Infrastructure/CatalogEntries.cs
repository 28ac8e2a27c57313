/*
 * Converts one game object into an AttachEntry. MakeItemEntry runs the CatalogRules checks on an
 * ItemDrop's shared data, collecting category flags, a price and source notes in a RuleHits. It
 * merges those with the gear category and hands them to BuildItemEntry, which picks the cost kind,
 * recipe and Listed flag. MakePieceEntry and MakePlantEntry build fixed-shape entries for build
 * pieces and plants. ItemEntry builds an item entry with its price read from an EntrySet. EntrySet
 * and ItemLookups carry the maps shared across one build.
 */
using System.Collections.Generic;
using ChestDecor.Core;
using ChestDecor.Features.Attachments.Domain;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    /// <summary>Turns one ItemDrop, Piece or plant into an attachment-list entry.</summary>
    internal static class CatalogEntries
    {
        internal const int MaxDropNames = 8;

        internal static AttachEntry MakeItemEntry(GameObject go, ItemLookups lookups)
        {
            if (RuleLog.IsOn()) ModLog.Every("CatalogEntries.MakeItemEntry", RuleLog.StatusSeconds, $"CatalogEntries.MakeItemEntry(go={go}, lookups={lookups})");
            // A null object gives a null drop, which goes to HasShared like any other. An entry is
            // built only when HasShared accepts it.
            var drop = go == null ? null : go.GetComponent<ItemDrop>();
            if (!CatalogRules.HasShared(drop))
            {
                if (RuleLog.IsOn()) ModLog.Every("CatalogEntries.MakeItemEntry:noItem", RuleLog.StatusSeconds, $"CatalogEntries.MakeItemEntry: returns null, not an item (go={go})");
                return null;
            }
            var shared = drop.m_itemData.m_shared;
            var hits = new RuleHits();
            CatalogRules.NameRules(go, shared, hits);
            CatalogRules.TraderRules(go.name, lookups, hits);
            // The ammo flag is set directly here when a craftable arrow or bolt is found, not
            // inside a rules helper.
            if (CatalogRules.IsCraftableArrowOrBolt(go.name, shared, lookups.Recipes)) hits.Rules |= AttachCategory.Ammo;
            CatalogRules.FoodRules(go.name, shared, lookups, hits);
            CatalogRules.DecorRules(go, shared, lookups, hits);
            var qualified = CatalogRules.Qualify(go, hits);
            var gear = CatalogRules.GearCategory(shared);
            // Gear flags and rule flags are combined, so an item can qualify through its gear type
            // alone. Whether it is shown still depends on BuildItemEntry.
            var cats = gear | hits.Rules;
            if (cats == AttachCategory.None)
            {
                if (RuleLog.IsOn()) ModLog.Every("CatalogEntries.MakeItemEntry:noRule", RuleLog.StatusSeconds, $"CatalogEntries.MakeItemEntry: returns null, no rule matched (go={go})");
                return null;
            }
            var entry = BuildItemEntry(go, drop, cats, hits.Price, lookups.Recipes, qualified);
            // Source notes are joined with "; ", so ["a", "b"] becomes "a; b", and no notes give
            // an empty string.
            entry.Sources = string.Join("; ", hits.Sources);
            if (RuleLog.IsOn()) ModLog.Every("CatalogEntries.MakeItemEntry:returns", RuleLog.StatusSeconds, $"CatalogEntries.MakeItemEntry: returns {entry}");
            return entry;
        }

        /// <summary>Builds an item entry. A same-named recipe counts as crafted unless the entry is
        /// qualified and the recipe yields more than one; such batches fall back to coins or the
        /// item itself.</summary>
        internal static AttachEntry BuildItemEntry(GameObject go, ItemDrop drop, AttachCategory cats,
            int price, Dictionary<string, Recipe> recipes, bool qualified)
        {
            // The first icon becomes the entry icon, or null when the item has no icons.
            var shared = drop.m_itemData.m_shared;
            var entry = new AttachEntry
            {
                Prefab = go.name, Object = go, Categories = cats, SharedName = shared.m_name,
                Icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null,
                IsPiece = false, CoinPrice = price,
                Qualified = qualified,
            };
            recipes.TryGetValue(go.name, out var recipe);
            // A qualified item whose same-named recipe makes 10 at once is a batch. It is not
            // treated as crafted, has no Recipe, and costs coins when priced or the item itself
            // otherwise. The same item unqualified counts as crafted and gets cost Recipe.
            var batch = qualified && recipe != null && recipe.m_amount > 1;
            var crafted = recipe != null && !batch;
            entry.Cost = CostOf(crafted, price);
            entry.Recipe = crafted ? recipe : null;
            // An unqualified item without a recipe is still returned and added, but starts
            // unlisted.
            entry.Listed = crafted || qualified;
            if (RuleLog.IsOn()) ModLog.Every("CatalogEntries.BuildItemEntry", RuleLog.StatusSeconds, $"CatalogEntries.BuildItemEntry: returns {entry.Prefab} (cost {entry.Cost}, listed {entry.Listed}, " +
                $"batch {batch}, qualified {qualified})");
            return entry;
        }

        internal static AttachEntry MakePlantEntry(PlantInfo plant)
        {
            if (RuleLog.IsOn()) ModLog.Every("CatalogEntries.MakePlantEntry", RuleLog.StatusSeconds, $"CatalogEntries.MakePlantEntry(plant={plant})");
            // A plant entry is always Produce, qualified and listed, with a Material cost taken
            // from the plant's cost item and amount.
            return new AttachEntry
            {
                Prefab = plant.Object.name, Object = plant.Object,
                Categories = AttachCategory.Produce, SharedName = plant.SharedName, Icon = plant.Icon,
                IsPiece = false, IsPlant = true, Cost = CostKind.Material,
                CostItem = plant.CostItem, CostAmount = plant.CostAmount,
                Qualified = true, Listed = true, Sources = plant.Source,
            };
        }

        internal static AttachEntry MakePieceEntry(GameObject go, bool listed)
        {
            if (RuleLog.IsOn()) ModLog.Every("CatalogEntries.MakePieceEntry", RuleLog.StatusSeconds, $"CatalogEntries.MakePieceEntry(go={go}, listed={listed})");
            var piece = go.GetComponent<Piece>();
            if (piece == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("CatalogEntries.MakePieceEntry:noPiece", RuleLog.StatusSeconds, $"CatalogEntries.MakePieceEntry: returns null, no Piece (go={go})");
                return null;
            }
            // A piece entry is always Decor with a Piece cost; only Listed comes from the caller.
            return new AttachEntry
            {
                Prefab = go.name, Object = go, Categories = AttachCategory.Decor,
                SharedName = piece.m_name, Icon = piece.m_icon,
                IsPiece = true, Piece = piece, Cost = CostKind.Piece, Listed = listed,
            };
        }

        /// <summary>
        /// Crafted gives Recipe. Otherwise a price above zero gives Coins, and zero or below gives
        /// Item.
        /// </summary>
        private static CostKind CostOf(bool crafted, int price)
        {
            var fallback = price > 0 ? CostKind.Coins : CostKind.Item;
            var result = crafted ? CostKind.Recipe : fallback;
            if (RuleLog.IsOn()) ModLog.Every("CatalogEntries.CostOf", RuleLog.StatusSeconds, $"CatalogEntries.CostOf: returns {result} (crafted {crafted}, price {price})");
            return result;
        }

        /// <summary>Looks up a price for one item and builds its entry.</summary>
        internal static AttachEntry ItemEntry(GameObject go, EntrySet set, AttachCategory cats, bool qualified)
        {
            // go must not be null here, because GetComponent is called without a check. When no
            // price is found, price stays 0, so the cost is Item unless a recipe makes it crafted.
            var drop = go.GetComponent<ItemDrop>();
            if (!CatalogRules.HasShared(drop))
            {
                if (RuleLog.IsOn()) ModLog.Every("CatalogEntries.ItemEntry:noItem", RuleLog.StatusSeconds, $"CatalogEntries.ItemEntry: returns null, {go.name} is not an item");
                return null;
            }
            set.Prices.TryGetValue(go.name, out var price);
            var entry = BuildItemEntry(go, drop, cats, price, set.Recipes, qualified);
            if (RuleLog.IsOn()) ModLog.Every("CatalogEntries.ItemEntry", RuleLog.StatusSeconds, $"CatalogEntries.ItemEntry: returns {entry.Prefab} ({cats}, price {price})");
            return entry;
        }

        internal static readonly char[] ExtraSeparators = new[] { ',', ';' };

        /// <summary>
        /// Collects the results of the rule checks for one item. Flags start at None, the price at
        /// 0, and source notes accumulate in order.
        /// </summary>
        internal sealed class RuleHits
        {
            internal AttachCategory Rules = AttachCategory.None;
            internal int Price;
            internal readonly List<string> Sources = new List<string>();
        }

        /// <summary>
        /// Bundles the shared list and name map with the price, recipe and piece lookups for one
        /// build.
        /// </summary>
        internal sealed class EntrySet
        {
            internal readonly Dictionary<string, AttachEntry> ByName;
            internal readonly List<AttachEntry> Entries;
            internal readonly Dictionary<string, AttachPieceInfo> Pieces;
            internal readonly Dictionary<string, int> Prices;
            internal readonly Dictionary<string, Recipe> Recipes;

            internal EntrySet(List<AttachEntry> entries, Dictionary<string, AttachEntry> byName,
                Dictionary<string, int> prices, Dictionary<string, Recipe> recipes,
                Dictionary<string, AttachPieceInfo> pieces)
            {
                this.Entries = entries; this.ByName = byName; this.Prices = prices;
                this.Recipes = recipes; this.Pieces = pieces;
                if (RuleLog.IsOn()) ModLog.Every("CatalogEntries.EntrySet", RuleLog.StatusSeconds, $"CatalogEntries.EntrySet: {entries.Count} entries, {pieces.Count} build-table pieces");
            }

            /// <summary>
            /// Always appends to the list but overwrites the map entry. Adding the same prefab
            /// twice leaves two rows in the list while the map holds only the later one.
            /// </summary>
            internal void Add(AttachEntry entry)
            {
                Entries.Add(entry);
                ByName[entry.Prefab] = entry;
                if (RuleLog.IsOn()) ModLog.Every("CatalogEntries.EntrySet.Add", RuleLog.StatusSeconds, $"CatalogEntries.EntrySet.Add: {entry.Prefab} ({entry.Categories}), {Entries.Count} entries");
            }
        }

        /// <summary>
        /// Filled once in CatalogBuilder.Collect and passed unchanged to every MakeItemEntry call
        /// in AddItems.
        /// </summary>
        internal sealed class ItemLookups
        {
            internal Dictionary<string, CastInfo> CastItems;
            internal NameLists MobDrops;
            internal Dictionary<string, int> Prices;
            internal ProduceInfo Produce;
            internal Dictionary<string, string> RawFood;
            internal Dictionary<string, Recipe> Recipes;
            internal NameLists Sellers;
        }

        internal enum KyOutcome { Tagged, Added, LeftOut }
    }
}
