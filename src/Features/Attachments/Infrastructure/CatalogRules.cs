/*
 * Holds the qualification tests that sort a game object into attach categories. The rule methods
 * OR category bits into a shared CatalogEntries.RuleHits and append reasons to its Sources. They
 * read the object's name, the item's shared data and the CatalogEntries.ItemLookups tables.
 * Qualify keeps the hits only when some bit is set and AttachVisuals finds a model; otherwise it
 * clears them. FoodRules reads the Trophy bit that NameRules sets, so NameRules must run first for
 * a trophy to be kept out of food.
 */
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using ChestDecor.Core;
using ChestDecor.Features.Attachments.Domain;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure;

/// <summary>
/// The per category qualification rules that decide whether an item or a build table piece enters the attach
/// catalog, each fed by the lookup tables, the trader price table or the item's own fields.
/// </summary>
internal static class CatalogRules
{
    /// <summary>True for an item whose prefab name or display name is among the valuable names.</summary>
    internal static bool IsTraderValuable(GameObject go, ItemDrop.ItemData.SharedData shared)
    {
        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.IsTraderValuable", RuleLog.StatusSeconds, $"CatalogRules.IsTraderValuable(go={go}, shared={shared})");
        // Both the prefab name and the localized display name are normalized before the lookup,
        // and a match on either one is enough.
        var result = AttachCatalog.ValuableNames.Contains(AttachText.Normalize(go.name)) ||
                     AttachCatalog.ValuableNames.Contains(AttachText.Normalize(AttachText.Localize(shared.m_name, "")));
        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.IsTraderValuable:returns", RuleLog.StatusSeconds, $"CatalogRules.IsTraderValuable: returns {result}");
        return result;
    }

    /// <summary>True for ammo the player gets from a recipe that is an arrow or a bolt, by its ammo type or, failing
    /// that, its "Arrow*" / "Bolt*" name.</summary>
    internal static bool IsCraftableArrowOrBolt(string name, ItemDrop.ItemData.SharedData shared, Dictionary<string, Recipe> recipes)
    {
        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.IsCraftableArrowOrBolt", RuleLog.StatusSeconds, $"CatalogRules.IsCraftableArrowOrBolt(name={name}, shared={shared}, recipes={recipes})");
        // Being craftable here means two things: the item type is Ammo, and a recipe is keyed by
        // the prefab name. Ammo with no recipe never passes.
        var craftable = shared.m_itemType.ToString() == "Ammo" && recipes.ContainsKey(name);
        // The ammo type is checked first, with the name prefix as a fallback. For example,
        // "ArrowFire" with an empty ammo type still counts through its name.
        var ammo = IsArrowOrBoltType(shared.m_ammoType) || IsArrowOrBoltName(name);
        var result = craftable && ammo;
        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.IsCraftableArrowOrBolt:returns", RuleLog.StatusSeconds, $"CatalogRules.IsCraftableArrowOrBolt: returns {result}");
        return result;
    }

    /// <summary>True for an eatable: its name matches a food word of <see cref="AttachCatalog.FoodWords"/> (meadows excluded), or it is a real food (has food stats).</summary>
    internal static bool IsFood(string name, ItemDrop.ItemData.SharedData shared)
    {
        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.IsFood", RuleLog.StatusSeconds, $"CatalogRules.IsFood(name={name}, shared={shared})");
        // Every "meadows" is cut out, in any case, before the food-word test, so that text can
        // never provide a food-word match. The food-stat test is unaffected.
        var foodName = Regex.Replace(name, "meadows", "", RegexOptions.IgnoreCase);
        // A name hit or real food stats each suffice alone, so a crop with no food stats can still
        // be food by its name.
        var result = AttachCatalog.FoodWords.Any(word => AttachCatalog.Contains(foodName, word)) || HasFoodStats(shared);
        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.IsFood:returns", RuleLog.StatusSeconds, $"CatalogRules.IsFood: returns {result}");
        return result;
    }

    /// <summary>True for a real consumable that restores food, stamina or eitr (crafting ingredients and crops do not).</summary>
    internal static bool HasFoodStats(ItemDrop.ItemData.SharedData shared)
    {
        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.HasFoodStats", RuleLog.StatusSeconds, $"CatalogRules.HasFoodStats(shared={shared})");
        // A null shared block or a non-Consumable type returns false before Feeds reads any stat.
        var consumable = shared != null && shared.m_itemType.ToString() == "Consumable";
        var result = consumable && Feeds(shared);
        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.HasFoodStats:returns", RuleLog.StatusSeconds, $"CatalogRules.HasFoodStats: returns {result} (consumable {consumable})");
        return result;
    }

