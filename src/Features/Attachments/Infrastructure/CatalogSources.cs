/*
 * Builds lookup tables of where items come from by walking the loaded game prefabs and the recipe
 * database: per-unit trader prices with the traders selling each item, creature drop tables, one
 * craftable recipe per item, and enabled build pieces with their furniture, light and listed
 * flags. The trader and drop passes read ZNetScene.instance and return empty results when the
 * scene or its prefab list is not there yet, while the recipe and piece passes take an ObjectDB.
 * CollectBuildPieces needs the map from CollectRecipes, because a build table counts as usable
 * only when the tool item carrying it has a kept recipe. Trader entries rejected as prefab-less or
 * non-physical are added to AttachCatalog.Excluded with a reason.
 */
using System;
using System.Collections.Generic;
using ChestDecor.Core;
using ChestDecor.Features.Attachments.Domain;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    internal static class CatalogSources
    {
        // What a trader asks for each item, per unit - the whole stack cost divided by its size
        // - together with the traders that trade it. Inventory upgrades are dropped by name:
        // anything a trader sells carrying 'pocket' in its name.
        internal static Dictionary<string, int> CollectTraderPrices(out NameLists sellers)
        {
            // Keys compare case-insensitively, so item names that differ only in case share one
            // price slot.
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            sellers = new NameLists();
            int traders = 0;
            ZNetScene scene = ZNetScene.instance;
            if (scene != null && scene.m_prefabs != null)
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    // Passing true lets GetComponentInChildren also find a Trader on an inactive
                    // child object of the prefab.
                    Trader trader = prefab != null ? prefab.GetComponentInChildren<Trader>(true) : null;
                    if (trader == null || trader.m_items == null)
                    {
                        continue;
                    }
                    // Counted for the log only; a prefab whose Trader has a null item list is not
                    // counted.
                    traders++;
                    foreach (Trader.TradeItem traded in trader.m_items)
                    {
                        // The bool result is ignored here because AddTradeItem already records
                        // rejected entries itself.
                        AddTradeItem(result, sellers, traded, prefab.name);
                    }
                }
            }
            ModLog.Verbose("CatalogSources.CollectTraderPrices: returns " + result.Count + " price(s) - " + traders + " trader(s), "
                + "scene ready " + (scene != null));
            return result;
        }

        // Records one traded item; false for non-physical entries or anything without a prefab.
        private static bool AddTradeItem(Dictionary<string, int> result, NameLists sellers, Trader.TradeItem item, string traderName)
        {
            if (item == null)
            {
                ModLog.Verbose("CatalogSources.AddTradeItem: returns false - an empty entry at " + traderName);
                return false;
            }
            if (item.m_prefab == null)
            {
                AttachCatalog.Excluded.Add(traderName + " sells '" + item.m_name + "': not an item (no prefab)");
                ModLog.Verbose("CatalogSources.AddTradeItem: returns false - '" + item.m_name + "' has no prefab");
                return false;
            }
            // The key is the prefab's GameObject name, not the trade entry's display name, the
            // same kind of name the drop and recipe passes use as keys.
            string name = item.m_prefab.gameObject.name;
            if (IsNonPhysicalTradeItem(item, name))
            {
                AttachCatalog.Excluded.Add(name + " (sold by " + traderName + "): not a physical item (inventory upgrade)");
                ModLog.Verbose("CatalogSources.AddTradeItem: returns false - " + name + " is not a physical item");
                return false;
            }
            // Rounding up keeps the per-unit price from falling below what the stack costs: a
            // stack of 5 for 12 coins gives 12 / 5 = 2.4, rounded up to 3. A stack of 0 is treated
            // as 1, so there is no division by zero, and a price of 0 still yields 1 coin.
            int perUnit = Mathf.Max(1, Mathf.CeilToInt((float)item.m_price / Mathf.Max(1, item.m_stack)));
            int cheapest;
            // When several traders sell the same item the lowest per-unit price wins, while
            // sellers still gets every trader.
            if (!result.TryGetValue(name, out cheapest) || perUnit < cheapest)
            {
                result[name] = perUnit;
            }
            AddOnce(sellers, name, traderName);
            ModLog.Verbose("CatalogSources.AddTradeItem: returns true - " + name + " " + perUnit + " coin(s) per unit at " + traderName);
            return true;
        }

        /// <summary>
        /// Appends who under key, creating the list on first use; a name already present is not
        /// added again, so a trader listing an item twice, or a mob with two drop entries for one
        /// item, appears once, in first-seen order.
        /// </summary>
        private static void AddOnce(NameLists lists, string key, string who)
        {
            List<string> names;
            if (!lists.TryGetValue(key, out names))
            {
                lists[key] = names = new List<string>();
            }
            bool added = !names.Contains(who);
            if (added)
            {
                names.Add(who);
            }
            // The log message is assembled only when RuleLog.IsOn() returns true.
            if (RuleLog.IsOn())
            {
                ModLog.Every("CatalogSources.AddOnce", RuleLog.StatusSeconds, "CatalogSources.AddOnce: " + key + " <- " + who + ", added " + added + ", " + names.Count + " now");
            }
        }

        // Inventory upgrades have a prefab like everything else, so only their identity separates
        // them. An upgrade's shared data can still be half-built while the sellers are being
        // catalogued, so the item and prefab names are checked first, the shared name last.
        internal static bool IsNonPhysicalTradeItem(Trader.TradeItem item, string prefabName)
        {
            // A match in either the trade entry's name or the prefab name is enough on its own.
            bool byName = AttachText.Normalize(item.m_name).Contains(AttachCatalog.NonPhysicalWord) || AttachText.Normalize(prefabName).Contains(AttachCatalog.NonPhysicalWord);
            // The || short-circuits, so the shared data is read only when neither name matched.
            bool nonPhysical = byName || SharedNameIsNonPhysical(item, prefabName);
            if (RuleLog.IsOn())
            {
                ModLog.Every("CatalogSources.IsNonPhysicalTradeItem", RuleLog.StatusSeconds, "CatalogSources.IsNonPhysicalTradeItem: "
                    + "returns " + nonPhysical + " - item=" + item.m_name + ", prefab=" + prefabName + ", by name " + byName);
            }
            return nonPhysical;
        }

        private static bool SharedNameIsNonPhysical(Trader.TradeItem item, string prefabName)
        {
            bool result = false;
            // Reading the shared item data can throw while it is not set up; the catch leaves
            // result false, so the decision rests on the two names already checked.
            try
            {
                ItemDrop.ItemData.SharedData shared = item.m_prefab.m_itemData != null ? item.m_prefab.m_itemData.m_shared : null;
                result = shared != null && AttachText.Normalize(shared.m_name).Contains(AttachCatalog.NonPhysicalWord);
            }
            catch (Exception ex)
            {
                ModLog.Verbose("CatalogSources.SharedNameIsNonPhysical: " + ex.GetType().FullName + ": " + ex.Message
                    + " (item data not ready, prefab=" + prefabName + ") - the names have to do");
            }
            ModLog.Verbose("CatalogSources.SharedNameIsNonPhysical: returns " + result + " - prefab=" + prefabName);
            return result;
        }

        // What an enemy can drop, per mob. The drop tables are read once here and matched after.
        internal static NameLists CollectMobDrops()
        {
            // Keys are dropped item prefab names; each value lists the creature prefabs that can
            // drop that item.
            NameLists result = new NameLists();
            ZNetScene scene = ZNetScene.instance;
            if (scene != null && scene.m_prefabs != null)
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    // Every prefab is passed; one without a CharacterDrop, or a null one, adds
                    // nothing and yields 0.
                    AddDropTable(result, prefab);
                }
            }
            ModLog.Verbose("CatalogSources.CollectMobDrops: returns " + result.Count + " dropped item(s), scene ready " + (scene != null));
            return result;
        }

        private static int AddDropTable(NameLists result, GameObject prefab)
        {
            CharacterDrop drops = prefab != null ? prefab.GetComponentInChildren<CharacterDrop>(true) : null;
            int added = 0;
            if (drops != null && drops.m_drops != null)
            {
                foreach (CharacterDrop.Drop drop in drops.m_drops)
                {
                    if (CanDropItem(drop))
                    {
                        AddOnce(result, drop.m_prefab.name, prefab.name);
                        // Counts accepted drops, including repeats AddOnce does not store again,
                        // so added can exceed the number of new names.
                        added++;
                    }
                }
            }
            if (RuleLog.IsOn())
            {
                ModLog.Every("CatalogSources.AddDropTable", RuleLog.StatusSeconds, "CatalogSources.AddDropTable: returns " + added + " - prefab=" + prefab + ", drop table " + (drops != null));
            }
            return added;
        }

        private static bool CanDropItem(CharacterDrop.Drop drop)
        {
            // A drop counts only when it can actually happen and yields an item: a positive
            // chance, a positive maximum amount, and a prefab carrying an ItemDrop. An entry with
            // chance 0 or amountMax 0 is skipped.
            bool result = drop != null && drop.m_prefab != null && drop.m_chance > 0f && drop.m_amountMax > 0 && drop.m_prefab.GetComponent<ItemDrop>() != null;
            if (RuleLog.IsOn())
            {
                ModLog.Every("CatalogSources.CanDropItem", RuleLog.StatusSeconds, "CatalogSources.CanDropItem: returns " + result + " - prefab=" + (drop != null ? drop.m_prefab : null));
            }
            return result;
        }

        // One recipe per item, the first craftable listing kept. Disabled recipes are skipped.
        internal static Dictionary<string, Recipe> CollectRecipes(ObjectDB db)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("CatalogSources.CollectRecipes", RuleLog.StatusSeconds, "CatalogSources.CollectRecipes(db=" + db + ")");
            }
            Dictionary<string, Recipe> result = new Dictionary<string, Recipe>(StringComparer.OrdinalIgnoreCase);
            // A database without a recipe array yields an empty map.
            if (db.m_recipes == null)
            {
                Dictionary<string, Recipe> emptyRecipes = result;
                if (RuleLog.IsOn())
                {
                    ModLog.Every("CatalogSources.CollectRecipes:128", RuleLog.StatusSeconds, "CatalogSources.CollectRecipes: returns " + emptyRecipes);
                }
                return emptyRecipes;
            }
            foreach (Recipe recipe in db.m_recipes)
            {
                if (!IsCraftable(recipe))
                {
                    continue;
                }
                string name = recipe.m_item.gameObject.name;
                // Because IsCraftable runs before this check, a disabled earlier recipe does not
                // block a later enabled one for the same item.
                if (!result.ContainsKey(name))
                {
                    result[name] = recipe;
                }
            }
            if (RuleLog.IsOn())
            {
                ModLog.Every("CatalogSources.CollectRecipes:returns", RuleLog.StatusSeconds, "CatalogSources.CollectRecipes: returns " + result.Count + " craftable recipe(s)");
            }
            return result;
        }

        internal static bool IsCraftable(Recipe r)
        {
            // The tests short-circuit in order: the null and enabled tests guard the reads of
            // m_item and m_resources, and StationDisabled, the only test wrapped in a try/catch,
            // runs last.
            bool result = r != null && r.m_enabled && r.m_item != null && HasIngredients(r.m_resources)
                && HasIcon(r.m_item) && !StationDisabled(r);
            if (RuleLog.IsOn())
            {
                ModLog.Every("CatalogSources.IsCraftable", RuleLog.StatusSeconds, "CatalogSources.IsCraftable: returns " + result + " - recipe=" + r);
            }
            return result;
        }

        // The menu row is the item's own icon: without one there is nothing for the player to find.
        private static bool HasIcon(ItemDrop item)
        {
            // An icon array of length zero counts the same as a missing one.
            ItemDrop.ItemData.SharedData shared = item.m_itemData != null ? item.m_itemData.m_shared : null;
            bool result = shared != null && shared.m_icons != null && shared.m_icons.Length > 0;
            if (RuleLog.IsOn())
            {
                ModLog.Every("CatalogSources.HasIcon", RuleLog.StatusSeconds, "CatalogSources.HasIcon: returns " + result + " - item=" + item);
            }
            return result;
        }

        // Whether the recipe's required crafting station is a piece that is switched off.
        private static bool StationDisabled(Recipe r)
        {
            bool result = false;
            try
            {
                // The argument 1 asks for the station at the first quality level. A recipe with no
                // station, or a station without a Piece component, counts as not disabled.
                CraftingStation station = r.GetRequiredStation(1);
                Piece stationPiece = station != null ? station.GetComponent<Piece>() : null;
                result = stationPiece != null && !stationPiece.m_enabled;
            }
            catch (Exception ex)
            {
                ModLog.Verbose("CatalogSources.StationDisabled: " + ex.GetType().FullName + ": " + ex.Message
                    + " while reading the crafting station of " + r + " - treating the recipe as craftable");
            }
            ModLog.Verbose("CatalogSources.StationDisabled: returns " + result + " - recipe=" + r);
            return result;
        }

        internal static bool HasIngredients(Piece.Requirement[] requirements)
        {
            bool result = false;
            if (requirements != null)
            {
                foreach (Piece.Requirement req in requirements)
                {
                    // result becomes true once any requirement is a real item with a positive
                    // amount that IgnoredIngredients does not exclude; e.g. [null, coins x0, wood
                    // x2] gives true through wood alone, provided wood is not ignored. A null or
                    // empty array gives false.
                    result |= req != null && req.m_resItem != null && req.m_amount > 0 && !IgnoredIngredients.IsIgnored(req);
                }
            }
            if (RuleLog.IsOn())
            {
                ModLog.Every("CatalogSources.HasIngredients", RuleLog.StatusSeconds, "CatalogSources.HasIngredients: returns " + result + " - "
                    + (requirements != null ? requirements.Length : 0) + " requirement(s)");
            }
            return result;
        }

        // Every enabled piece of a build table with how it counts: a Furniture-category piece
        // without a Container inside is furniture, a piece that is not furniture and is a light
        // source is a light, and Listed says whether its table is usable (a listed costing recipe
        // exists) and the piece has ingredients.
        internal static Dictionary<string, AttachPieceInfo> CollectBuildPieces(ObjectDB db, Dictionary<string, Recipe> recipes)
        {
            Dictionary<PieceTable, bool> tables = UsableTables(db, recipes);
            Dictionary<string, AttachPieceInfo> result = new Dictionary<string, AttachPieceInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<PieceTable, bool> table in tables)
            {
                // A piece on several tables is visited once per table, so AddBuildPiece can see
                // the same name more than once.
                foreach (GameObject pieceGo in table.Key.m_pieces)
                {
                    AddBuildPiece(result, pieceGo, table.Value);
                }
            }
            ModLog.Verbose("CatalogSources.CollectBuildPieces: returns " + result.Count + " piece(s) from " + tables.Count + " build table(s)");
            return result;
        }

        // The tables worth walking, each keyed to whether a listed costing recipe exists.
        private static Dictionary<PieceTable, bool> UsableTables(ObjectDB db, Dictionary<string, Recipe> recipes)
        {
            Dictionary<PieceTable, bool> tables = new Dictionary<PieceTable, bool>();
            // Tables are reached through items, since a table is only found as the m_buildPieces
            // of the tool item carrying it; items without an ItemDrop, shared data or build table
            // are skipped.
            foreach (GameObject item in db.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                    ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table == null || table.m_pieces == null)
                {
                    continue;
                }
                // Usable means the tool item itself has a kept craftable recipe from
                // CollectRecipes; a tool that cannot be crafted leaves its table unlisted.
                bool usable = recipes.ContainsKey(item.name);
                bool prior;
                // Two tools sharing one table OR their flags: false then true gives true, and a
                // later false does not reset it.
                tables[table] = tables.TryGetValue(table, out prior) ? prior || usable : usable;
            }
            ModLog.Verbose("CatalogSources.UsableTables: returns " + tables.Count + " table(s)");
            return tables;
        }

        private static bool AddBuildPiece(Dictionary<string, AttachPieceInfo> result, GameObject pieceGo, bool usableTable)
        {
            Piece piece = pieceGo != null ? pieceGo.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("CatalogSources.AddBuildPiece", RuleLog.StatusSeconds, "CatalogSources.AddBuildPiece: returns false - " + pieceGo + " is no enabled piece");
                }
                return false;
            }
            // A piece on an unusable table, or with no counting ingredient, is still recorded,
            // only not listed.
            bool listed = usableTable && HasIngredients(piece.m_resources);
            // The category is compared by its enum name as text. A piece in that category holding
            // a Container on any child, active or not, is not furniture.
            bool furniture = piece.m_category.ToString() == "Furniture" && pieceGo.GetComponentInChildren<Container>(true) == null;
            // Furniture takes precedence: a furniture piece that also gives light is flagged only
            // as furniture, and the light test is never run for it.
            bool light = !furniture && LightSources.IsLightPiece(pieceGo, AttachText.Localize(piece.m_name, pieceGo.name));
            AttachPieceInfo existing;
            if (result.TryGetValue(pieceGo.name, out existing))
            {
                existing.Listed |= listed;
                existing.Furniture |= furniture;
                existing.Light |= light;
            }
            else
            {
                // The first visit to a piece name stores its GameObject and this visit's flags.
                result[pieceGo.name] = new AttachPieceInfo { Object = pieceGo, Furniture = furniture, Light = light, Listed = listed };
            }
            ModLog.Verbose("CatalogSources.AddBuildPiece: returns true - " + pieceGo.name + " listed " + listed + ", furniture " + furniture + ", light " + light);
            return true;
        }
    }

    // A raw item reported as a cast: category plus a reason for the log.
    internal sealed class CastInfo
    {
        public AttachCategory Category;
        public string Why;
    }
}
