/*
 * Turns game prefabs into AttachEntry records for the attachment catalog. MakeItemEntry reads an
 * item's type, its name and the shared ItemLookups tables to collect categories and source notes,
 * then hands off to BuildItemEntry, which picks the cost kind and the Listed flag. Plant and piece
 * entries are built directly from their data. AddExtras and AddKyItems merge configured or
 * ModItems prefabs into an existing entry list and its byName index, and they tag entries that are
 * already present instead of adding duplicates. Candidates dropped for lacking a model or a usable
 * component are recorded in AttachCatalog.Excluded.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    internal static class CatalogEntries
    {
        // =====================================================================
        // Entry construction
        // =====================================================================

        // Lookup tables shared by every item scanned in one catalog build.
        internal sealed class ItemLookups
        {
            internal Dictionary<string, int> Prices;
            internal Dictionary<string, Recipe> Recipes;
            internal Dictionary<string, List<string>> MobDrops;
            internal Dictionary<string, List<string>> Sellers;
            internal ProduceInfo Produce;
            internal Dictionary<string, string> RawFood;
            internal Dictionary<string, CatalogSources.CastInfo> CastItems;
        }

        /// <summary>
        /// Returns null for a null object, for a prefab without a complete ItemDrop, and when no
        /// category applies. Weapon or Armor comes from the item type alone. Every other category
        /// collects in traderCat first, so the whole group can be withdrawn if the prefab has no
        /// model. Example: a sold trophy with no valid model loses Trophy and Trader, its notes are
        /// cleared, and it survives only if its type makes it a weapon or armor.
        /// </summary>
        internal static AttachEntry MakeItemEntry(GameObject go, ItemLookups lookups)
        {
            if (go == null)
            {
                return null;
            }

            var prices = lookups.Prices;
            var recipes = lookups.Recipes;
            var mobDrops = lookups.MobDrops;
            var sellers = lookups.Sellers;
            var produce = lookups.Produce;
            var rawFood = lookups.RawFood;
            var castItems = lookups.CastItems;
            var drop = go.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return null;
            }

            var shared = drop.m_itemData.m_shared;
            var cats = AttachCategory.None;
            // The item type enum is compared by its name. Weapon takes precedence, so a type found
            // in both lists gets only Weapon.
            var type = shared.m_itemType.ToString();
            if (AttachCatalog.WeaponTypes.Contains(type))
            {
                cats |= AttachCategory.Weapon;
            }
            else if (AttachCatalog.ArmorTypes.Contains(type))
            {
                cats |= AttachCategory.Armor;
            }

            // Trophies and valuables go under the Trader button, which also covers
            // anything the traders sell.
            var traderCat = AttachCategory.None;
            var sourceNotes = new List<string>();
            // Both name checks set the same flag, so a name matching either word counts as a
            // trophy.
            if (AttachCatalog.Contains(go.name, "carrion"))
            {
                traderCat |= AttachCategory.Trophy;
            }

            if (AttachCatalog.Contains(go.name, "trophy"))
            {
                traderCat |= AttachCategory.Trophy;
            }

            // Gem names and valuables get Trader even when no trader sells them.
            if (AttachCatalog.Contains(go.name, "gem") || IsTraderValuable(go, shared))
            {
                traderCat |= AttachCategory.Trader;
                sourceNotes.Add("valuable");
            }

            int price = 0;
            // price stays 0 for unsold items, and BuildItemEntry relies on that to skip the Coins
            // cost. Seller names are only looked up for sold items.
            var sold = prices.TryGetValue(go.name, out price);
            if (sold)
            {
                traderCat |= AttachCategory.Trader;
                if (sellers.TryGetValue(go.name, out var seller))
                {
                    sourceNotes.Add("sold by " + string.Join("/", seller));
                }
            }

            // Crafted arrows and bolts become Ammo.
            if (IsCraftableArrowOrBolt(go.name, shared, recipes))
            {
                traderCat |= AttachCategory.Ammo;
            }

            // Trophies and cast items keep their own category; anything else that
            // reads as food gets Food.
            string rawFoodSource = null;
            // trophy is read before cast items add their own category, so it reflects only the
            // name checks.
            bool trophy = (traderCat & AttachCategory.Trophy) != 0;
            CatalogSources.CastInfo castInfo = null;
            bool cast = castItems != null && castItems.TryGetValue(go.name, out castInfo);
            if (cast)
            {
                traderCat |= castInfo.Category;
                sourceNotes.Add($"cast item ({castInfo.Why})");
            }

            bool ownCategory = trophy || cast;
            // Because of short-circuiting, the raw food table is consulted only for items without
            // their own category. Otherwise rawFoodSource stays null and no uncooked note is
            // added.
            bool rawFoodTarget = !ownCategory && rawFood != null &&
                                 rawFood.TryGetValue(go.name, out rawFoodSource);
            if (!ownCategory && (rawFoodTarget || IsFood(go.name, shared)))
            {
                traderCat |= AttachCategory.Food;
            }

            if (rawFoodTarget)
            {
                sourceNotes.Add($"uncooked base food ({rawFoodSource})");
            }

            // Light sources count as decor.
            if (LightSources.IsLightItem(go, shared, AttachCatalog.Localize(shared.m_name, "")))
            {
                traderCat |= AttachCategory.Decor;
                sourceNotes.Add("light source");
            }

            if (produce != null && produce.IsProduce(go.name, shared))
            {
                traderCat |= AttachCategory.Produce;
            }

            // Items that mobs drop.
            if (mobDrops.TryGetValue(go.name, out var dropSources))
            {
                traderCat |= AttachCategory.Drop;
                // The list of mob names is passed through Shorten with a limit of 8 before it goes
                // into the note.
                sourceNotes.Add("dropped by " + AttachCatalog.Shorten(dropSources, 8));
            }

            // Anything picked up above needs a physical model to show; without one
            // those categories are dropped again.
            bool qualified = false;
            // Weapon and Armor sit outside traderCat, so they never need a model and never make an
            // entry qualified. qualified is true only when some traderCat flag survives the model
            // check.
            if (traderCat != AttachCategory.None)
            {
                if (AttachVisuals.GetModel(go).Valid)
                {
                    qualified = true;
                }
                else
                {
                    AttachCatalog.Excluded.Add($"{go.name}: no physical model to show ({traderCat})");
                    traderCat = AttachCategory.None;
                    sourceNotes.Clear();
                }
            }

            cats |= traderCat;
            if (cats == AttachCategory.None)
            {
                return null;
            }

            var entry = BuildItemEntry(go, drop, cats, price, recipes, qualified);
            // Sources is an empty string when no check added a note.
            entry.Sources = string.Join("; ", sourceNotes);
            return entry;
        }

        /// <summary>
        /// Fills in the common fields and chooses a cost. A recipe wins unless it makes a pile of a
        /// qualified item. Failing that, a positive coin price is used, and otherwise the item
        /// itself is the cost. Example: qualified arrows whose recipe yields 20 skip the recipe,
        /// and with price 0 they cost the item itself. Icon is the first icon, or null when there
        /// are none.
        /// </summary>
        internal static AttachEntry BuildItemEntry(
            GameObject go, ItemDrop drop, AttachCategory cats, int price,
            Dictionary<string, Recipe> recipes, bool qualified)
        {
            var shared = drop.m_itemData.m_shared;
            var entry = new AttachEntry
            {
                Prefab = go.name,
                Object = go,
                Categories = cats,
                SharedName = shared.m_name,
                Icon = (shared.m_icons != null && shared.m_icons.Length > 0) ? shared.m_icons[0] : null,
                IsPiece = false,
                CoinPrice = price,
                Qualified = qualified,
            };

            // A recipe that makes a pile of a qualified item is not used as its cost.
            recipes.TryGetValue(go.name, out var rec);
            var pile = qualified && rec != null && rec.m_amount > 1;
            if (rec != null && !pile)
            {
                entry.Recipe = rec;
                entry.Cost = CostKind.Recipe;
                // Listed is set only here and for qualified items, so an unqualified item costing
                // coins or itself stays unlisted.
                entry.Listed = true;
            }
            else if (price > 0)
            {
                entry.Cost = CostKind.Coins;
            }
            else
            {
                entry.Cost = CostKind.Item;
            }

            // Qualified items are always listed.
            if (qualified)
            {
                entry.Listed = true;
            }

            return entry;
        }

        /// <summary>
        /// Tries the normalized prefab name first, then the normalized localized display name,
        /// against the same ValuableNames set.
        /// </summary>
        internal static bool IsTraderValuable(GameObject go, ItemDrop.ItemData.SharedData shared)
        {
            if (AttachCatalog.ValuableNames.Contains(AttachCatalog.Normalize(go.name)))
            {
                return true;
            }

            return AttachCatalog.ValuableNames.Contains(AttachCatalog.Normalize(AttachCatalog.Localize(shared.m_name, "")));
        }

        // Arrows and bolts that have a crafting recipe, recognised by ammo type or
        // by prefab name.
        internal static bool IsCraftableArrowOrBolt(
            string name, ItemDrop.ItemData.SharedData shared, Dictionary<string, Recipe> recipes)
        {
            // Only the Ammo item type qualifies, and only when a recipe exists under the prefab
            // name.
            if (shared.m_itemType.ToString() != "Ammo")
            {
                return false;
            }

            if (!recipes.ContainsKey(name))
            {
                return false;
            }

            // A null ammo type becomes empty, so the prefab-name prefix check is then the only way
            // to match.
            var ammoType = shared.m_ammoType ?? "";
            if (AttachCatalog.Contains(ammoType, "arrow") || AttachCatalog.Contains(ammoType, "bolt"))
            {
                return true;
            }

            return name.StartsWith("Arrow", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("Bolt", StringComparison.OrdinalIgnoreCase);
        }

        // Substring match on the name (with "meadows" stripped) first, then the food stats.
        internal static bool IsFood(string name, ItemDrop.ItemData.SharedData shared)
        {
            // Every case-insensitive occurrence of "meadows" is removed first, so a food word that
            // appears only inside it does not count.
            var base0 = Regex.Replace(name, "meadows", "", RegexOptions.IgnoreCase);
            foreach (var f in AttachCatalog.FoodWords)
            {
                if (AttachCatalog.Contains(base0, f))
                {
                    return true;
                }
            }

            return HasFoodStats(shared);
        }

        // Consumables with a positive health, stamina or eitr value.
        internal static bool HasFoodStats(ItemDrop.ItemData.SharedData shared)
        {
            // A null data object returns false. Non-consumables never count, whatever their stats.
            if (shared == null || shared.m_itemType.ToString() != "Consumable")
            {
                return false;
            }

            return shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f;
        }

        /// <summary>
        /// Plants are always Produce, qualified and listed, with a Material cost of CostAmount
        /// units of CostItem.
        /// </summary>
        internal static AttachEntry MakePlantEntry(PlantInfo plant)
        {
            return new AttachEntry
            {
                Prefab = plant.Object.name,
                Object = plant.Object,
                Categories = AttachCategory.Produce,
                SharedName = plant.SharedName,
                Icon = plant.Icon,
                IsPiece = false,
                IsPlant = true,
                Cost = CostKind.Material,
                CostItem = plant.CostItem,
                CostAmount = plant.CostAmount,
                Qualified = true,
                Listed = true,
                Sources = plant.Source,
            };
        }

        /// <summary>
        /// Returns null when the prefab has no Piece component. The caller decides Listed, and the
        /// category is always Decor.
        /// </summary>
        internal static AttachEntry MakePieceEntry(GameObject go, bool listed)
        {
            var piece = go.GetComponent<Piece>();
            if (piece == null)
            {
                return null;
            }

            return new AttachEntry
            {
                Prefab = go.name,
                Object = go,
                Categories = AttachCategory.Decor,
                SharedName = piece.m_name,
                Icon = piece.m_icon,
                IsPiece = true,
                Piece = piece,
                Cost = CostKind.Piece,
                Listed = listed,
            };
        }

        // Prefabs named in the ExtraDecorPrefabs boxes. An item already in the catalog
        // gets the Decor tag; anything else is added as a Decor entry (item or piece).
        internal static void AddExtras(
            List<AttachEntry> entries, Dictionary<string, AttachEntry> byName,
            Dictionary<string, int> prices, Dictionary<string, Recipe> recipes,
            Dictionary<string, AttachPieceInfo> pieces)
        {
            var raw = ModSettings.ExtraDecorPrefabs.Value;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            // Commas and semicolons both separate names. Whitespace-only tokens survive the split
            // and are dropped after trimming.
            var tokens = raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var token in tokens)
            {
                var name = token.Trim();
                if (name.Length == 0)
                {
                    continue;
                }

                // An existing entry keeps its cost and listing. A name repeated in the setting
                // just sets the flag again.
                if (byName.TryGetValue(name, out var existing))
                {
                    existing.Categories |= AttachCategory.Decor;
                    continue;
                }

                // Pieces are already collected from the DB at the prefab level.
                if (pieces.TryGetValue(name, out var pieceInfo))
                {
                    var pe = MakePieceEntry(pieceInfo.Object, pieceInfo.Listed);
                    if (pe != null)
                    {
                        entries.Add(pe);
                        byName[pe.Prefab] = pe;
                        continue;
                    }
                }

                var go = AttachCatalog.ResolvePrefab(name);
                if (go == null)
                {
                    ModLog.Warn($"Extra decor prefab '{name}' was not found.");
                    continue;
                }

                AttachEntry entry = null;
                var drop = go.GetComponent<ItemDrop>();
                // Extras are built unqualified, so an item extra is listed only when it has a
                // recipe. A resolved piece is never listed here.
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                {
                    prices.TryGetValue(go.name, out var p);
                    entry = BuildItemEntry(go, drop, AttachCategory.Decor, p, recipes, false);
                }
                else if (go.GetComponent<Piece>() != null)
                {
                    entry = MakePieceEntry(go, false);
                }

                if (entry == null)
                {
                    ModLog.Warn($"Extra decor prefab '{name}' is neither an item nor a piece, ignored.");
                    continue;
                }

                entries.Add(entry);
                // Indexing the new entry lets a later repeat of the same name only tag it.
                byName[entry.Prefab] = entry;
            }
        }

        // Items and pieces registered through ModItems. Entries already in the catalog
        // just get the KyItems tag without changing where they are listed. New items
        // come in as catalog entries; pieces are listed when they have ingredients.
        internal static int AddKyItems(
            List<AttachEntry> entries, Dictionary<string, AttachEntry> byName,
            Dictionary<string, int> prices, Dictionary<string, Recipe> recipes,
            Dictionary<string, AttachPieceInfo> pieces)
        {
            var found = ModItems.Collect();
            var tagged = 0;
            var added = 0;
            foreach (var kv in found)
            {
                var go = kv.Value.Prefab;
                if (byName.TryGetValue(go.name, out var existing))
                {
                    // Already listed under its own category; add the tag.
                    existing.Categories |= AttachCategory.KyItems;
                    existing.Qualified = true;
                    if (existing.IsPiece && pieces.TryGetValue(go.name, out var pieceInfo))
                    {
                        existing.Listed |= pieceInfo.Listed;
                    }
                    else if (!existing.IsPiece)
                    {
                        existing.Listed = true;
                    }

                    existing.Sources = Join(existing.Sources, $"KY-Items ({kv.Value.Mod})");
                    tagged++;
                    continue;
                }

                // New prefabs need a valid model, and this is checked before the component tests.
                if (!AttachVisuals.GetModel(go).Valid)
                {
                    AttachCatalog.Excluded.Add($"{go.name}: KY-Items from {kv.Value.Mod}, but no physical model to show");
                    continue;
                }

                AttachEntry entry = null;
                var drop = go.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                {
                    prices.TryGetValue(go.name, out var p);
                    entry = BuildItemEntry(go, drop, AttachCategory.KyItems, p, recipes, true);
                }
                else if (go.GetComponent<Piece>() != null)
                {
                    // Stored piece info decides the listing when present. Otherwise it depends on
                    // HasIngredients applied to the piece's resources.
                    var listed = pieces.TryGetValue(go.name, out var piece)
                        ? piece.Listed
                        : CatalogSources.HasIngredients(go.GetComponent<Piece>().m_resources);
                    entry = MakePieceEntry(go, listed);
                    if (entry != null)
                    {
                        // This replaces the Decor category set by MakePieceEntry, so a new KY
                        // piece carries only KyItems.
                        entry.Categories = AttachCategory.KyItems;
                        entry.Qualified = true;
                    }
                }

                if (entry == null)
                {
                    AttachCatalog.Excluded.Add($"{go.name}: KY-Items from {kv.Value.Mod}, but neither an item nor a piece");
                    continue;
                }

                entry.Sources = $"KY-Items ({kv.Value.Mod})";
                entries.Add(entry);
                byName[entry.Prefab] = entry;
                added++;
            }

            // The left-out count is found by subtraction and covers both the no-model case and the
            // neither-item-nor-piece case.
            ModLog.Verbose($"CatalogEntries: KY-Items - {tagged} already listed entr(ies) tagged, " +
                           $"{added} added, {found.Count - tagged - added} left out");
            return tagged + added;
        }

        private static string Join(string a, string b)
        {
            // Uses the same "; " separator as MakeItemEntry's source notes, and returns b alone
            // when a is null or empty.
            return string.IsNullOrEmpty(a) ? b : $"{a}; {b}";
        }
    }
}
