/*
 * Builds a map from item prefab name to a short note on where the item was found, covering raw
 * foods reachable only through recipes. It also fills a separate map of cooking-station inputs
 * whose product is not food. CollectRawFood first scans scene prefabs that carry a cooking
 * station, which also fills a set of cooked products, then passes every database recipe to both
 * recipe handlers. Because stations come first, the cooked set is complete before any ingredient
 * is checked against it. Names compare case-insensitively, and the first note recorded for a name
 * is kept.
 */
using System.Collections.Generic;
using KydlCore.Common;
using ChestDecor.Core;
using ChestDecor.Features.Attachments.Domain;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    // Raw food that exists only through recipes: cooking conversions, the
    // Food Preparation Table, and result food's own ingredients.
    internal static class FoodSources
    {
        /// <summary>
        /// Matched as a substring of the normalized station names, so any station whose name
        /// contains it counts.
        /// </summary>
        private const string PrepWord = "prep";

        // Everything the game recognises as cookable, with the station it comes
        // from, gathered before anything is excluded.
        internal static Dictionary<string, string> CollectRawFood(ObjectDB db, out Dictionary<string, CastInfo> castItems)
        {
            var result = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            castItems = new Dictionary<string, CastInfo>(System.StringComparer.OrdinalIgnoreCase);
            // Names of everything a cooking station produces; ingredients found here are left out
            // of the raw-food map.
            var cooked = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Must run before the recipe loop so that AddIngredients sees every cooked product.
            int stations = CollectCookingStations(result, castItems, cooked);
            int preps = 0;
            if (db != null && db.m_recipes != null)
                foreach (Recipe recipe in db.m_recipes)
                {
                    // Each recipe goes through both checks, so one recipe can add preparation
                    // items and food ingredients.
                    preps += AddPreparationRecipe(result, recipe, cooked) ? 1 : 0;
                    AddFoodRecipeIngredients(result, recipe, cooked);
                }
            // A note is added to the catalogue's exclusions only when a database was given and no
            // preparation recipe matched; a null database adds none.
            if (db != null && preps == 0) AttachCatalog.Excluded.Add(
                "food preparation table: no enabled recipe found at a crafting station whose prefab or " +
                "shown name contains 'prep'");
            ModLog.Verbose($"FoodSources.CollectRawFood: returns {result.Count} uncooked item(s), {castItems.Count} " +
                $"cast(s) - {stations} cooking station(s), {cooked.Count} cooked result(s), " +
                $"{preps} preparation recipe(s)");
            return result;
        }

        // The raw input of every conversion at a cooking station, for every
        // station. A result that is not food marks the input as one that can
        // be cast.
        private static int CollectCookingStations(Dictionary<string, string> result,
            Dictionary<string, CastInfo> castItems, HashSet<string> cooked)
        {
            int stations = 0;
            var scene = ZNetScene.instance;
            // Before the scene and its prefab list exist, this yields no station foods and leaves
            // the cooked set empty.
            if (scene == null || scene.m_prefabs == null)
            {
                ModLog.Verbose($"FoodSources.CollectCookingStations: returns 0 - scene ready {scene != null}");
                return 0;
            }
            foreach (var go in scene.m_prefabs)
            {
                // Passing true also finds stations on inactive child objects of the prefab.
                var station = go != null ? go.GetComponentInChildren<CookingStation>(true) : null;
                if (station == null || station.m_conversion == null) continue;
                stations++;
                foreach (var c in station.m_conversion)
                    AddConversion(result, castItems, cooked, c, go.name);
            }
            ModLog.Verbose($"FoodSources.CollectCookingStations: returns {stations}");
            return stations;
        }

        // Adds what one conversion makes possible.
        private static bool AddConversion(Dictionary<string, string> result, Dictionary<string, CastInfo> castItems,
            HashSet<string> cooked, CookingStation.ItemConversion conversion, string stationName)
        {
            if (conversion == null) { ModLog.Verbose($"FoodSources.AddConversion: returns false - an empty conversion at {stationName}"); return false; }
            // The product is marked cooked before the input is checked, so it is excluded as an
            // ingredient even when the conversion has no input.
            if (conversion.m_to != null) cooked.Add(conversion.m_to.gameObject.name);
            if (conversion.m_from == null) { ModLog.Verbose($"FoodSources.AddConversion: returns false - no input at {stationName}"); return false; }
            string from = conversion.m_from.gameObject.name;
            var cast = CastCategory(conversion.m_to);
            // A food product makes the input raw food. A non-food product records the input as
            // castable instead, and only the first station's category and reason are kept for that
            // input.
            if (cast == AttachCategory.None) AddRawFood(result, from, "cooked at " + stationName);
            else if (!castItems.ContainsKey(from))
                castItems[from] = new CastInfo { Category = cast, Why = "cast at " + stationName };
            ModLog.Verbose($"FoodSources.AddConversion: returns true - {from} at {stationName}, cast {cast}");
            return true;
        }

        // A recipe of the Food Preparation Table makes its own item and takes the
        // item's raw ingredients.
        private static bool AddPreparationRecipe(Dictionary<string, string> result, Recipe recipe, HashSet<string> cooked)
        {
            if (!IsPreparationRecipe(recipe))
            {
                if (RuleLog.IsOn()) ModLog.Every("FoodSources.AddPreparationRecipe", RuleLog.StatusSeconds,
                    $"FoodSources.AddPreparationRecipe: returns false - {recipe} is no preparation recipe");
                return false;
            }
            // The prepared item itself is added as raw food, alongside its ingredients.
            string name = recipe.m_item.gameObject.name;
            AddRawFood(result, name, "made at the food preparation table");
            int ingredients = AddIngredients(result, recipe.m_resources, cooked, "ingredient of " + name + " at the food preparation table");
            ModLog.Verbose($"FoodSources.AddPreparationRecipe: returns true - {name}, {ingredients} ingredient(s)");
            return true;
        }

        // A recipe that makes a craftable food item adds that item's raw
        // ingredients.
        private static int AddFoodRecipeIngredients(Dictionary<string, string> result, Recipe recipe, HashSet<string> cooked)
        {
            // Only recipes that CatalogSources accepts as craftable, and whose item CatalogRules
            // finds to have food stats, contribute ingredients.
            if (!CatalogSources.IsCraftable(recipe) ||
                !CatalogRules.HasFoodStats(recipe.m_item.m_itemData.m_shared))
            {
                if (RuleLog.IsOn()) ModLog.Every("FoodSources.AddFoodRecipeIngredients", RuleLog.StatusSeconds,
                    $"FoodSources.AddFoodRecipeIngredients: returns 0 - {recipe} is no craftable food recipe");
                return 0;
            }
            int ingredients = AddIngredients(result, recipe.m_resources, cooked,
                "ingredient of " + recipe.m_item.gameObject.name);
            ModLog.Verbose($"FoodSources.AddFoodRecipeIngredients: returns {ingredients} - {recipe.m_item.gameObject.name}");
            return ingredients;
        }

        // Adds the recipe's ingredients, skipping anything a cooking station makes.
        private static int AddIngredients(Dictionary<string, string> result, Piece.Requirement[] requirements,
            HashSet<string> cooked, string why)
        {
            int added = 0;
            if (requirements != null)
                foreach (var r in requirements)
                {
                    // Null requirements, requirements without an item, and zero or negative
                    // amounts are skipped.
                    if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                    string name = r.m_resItem.gameObject.name;
                    // An ingredient that a cooking station produces is skipped, so a dish needing
                    // a cooked item adds only its other ingredients.
                    if (cooked.Contains(name)) continue;
                    AddRawFood(result, name, why);
                    // Counts accepted ingredients, including ones already in the map from an
                    // earlier source.
                    added++;
                }
            ModLog.Verbose($"FoodSources.AddIngredients: returns {added} - {why}");
            return added;
        }

        // A non-food result of an armour type counts as armour, any other
        // non-food result as a trophy.
        internal static AttachCategory CastCategory(ItemDrop result)
        {
            // A null product or missing item data gives None, which callers treat like a food
            // result.
            var info = result != null && result.m_itemData != null ? result.m_itemData.m_shared : null;
            var cast = AttachCategory.None;
            if (info != null && !CatalogRules.IsFood(result.gameObject.name, info))
                cast = AttachCatalog.ArmorTypes.Contains(info.m_itemType.ToString())
                    ? AttachCategory.Armor : AttachCategory.Trophy;
            if (RuleLog.IsOn()) ModLog.Every("FoodSources.CastCategory", RuleLog.StatusSeconds, $"FoodSources.CastCategory: returns {cast} - result={result}, item data {info != null}");
            return cast;
        }

        // Adds one raw food once, with its source.
        internal static void AddRawFood(Dictionary<string, string> result, string name, string why)
        {
            // Empty names are ignored, and a name already present keeps its first reason.
            bool added = !string.IsNullOrEmpty(name) && !result.ContainsKey(name);
            if (added) result[name] = why;
            if (RuleLog.IsOn()) ModLog.Every("FoodSources.AddRawFood", RuleLog.StatusSeconds,
                $"FoodSources.AddRawFood: {name} added {added} - why={why}");
        }

        // True when a recipe belongs to the Food Preparation Table.
        internal static bool IsPreparationRecipe(Recipe recipe)
        {
            // Requires an enabled recipe whose item has shared data; the null-conditional covers
            // missing item data.
            bool realItem = recipe != null && recipe.m_enabled && recipe.m_item != null &&
                recipe.m_item.m_itemData?.m_shared != null;
            bool result = realItem && IsPreparationTable(recipe.m_craftingStation);
            if (RuleLog.IsOn()) ModLog.Every("FoodSources.IsPreparationRecipe", RuleLog.StatusSeconds, $"FoodSources.IsPreparationRecipe: returns {result} - recipe={recipe}, real item {realItem}");
            return result;
        }

        // A station whose prefab or shown name contains the preparation word.
        internal static bool IsPreparationTable(CraftingStation station)
        {
            // Either the station's prefab name or its m_name may carry the word.
            bool result = station != null && (AttachText.Normalize(station.gameObject.name).Contains(PrepWord) ||
                                              AttachText.Normalize(station.m_name).Contains(PrepWord));
            if (RuleLog.IsOn()) ModLog.Every("FoodSources.IsPreparationTable", RuleLog.StatusSeconds, $"FoodSources.IsPreparationTable: returns {result} - station={station}");
            return result;
        }
    }
}
