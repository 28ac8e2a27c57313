/*
 * Decides whether a player can pay to attach a decoration entry. Evaluate is the entry point. A
 * null player or entry is refused, and free mode or the game's no-cost flag passes everything.
 * Piece and recipe costs go to AttachCostChecks, and coin, material and other costs are checked
 * here as a "loose" cost. For a loose cost, a hidden one-ingredient Recipe is built and cached per
 * prefab so the game's own requirement check can be reused; when none can be built, the inventory
 * is counted directly. Player methods are found once by reflection and may be null, so callers
 * fall back when a lookup failed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ChestDecor.Configuration;
using ChestDecor.Core;
using UnityEngine;
using KydlCore.Common;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    internal static class AttachCost
    {
        /// <summary>
        /// Shared item name counted in the inventory for coin costs when no loose recipe could be
        /// built.
        /// </summary>
        internal const string CoinsName = "$item_coins";

        internal const string FreeKey = "chestdecor_cost_free";


        /// <summary>
        /// Resolved once when the class loads. AttachCostChecks checks it for null and counts by
        /// hand when it is missing.
        /// </summary>
        internal static readonly MethodInfo HaveRecipeItemsMethod =
            AttachCostReflection.Find(typeof(Player), "HaveRequirementItems", typeof(Recipe));

        /// <summary>
        /// Null when not found; HavePiece then counts materials by hand and treats every piece as
        /// unknown.
        /// </summary>
        internal static readonly MethodInfo HavePieceMethod =
            AttachCostReflection.Find(typeof(Player), "HaveRequirements", typeof(Piece));

        internal static readonly MethodInfo ConsumeMethod =
            AttachCostReflection.Find(typeof(Player), "ConsumeResources", typeof(Piece.Requirement[]));

        /// <summary>
        /// Null when not found; IsFree then treats the player as paying.
        /// </summary>
        internal static readonly MethodInfo NoCostMethod =
            AttachCostReflection.Find(typeof(Player), "NoCostCheat", null);

        /// <summary>
        /// Null when not found; IsRecipeKnown then reports every recipe as unknown.
        /// </summary>
        internal static readonly MethodInfo RecipeKnownMethod =
            AttachCostReflection.Find(typeof(Player), "IsRecipeKnown", typeof(string));

        /// <summary>
        /// Mode string passed to the game's requirement checks. HavePiece compares against it to
        /// choose between counting by hand and dropping the crafting station.
        /// </summary>
        internal const string CanBuildMode = "CanBuild";

        /// <summary>
        /// Passed to Inventory.CountItems as the quality argument.
        /// </summary>
        internal const int AnyQuality = -1;

        internal const string UnknownName = "?";

        /// <summary>
        /// Synthetic recipes built by LooseRecipe, keyed by entry prefab name without regard to
        /// case. Each one keeps the amount it was built with until ClearCache destroys it.
        /// </summary>
        internal static readonly Dictionary<string, Recipe> Loose =
            new Dictionary<string, Recipe>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Messages already written by AttachCostChecks.WarnOnce. ClearCache does not empty it, so
        /// each text warns only once while the game runs.
        /// </summary>
        internal static readonly HashSet<string> Warned = new HashSet<string>();

        internal static void ClearCache()
        {
            if (RuleLog.IsOn())
                ModLog.Every("AttachCost.ClearCache", RuleLog.StatusSeconds, "AttachCost.ClearCache: dropping " + Loose.Count + " loose recipe(s)");
            // The recipes were made with CreateInstance and HideAndDontSave, so Unity does not
            // unload them by itself. They must be destroyed here before the dictionary drops its
            // references.
            foreach (Recipe r in Loose.Values)
                if (r != null) UnityEngine.Object.Destroy(r);
            Loose.Clear();
        }

        /// <summary>
        /// Free mode is checked before any cost, so a no-cost player passes even when the entry's
        /// Piece or Recipe is missing. On success, reason stays null.
        /// </summary>
        internal static bool Evaluate(Player player, AttachEntry entry, out string reason)
        {
            reason = null;

            bool ok;
            if (player == null || entry == null) { reason = "Not available"; ok = false; }
            else if (IsFree(player))
                ok = true;
            else if (entry.Cost == CostKind.Piece)
                ok = AttachCostChecks.CheckPiece(player, entry, out reason);
            else if (entry.Cost == CostKind.Recipe)
                ok = AttachCostChecks.CheckRecipe(player, entry, out reason);
            else
                ok = CheckLoose(player, entry, out reason);

            if (RuleLog.IsOn())
                ModLog.Every("AttachCost.Evaluate", RuleLog.StatusSeconds, "AttachCost.Evaluate: returns " + ok + " - entry=" + entry + ", cost " + entry?.Cost + ", reason=" + (reason ?? "<none>"));
            return ok;
        }

        /// <summary>
        /// skipIgnored is false, so the ignored-ingredient filter is not applied to the single cost
        /// ingredient. With a CoinPrice of 0 no recipe is built, and the fallback compares the coin
        /// count against 0, which passes.
        /// </summary>
        internal static bool CheckLoose(Player player, AttachEntry entry, out string reason)
        {
            if (RuleLog.IsOn())
                ModLog.Every("AttachCost.CheckLoose", RuleLog.StatusSeconds, "AttachCost.CheckLoose(player=" + player + ", entry=" + entry + ")");
            Recipe loose = LooseRecipe(entry);
            bool ok = loose != null
                ? AttachCostChecks.HaveRecipeItems(player, loose, false)
                : Count(player, LooseName(entry)) >= LooseAmount(entry);
            reason = ok ? null : LooseReason(entry);
            if (RuleLog.IsOn())
                ModLog.Every("AttachCost.CheckLoose:result", RuleLog.StatusSeconds, "AttachCost.CheckLoose: returns " + ok + " - reason " + (reason ?? "none") + " - inputs " + ("(player=" + player + ", entry=" + entry + ")"));
            return ok;
        }

        /// <summary>
        /// Cost kinds other than Coins and Material get the generic text.
        /// </summary>
        private static string LooseReason(AttachEntry entry)
        {
            string reason = "You need this item";
            if (entry.Cost == CostKind.Coins)
                reason = "Not enough coins";
            else if (entry.Cost == CostKind.Material)
                reason = "Missing materials";
            ModLog.Verbose("AttachCost.LooseReason: returns '" + reason + "' for cost " + entry.Cost);
            return reason;
        }

        /// <summary>
        /// Returns null without caching when the item prefab has no ItemDrop or the amount is zero
        /// or below. Such entries are retried on every call and then counted by the CheckLoose
        /// fallback.
        /// </summary>
        internal static Recipe LooseRecipe(AttachEntry entry)
        {
            Recipe cached;
            // A destroyed cached recipe compares equal to null under Unity's object equality, so
            // it gets rebuilt rather than returned.
            if (Loose.TryGetValue(entry.Prefab, out cached) && cached != null)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("AttachCost.LooseRecipe", RuleLog.StatusSeconds, "AttachCost.LooseRecipe: returns the cached " + cached.name + " - entry=" + entry.Prefab);
                return cached;
            }

            int amount;
            GameObject itemPrefab = LooseItem(entry, out amount);
            ItemDrop item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;

            Recipe recipe = null;
            if (item != null && amount > 0)
            {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "ChestDecor_" + entry.Prefab;
                // Keeps the recipe out of the hierarchy and out of saving; only ClearCache
                // releases it.
                recipe.hideFlags = HideFlags.HideAndDontSave;
                recipe.m_item = item;
                recipe.m_enabled = true;
                // One requirement of the cost item and amount; for example, a coin price of 50
                // becomes Coins x50.
                recipe.m_resources = new[]
                {
                    new Piece.Requirement { m_resItem = item, m_amount = amount }
                };
                Loose[entry.Prefab] = recipe;
            }
            ModLog.Verbose("AttachCost.LooseRecipe: returns " + (recipe != null ? recipe.name : "null") + " - entry=" +
                           "" + entry.Prefab + ", item " + itemPrefab + ", amount " + amount);
            return recipe;
        }

        private static GameObject LooseItem(AttachEntry entry, out int amount)
        {
            GameObject item;
            if (entry.Cost == CostKind.Coins)
            {
                // Null before ObjectDB exists. LooseRecipe then builds nothing, and CheckLoose
                // counts CoinsName instead.
                item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(AttachPayment.CoinsPrefab) : null;
                amount = entry.CoinPrice;
            }
            else if (entry.Cost == CostKind.Material)
            {
                item = entry.CostItem;
                amount = entry.CostAmount;
            }
            else
            {
                // Costs other than coins or materials ask for one of the entry's own object.
                item = entry.Object;
                amount = 1;
            }
            ModLog.Verbose("AttachCost.LooseItem: returns " + item + " x" + amount + " - cost " + entry.Cost);
            return item;
        }

        /// <summary>
        /// The config setting wins without touching the player. Otherwise the game's NoCostCheat
        /// answer is used, and a missing method or a throwing call counts as not free.
        /// </summary>
        internal static bool IsFree(Player player)
        {
            if (RuleLog.IsOn())
                ModLog.Every("AttachCost.IsFree", RuleLog.StatusSeconds, "AttachCost.IsFree(player=" + player + ")");
            if (ModSettings.FreeAttachments.Value)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("AttachCost.IsFree:351", RuleLog.StatusSeconds, "AttachCost.IsFree: returns true - inputs (player=" + player + ")");
                return true;
            }
            if (NoCostMethod == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("AttachCost.IsFree:352", RuleLog.StatusSeconds, "AttachCost.IsFree: returns false - inputs (player=" + player + ")");
                return false;
            }
            try
            {
                bool result = (bool)NoCostMethod.Invoke(player, null);
                if (RuleLog.IsOn())
                    ModLog.Every("AttachCost.IsFree:353", RuleLog.StatusSeconds, "AttachCost.IsFree: returns " + result);
                return result;
            }
            catch (Exception e)
            {
                ModLog.Verbose("AttachCost.IsFree: " + e.GetType().FullName + ": " + e.Message + " while asking the player about free crafting - treating as not free");
                if (RuleLog.IsOn())
                    ModLog.Every("AttachCost.IsFree:354", RuleLog.StatusSeconds, "AttachCost.IsFree: returns false - inputs (player=" + player + ")");
                return false;
            }
        }

        /// <summary>
        /// A null or empty name returns 0 before the player is touched; otherwise player must be
        /// non-null. A missing inventory also counts as 0.
        /// </summary>
        internal static int Count(Player player, string sharedName)
        {
            if (RuleLog.IsOn())
                ModLog.Every("AttachCost.Count", RuleLog.StatusSeconds, "AttachCost.Count(player=" + player + ", sharedName=" + sharedName + ")");
            if (string.IsNullOrEmpty(sharedName))
            {
                if (RuleLog.IsOn())
                    ModLog.Every("AttachCost.Count:360", RuleLog.StatusSeconds, "AttachCost.Count: returns 0 - inputs (player=" + player + ", sharedName=" + sharedName + ")");
                return 0;
            }
            Inventory inventory = player.GetInventory();
            int returnValue = inventory != null ? inventory.CountItems(sharedName, AnyQuality, true) : 0;
            if (RuleLog.IsOn())
                ModLog.Every("AttachCost.Count:362", RuleLog.StatusSeconds, "AttachCost.Count: returns " + returnValue);
            return returnValue;
        }

        internal static string LooseName(AttachEntry entry)
        {
            if (RuleLog.IsOn())
                ModLog.Every("AttachCost.LooseName", RuleLog.StatusSeconds, "AttachCost.LooseName(entry=" + entry + ")");
            switch (entry.Cost)
            {
                case CostKind.Coins:
                    if (RuleLog.IsOn())
                        ModLog.Every("AttachCost.LooseName:102", RuleLog.StatusSeconds, "AttachCost.LooseName: returns $item_coins");
                    return CoinsName;
                case CostKind.Material:
                    // Returns null when CostItem lacks an ItemDrop or item data. Count then yields
                    // 0, so the fallback passes only when the amount is 0 or less.
                    ItemDrop item = entry.CostItem != null ? entry.CostItem.GetComponent<ItemDrop>() : null;
                    if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
                        return null;
                    return item.m_itemData.m_shared.m_name;
                default:
                    string returnValue = entry.SharedName;
                    if (RuleLog.IsOn())
                        ModLog.Every("AttachCost.LooseName:108", RuleLog.StatusSeconds, "AttachCost.LooseName: returns " + returnValue);
                    return returnValue;
            }
        }

        /// <summary>
        /// Mirrors the amounts LooseItem uses, so the fallback count and the synthetic recipe ask
        /// for the same quantity.
        /// </summary>
        internal static int LooseAmount(AttachEntry entry)
        {
            if (RuleLog.IsOn())
                ModLog.Every("AttachCost.LooseAmount", RuleLog.StatusSeconds, "AttachCost.LooseAmount(entry=" + entry + ")");
            switch (entry.Cost)
            {
                case CostKind.Coins:
                    int price = entry.CoinPrice;
                    if (RuleLog.IsOn())
                        ModLog.Every("AttachCost.LooseAmount:118", RuleLog.StatusSeconds, "AttachCost.LooseAmount: returns " + price);
                    return price;
                case CostKind.Material:
                    int amount = entry.CostAmount;
                    if (RuleLog.IsOn())
                        ModLog.Every("AttachCost.LooseAmount:119", RuleLog.StatusSeconds, "AttachCost.LooseAmount: returns " + amount);
                    return amount;
                default:
                    if (RuleLog.IsOn())
                        ModLog.Every("AttachCost.LooseAmount:120", RuleLog.StatusSeconds, "AttachCost.LooseAmount: returns 1 - inputs (entry=" + entry + ")");
                    return 1;
            }
        }
    }
}
