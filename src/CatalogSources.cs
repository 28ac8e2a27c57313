using System;
using System.Collections.Generic;
using System.ComponentModel;
using KydlCore;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    // The indexes the attachment catalog is built from, and the definitions of what is and what is not
    // attachable.
    internal static class CatalogSources
    {
        /// <summary>
        /// Cheapest per-unit trader price for each item prefab, keyed case-insensitively, plus the
        /// traders that sell it in first-seen order. With no scene or prefab list loaded, both maps
        /// come back empty.
        /// </summary>
        internal static Dictionary<string, int> CollectTraderPrices(out Dictionary<string, List<string>> sellers)
        {
            var prices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            sellers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) return prices;

            foreach (GameObject p in scene.m_prefabs)
            {
                if (p == null) continue;
                // Inactive children are searched too, so a trader whose component sits on a
                // disabled child still counts.
                Trader trader = p.GetComponentInChildren<Trader>(true);
                if (trader == null || trader.m_items == null) continue;
                foreach (Trader.TradeItem trade in trader.m_items)
                {
                    if (trade == null) continue;
                    if (trade.m_prefab == null)
                    {
                        // Sells something that is not an item: this catalog is items only.
                        AttachCatalog.Excluded.Add(p.name + " sells '" + trade.m_name + "': not an item (no prefab)");
                        continue;
                    }
                    string prefab = trade.m_prefab.gameObject.name;
                    if (IsNonPhysicalTradeItem(trade, prefab))
                    {
                        // Inventory upgrades are not physical items and stay out of the catalog.
                        AttachCatalog.Excluded.Add(prefab + " (sold by " + p.name + "): not a physical item (inventory upgrade)");
                        continue;
                    }
                    // m_price is the stack price: dividing by the stack gives the per-unit cost.
                    int unit = Mathf.Max(1, Mathf.CeilToInt((float)trade.m_price / Mathf.Max(1, trade.m_stack)));
                    int cheapest;
                    // When several traders sell the same prefab, the lowest unit price wins.
                    if (!prices.TryGetValue(prefab, out cheapest) || unit < cheapest)
                        prices[prefab] = unit;
                    List<string> vendors;
                    if (!sellers.TryGetValue(prefab, out vendors)) sellers[prefab] = vendors = new List<string>();
                    // A trader that lists the prefab in more than one entry is recorded once.
                    if (!vendors.Contains(p.name)) vendors.Add(p.name);
                }
            }
            return prices;
        }

        // An inventory upgrade is recognised by the word "pocket" in the trade entry's name, the prefab
        // name or the item's shared name.
        internal static bool IsNonPhysicalTradeItem(Trader.TradeItem item, string prefabName)
        {
            if (AttachCatalog.Normalize(item.m_name).Contains("pocket")) return true;
            if (AttachCatalog.Normalize(prefabName).Contains("pocket")) return true;
            // Reading the prefab's item data may throw; any failure counts as "not pocket".
            try
            {
                ItemDrop.ItemData.SharedData shared = item.m_prefab.m_itemData == null ? null : item.m_prefab.m_itemData.m_shared;
                if (shared != null && AttachCatalog.Normalize(shared.m_name).Contains("pocket")) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Creature drops keyed by item prefab, listing each creature that can drop it once. An
        /// empty map comes back when no scene is loaded.
        /// </summary>
        internal static Dictionary<string, List<string>> CollectMobDrops()
        {
            var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) return map;

            foreach (GameObject p in scene.m_prefabs)
            {
                if (p == null) continue;
                CharacterDrop drop = p.GetComponentInChildren<CharacterDrop>(true);
                if (drop == null || drop.m_drops == null) continue;
                foreach (CharacterDrop.Drop d in drop.m_drops)
                {
                    if (d == null || d.m_prefab == null) continue;
                    // A zero chance or a maximum amount of zero means the entry can never produce
                    // anything.
                    if (d.m_chance <= 0f || d.m_amountMax <= 0) continue;   // never actually drops
                    if (d.m_prefab.GetComponent<ItemDrop>() == null) continue; // not an item
                    string item = d.m_prefab.name;
                    List<string> mobs;
                    if (!map.TryGetValue(item, out mobs)) map[item] = mobs = new List<string>();
                    if (!mobs.Contains(p.name)) mobs.Add(p.name);
                }
            }
            return map;
        }

        // The first craftable recipe for each item.
        internal static Dictionary<string, Recipe> CollectRecipes(ObjectDB db)
        {
            var byItem = new Dictionary<string, Recipe>(StringComparer.OrdinalIgnoreCase);
            // Recipes appear in database order, so when an item has several craftable recipes the
            // earliest one is kept.
            if (db.m_recipes == null) return byItem;
            foreach (Recipe r in db.m_recipes)
            {
                if (!IsCraftable(r)) continue;
                string item = r.m_item.gameObject.name;
                if (!byItem.ContainsKey(item)) byItem[item] = r;
            }
            return byItem;
        }

        // A recipe counts as craftable when it is enabled, costs real materials, its item has an icon,
        // and the station it needs is not a disabled piece.
        internal static bool IsCraftable(Recipe r)
        {
            if (r == null || !r.m_enabled || r.m_item == null) return false;
            // A recipe whose only costs are ignored or zero-amount ingredients counts as free and
            // is not craftable.
            if (!HasIngredients(r.m_resources)) return false;
            ItemDrop.ItemData.SharedData shared = r.m_item.m_itemData == null ? null : r.m_item.m_itemData.m_shared;
            if (shared == null || shared.m_icons == null || shared.m_icons.Length == 0) return false;
            // Resolving the required station may throw; a failure still counts as craftable.
            try
            {
                // Only the level-1 station is checked.
                CraftingStation station = r.GetRequiredStation(1);
                if (station != null)
                {
                    Piece piece = station.GetComponent<Piece>();
                    if (piece != null && !piece.m_enabled) return false;
                }
            }
            catch { }
            return true;
        }

        internal static bool HasIngredients(Piece.Requirement[] requirements)
        {
            if (requirements == null) return false;
            foreach (Piece.Requirement req in requirements)
            {
                // Entries with no item or a non-positive amount are not real costs.
                if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                if (IgnoredIngredients.IsIgnored(req)) continue;
                return true;
            }
            return false;
        }

        // Build pieces from every piece table a tool offers, keyed by prefab name. A piece is listed when
        // a craftable tool offers it and it costs materials.
        internal static Dictionary<string, AttachPieceInfo> CollectBuildPieces(ObjectDB db, Dictionary<string, Recipe> recipes)
        {
            // Each piece table is reachable from several tools. The bool says whether any tool
            // holding it has a craftable recipe.
            var tables = new Dictionary<PieceTable, bool>();
            foreach (GameObject p in db.m_items)
            {
                if (p == null) continue;
                ItemDrop drop = p.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                PieceTable table = drop.m_itemData.m_shared.m_buildPieces;
                if (table == null || table.m_pieces == null) continue;
                bool listed = recipes.ContainsKey(p.name);
                bool seenListed;
                // The flags are ORed, so one craftable tool is enough to list the whole table.
                tables[table] = tables.TryGetValue(table, out seenListed) ? seenListed || listed : listed;
            }

            var info = new Dictionary<string, AttachPieceInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<PieceTable, bool> e in tables)
            {
                foreach (GameObject prefab in e.Key.m_pieces)
                {
                    if (prefab == null) continue;
                    Piece piece = prefab.GetComponent<Piece>();
                    if (piece == null || !piece.m_enabled) continue;
                    // A piece is listed only when a craftable tool offers it and it has at least
                    // one real ingredient.
                    bool listed = e.Value && HasIngredients(piece.m_resources);
                    // A Furniture-category piece that holds a container is storage, not furniture.
                    bool furniture = piece.m_category.ToString() == "Furniture"
                        && prefab.GetComponentInChildren<Container>(true) == null;
                    // Furniture first; anything else may still be a light source.
                    bool light = !furniture && LightSources.IsLightPiece(prefab, AttachCatalog.Localize(piece.m_name, prefab.name));
                    AttachPieceInfo found;
                    if (info.TryGetValue(prefab.name, out found))
                    {
                        // One prefab offered by several tables: any table that offers it counts.
                        found.Listed |= listed;
                        found.Furniture |= furniture;
                        found.Light |= light;
                    }
                    else
                    {
                        info[prefab.name] = new AttachPieceInfo { Object = prefab, Furniture = furniture, Light = light, Listed = listed };
                    }
                }
            }
            return info;
        }

        // Raw food, found three ways: as the input of a cooking station conversion, as a recipe made
        // at (or an ingredient of a recipe made at) the food preparation table, and as an ingredient
        // of a craftable food. Cooking station inputs whose result is not food are reported as casts.
        internal static Dictionary<string, string> CollectRawFood(ObjectDB db, out Dictionary<string, CastInfo> castItems)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            castItems = new Dictionary<string, CastInfo>(StringComparer.OrdinalIgnoreCase);
            // Products of cooking stations. Their names are kept off the raw-food lists below even
            // when they are recipe ingredients.
            var cooked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            ZNetScene scene = ZNetScene.instance;
            if (scene != null && scene.m_prefabs != null)
            {
                foreach (GameObject p in scene.m_prefabs)
                {
                    if (p == null) continue;
                    CookingStation station = p.GetComponentInChildren<CookingStation>(true);
                    if (station == null || station.m_conversion == null) continue;
                    foreach (CookingStation.ItemConversion c in station.m_conversion)
                    {
                        if (c == null) continue;
                        // Every output is recorded before its input is examined, so cooked
                        // products count even from conversions that have no input.
                        if (c.m_to != null) cooked.Add(c.m_to.gameObject.name);
                        if (c.m_from == null) continue;
                        string raw = c.m_from.gameObject.name;
                        AttachCategory cast = CastCategory(c.m_to);
                        if (cast != AttachCategory.None)
                        {
                            // The first station that casts an item decides its category and
                            // reason.
                            if (!castItems.ContainsKey(raw))
                                castItems[raw] = new CastInfo { Category = cast, Why = "cast at " + p.name };
                        }
                        else
                        {
                            AddRawFood(result, raw, "cooked at " + p.name);
                        }
                    }
                }
            }

            // Count the preparation recipes so a missing table is reported as an exclusion line.
            int prepRecipes = 0;
            if (db != null && db.m_recipes != null)
            {
                foreach (Recipe recipe in db.m_recipes)
                {
                    if (IsPreparationRecipe(recipe))
                    {
                        prepRecipes++;
                        // Preparation recipes are not checked for craftability, so a
                        // disabled-station recipe still yields raw food.
                        string made = recipe.m_item.gameObject.name;
                        AddRawFood(result, made, "made at the food preparation table");
                        // Its ingredients are raw food too, unless they are already cooked products.
                        if (recipe.m_resources != null)
                            foreach (Piece.Requirement req in recipe.m_resources)
                            {
                                if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                                string material = req.m_resItem.gameObject.name;
                                if (!cooked.Contains(material))
                                    AddRawFood(result, material, "ingredient of " + made + " at the food preparation table");
                            }
                    }
                    // Ordinary craftable recipes whose product has food stats add their uncooked
                    // ingredients as raw food.
                    if (!IsCraftable(recipe)) continue;
                    if (!CatalogEntries.HasFoodStats(recipe.m_item.m_itemData.m_shared)) continue;
                    foreach (Piece.Requirement req in recipe.m_resources)
                    {
                        if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                        string material = req.m_resItem.gameObject.name;
                        if (!cooked.Contains(material))
                            AddRawFood(result, material, "ingredient of " + recipe.m_item.gameObject.name);
                    }
                }
            }
            // The note is added only when a database was given; a missing database reports
            // nothing.
            if (db != null && prepRecipes == 0)
                AttachCatalog.Excluded.Add("food preparation table: no enabled recipe found at a crafting station whose prefab or shown name contains 'prep'");

            return result;
        }

        // The category a cooking station's result puts its input in: None for food, Armor for an
        // armor item type, Weapon for everything else.
        internal static AttachCategory CastCategory(ItemDrop result)
        {
            if (result == null) return AttachCategory.None;
            ItemDrop.ItemData.SharedData shared = result.m_itemData == null ? null : result.m_itemData.m_shared;
            if (shared == null) return AttachCategory.None;
            // Food wins over any weapon or armor reading of the result.
            if (CatalogEntries.IsFood(result.gameObject.name, shared)) return AttachCategory.None;
            if (AttachCatalog.ArmorTypes.Contains(shared.m_itemType.ToString())) return AttachCategory.Armor;
            return AttachCategory.Weapon;
        }

        // The first reason recorded for an item is kept.
        internal static void AddRawFood(Dictionary<string, string> result, string name, string why)
        {
            // An empty name is ignored, and an already-known item keeps its first reason.
            if (string.IsNullOrEmpty(name) || result.ContainsKey(name)) return;
            result[name] = why;
        }

        // A recipe made at a crafting station whose prefab or shown name contains "prep".
        internal static bool IsPreparationRecipe(Recipe recipe)
        {
            // Disabled recipes and items without shared data never count as preparation recipes.
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null) return false;
            if (recipe.m_item.m_itemData == null || recipe.m_item.m_itemData.m_shared == null) return false;
            return IsPreparationTable(recipe.m_craftingStation);
        }

        internal static bool IsPreparationTable(CraftingStation station)
        {
            if (station == null) return false;
            return AttachCatalog.Normalize(station.gameObject.name).Contains("prep")
                || AttachCatalog.Normalize(station.m_name).Contains("prep");
        }

        // A raw item reported as a cast: category plus a reason for the log.
        internal sealed class CastInfo
        {
            public AttachCategory Category;
            public string Why;
        }
    }
}