    /// <summary>
    /// The name rules shared by items and build table pieces: a carrion or a trophy, a gem or a trader valuable.
    /// </summary>
    internal static void NameRules(GameObject go, ItemDrop.ItemData.SharedData shared, CatalogEntries.RuleHits found)
    {
        // Carrion and trophy names both map to the Trophy bit. FoodRules later reads this bit to
        // keep trophies out of food.
        if (AttachCatalog.Contains(go.name, "carrion") || AttachCatalog.Contains(go.name, "trophy")) found.Rules |= AttachCategory.Trophy;
        // A "gem" name and a valuable-list match share one outcome: the Trader bit plus the source
        // "valuable".
        if (AttachCatalog.Contains(go.name, "gem") || IsTraderValuable(go, shared)) { found.Rules |= AttachCategory.Trader; found.Sources.Add("valuable"); }

        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.NameRules", RuleLog.StatusSeconds, $"CatalogRules.NameRules: {go.name} -> {found.Rules}");
    }

    /// <summary>The trader term of an item or a build table piece: a trader price makes it a trader valuable and
    /// records who sells it.</summary>
    internal static void TraderRules(string name, CatalogEntries.ItemLookups lookups, CatalogEntries.RuleHits found)
    {
        // Price is written even when the item is unpriced. The TryGetValue default then leaves
        // found.Price at 0.
        var isPriced = lookups.Prices.TryGetValue(name, out var price);
        found.Price = price;
        if (!isPriced) { if (RuleLog.IsOn()) ModLog.Every("CatalogRules.TraderRules:unpriced", RuleLog.StatusSeconds, $"CatalogRules.TraderRules: {name} has no trader price"); return; }

        found.Rules |= AttachCategory.Trader;
        // All sellers are joined with "/", for example "sold by A/B".
        if (lookups.Sellers.TryGetValue(name, out var sold)) found.Sources.Add("sold by " + string.Join("/", sold));
        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.TraderRules", RuleLog.StatusSeconds, $"CatalogRules.TraderRules: {name} costs {price} coins, sellers {sold?.Count ?? 0}");
    }

    /// <summary>The food term of an item or a build table piece: cast items, uncooked base foods and food words.
    /// A trophy or a cast item is never food; the data sets may be absent.</summary>
    internal static void FoodRules(string name, ItemDrop.ItemData.SharedData shared, CatalogEntries.ItemLookups lookups, CatalogEntries.RuleHits found)
    {
        // The cast list is applied before the food check on purpose. Its category and source stay
        // on the item even when the item is then refused as food.
        var cast = ApplyCast(name, lookups, found);
        if (((found.Rules & AttachCategory.Trophy) != 0) || cast)
        {
            if (RuleLog.IsOn()) ModLog.Every("CatalogRules.FoodRules:notFood", RuleLog.StatusSeconds, $"CatalogRules.FoodRules: {name} is never food (cast {cast}, rules {found.Rules})");
            return;
        }

        string rawBase = null;
        // The uncooked-base lookup is skipped when that table is absent. rawBase is kept only to
        // name the base food in the source note.
        var uncooked = lookups.RawFood != null && lookups.RawFood.TryGetValue(name, out rawBase);
        // An uncooked base counts as food even if the name and stats tests would fail.
        if (uncooked || IsFood(name, shared)) found.Rules |= AttachCategory.Food;
        if (uncooked) found.Sources.Add("uncooked base food (" + rawBase + ")");

        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.FoodRules", RuleLog.StatusSeconds, $"CatalogRules.FoodRules: {name} -> {found.Rules} (uncooked base {uncooked})");
    }

    /// <summary>
    /// Applies the cast item list: a listed item or build table piece gains the list's category and records why, and
    /// is then never food. The list may be absent.
    /// </summary>
    private static bool ApplyCast(string name, CatalogEntries.ItemLookups lookups, CatalogEntries.RuleHits found)
    {
        CastInfo cast = null;
        // The cast table may be null, and then nothing is added and the result is false.
        var castItem = lookups.CastItems != null && lookups.CastItems.TryGetValue(name, out cast);
        // The cast entry supplies its own category bits, which may be any category, together with
        // the reason shown in the source note.
        if (castItem) { found.Rules |= cast.Category; found.Sources.Add("cast item (" + cast.Why + ")"); }

        ModLog.Verbose($"CatalogRules.ApplyCast: returns {castItem} for {name}");
        return castItem;
    }

    /// <summary>The decorative term of an item or a build table piece: a light source, an item in the loaded produce
    /// list, or an item a monster drops, which records who drops it.</summary>
    internal static void DecorRules(GameObject go, ItemDrop.ItemData.SharedData shared, CatalogEntries.ItemLookups lookups, CatalogEntries.RuleHits found)
    {
        // The light test also gets the localized display name, so it can judge by that as well as
        // by the object.
        if (LightSources.IsLightItem(go, shared, AttachText.Localize(shared.m_name, ""))) { found.Rules |= AttachCategory.Decor; found.Sources.Add("light source"); }
        // The produce test is skipped when no produce list was loaded. A match adds the Produce
        // bit without any source note.
        if (lookups.Produce != null && lookups.Produce.IsProduce(go.name, shared)) found.Rules |= AttachCategory.Produce;
        // The source note lists the dropping monsters, shortened by AttachText.Shorten with a
        // limit of 8.
        if (lookups.MobDrops.TryGetValue(go.name, out var drops)) { found.Rules |= AttachCategory.Drop; found.Sources.Add("dropped by " + AttachText.Shorten(drops, CatalogEntries.MaxDropNames)); }

        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.DecorRules", RuleLog.StatusSeconds, $"CatalogRules.DecorRules: {go.name} -> {found.Rules}");
    }

    /// <summary>
    /// Whether an item or a build table piece makes the catalog: some rule matched and a physical model is found;
    /// otherwise the rule hits and sources are discarded and the exclusion is noted.
    /// </summary>
    internal static bool Qualify(GameObject go, CatalogEntries.RuleHits found)
    {
        // With no rule bits set, this returns false at once, and no model lookup is made.
        if (found.Rules == AttachCategory.None) { if (RuleLog.IsOn()) ModLog.Every("CatalogRules.Qualify:noRule", RuleLog.StatusSeconds, $"CatalogRules.Qualify: returns False, no rule matched (go={go})"); return false; }

        var visual = AttachVisuals.GetModel(go).Valid;
        // Clearing the rules and sources means a caller that reads found afterwards sees a
        // rejected object as matching nothing. The reason goes to the exclusion report.
        if (!visual) { AttachCatalog.Excluded.Add($"{go.name}: no physical model to show ({found.Rules})"); found.Rules = AttachCategory.None; found.Sources.Clear(); }
        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.Qualify:returns", RuleLog.StatusSeconds, $"CatalogRules.Qualify: returns {visual} (go={go})");
        return visual;
    }

    /// <summary>The weapon or gear category of an item by its equipment type: a weapon is a weapon, an armor type is gear.</summary>
    internal static AttachCategory GearCategory(ItemDrop.ItemData.SharedData shared)
    {
        var itemType = shared.m_itemType.ToString();
        AttachCategory gear = AttachCatalog.ArmorTypes.Contains(itemType) ? AttachCategory.Armor : AttachCategory.None;
        // The weapon test is applied last, so a type found in both lists is a Weapon. A type in
        // neither list gives None.
        AttachCategory result = AttachCatalog.WeaponTypes.Contains(itemType) ? AttachCategory.Weapon : gear;

        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.GearCategory", RuleLog.StatusSeconds, $"CatalogRules.GearCategory: returns {result} (item type {itemType})");
        return result;
    }

    /// <summary>True for a drop carrying the item data the menu needs to list or price it.</summary>
    internal static bool HasShared(ItemDrop drop)
    {
        // The null checks run in order, so a missing drop or missing item data returns false
        // before m_shared is read.
        var result = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null;
        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.HasShared", RuleLog.StatusSeconds, $"CatalogRules.HasShared: returns {result} (drop={drop})");
        return result;
    }

    /// <summary>True when the ammo type names an arrow or a bolt.</summary>
    private static bool IsArrowOrBoltType(string ammoType)
    {
        // A null ammo type is treated as empty and so matches neither word.
        var type = ammoType ?? "";
        var result = AttachCatalog.Contains(type, "arrow") || AttachCatalog.Contains(type, "bolt");

        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.IsArrowOrBoltType", RuleLog.StatusSeconds, $"CatalogRules.IsArrowOrBoltType: returns {result} (ammo type '{type}')");
        return result;
    }

    /// <summary>True when the prefab is named like an arrow or a bolt.</summary>
    private static bool IsArrowOrBoltName(string name)
    {
        // The prefix test ignores case, so "arrowWood" and "BOLTIron" both match. A name that only
        // contains the word later does not.
        var result = name.StartsWith("Arrow", System.StringComparison.OrdinalIgnoreCase) ||
                     name.StartsWith("Bolt", System.StringComparison.OrdinalIgnoreCase);

        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.IsArrowOrBoltName", RuleLog.StatusSeconds, $"CatalogRules.IsArrowOrBoltName: returns {result} (name {name})");
        return result;
    }

    /// <summary>True when the food restores something.</summary>
    private static bool Feeds(ItemDrop.ItemData.SharedData shared)
    {
        // Any one positive value is enough. A consumable whose three stats are all 0 does not
        // count as food by stats.
        var result = shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f;

        if (RuleLog.IsOn()) ModLog.Every("CatalogRules.Feeds", RuleLog.StatusSeconds, $"CatalogRules.Feeds: returns {result} (food {shared.m_food}, stamina {shared.m_foodStamina}, " +
                                                          $"eitr {shared.m_foodEitr})");
        return result;
    }
}
