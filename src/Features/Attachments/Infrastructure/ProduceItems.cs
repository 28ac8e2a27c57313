/*
 * Small lookups on pieces and item prefabs, shared by ProduceCatalog and ProduceWild. Every item
 * reading goes through SharedOf, which gives null for a null prefab, one without an ItemDrop, or
 * one without item data. Callers therefore need only a null check, and names, icons and food
 * checks fall back or answer false.
 */
using System.Linq;
using ChestDecor.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure;

/// <summary> Readings off a piece or an item prefab: its first requirement, what it is
/// called, the icon it is drawn with, and whether it is food. </summary>
internal static class ProduceItems
{
  /// <summary> The first requirement of a piece that is worth listing: an item with a
  /// positive amount that is not an ignored ingredient. Out is the quantity:
  /// 0 with no requirement. </summary>
  internal static GameObject FirstRequirement(Piece piece, out int amount)
  {
    // FirstOrDefault picks the first requirement that passes IsRealRequirement. It skips earlier
    // ones with no item, an amount of 0 or less, or an ignored ingredient. Example: resources [A
    // x0, B x3] return B with amount 3.
    var requirement = piece != null && piece.m_resources != null
      ? piece.m_resources.FirstOrDefault(IsRealRequirement) : null;
    // The amount is 0 whenever no requirement qualified, and callers read a null item as having no
    // seed.
    amount = requirement != null ? requirement.m_amount : 0;
    var item = requirement != null ? requirement.m_resItem.gameObject : null;
    if (RuleLog.IsOn()) ModLog.Every("ProduceItems.FirstRequirement", RuleLog.StatusSeconds, $"ProduceItems.FirstRequirement: returns {item} x{amount} (piece={piece})");
    return item;
  }

  /// <summary> Whether a requirement has an item, a positive amount, and is not an
  /// ignored ingredient. </summary>
  private static bool IsRealRequirement(Piece.Requirement req)
  {
    // The cheap null and amount tests run before IgnoredIngredients is asked.
    var real = req != null && req.m_resItem != null && req.m_amount > 0 && !IgnoredIngredients.IsIgnored(req);
    if (RuleLog.IsOn()) ModLog.Every("ProduceItems.IsRealRequirement", RuleLog.StatusSeconds, $"ProduceItems.IsRealRequirement: returns {real} ({req?.m_resItem})");
    return real;
  }

  /// <summary> The shared name of an item off whichever thing names it: the piece,
  /// then the plant, then the fallback. </summary>
  internal static string FirstName(string pieceName, string plantName, string fallback)
  {
    var name = fallback;
    // Empty strings count as missing, so an empty piece name falls through to the plant name. The
    // fallback is returned as it is, even if empty.
    if (!string.IsNullOrEmpty(pieceName)) name = pieceName;
    else if (!string.IsNullOrEmpty(plantName)) name = plantName;
    if (RuleLog.IsOn()) ModLog.Every("ProduceItems.FirstName", RuleLog.StatusSeconds, $"ProduceItems.FirstName: returns {name} - piece={pieceName}, plant={plantName}, fallback={fallback}");
    return name;
  }

  /// <summary> The piece's icon first, then the harvest's, then the cost's.
  /// Null when none has one. </summary>
  internal static Sprite FirstIcon(Sprite pieceIcon, GameObject harvest, GameObject cost)
  {
    var icon = pieceIcon;
    // Each step is taken only while no icon has been found, so the piece icon wins, then the
    // harvest's icon, then the cost's icon.
    if (icon == null) icon = IconOf(harvest);
    if (icon == null) icon = IconOf(cost);
    if (RuleLog.IsOn()) ModLog.Every("ProduceItems.FirstIcon", RuleLog.StatusSeconds, $"ProduceItems.FirstIcon: returns {icon} (harvest {harvest}, cost {cost})");
    return icon;
  }

  /// <summary> An item prefab's shared data - the one place that prefab shape is read. </summary>
  private static ItemDrop.ItemData.SharedData SharedOf(GameObject item)
  {
    var drop = item != null ? item.GetComponent<ItemDrop>() : null;
    var shared = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
    if (RuleLog.IsOn()) ModLog.Every("ProduceItems.SharedOf", RuleLog.StatusSeconds, $"ProduceItems.SharedOf: returns {shared?.m_name ?? "null"} for {item}");
    return shared;
  }

  /// <summary> An item prefab's own name, or null when it has none. </summary>
  internal static string ItemNameOf(GameObject item)
  {
    var name = SharedOf(item)?.m_name;
    var result = string.IsNullOrEmpty(name) ? null : name;
    if (RuleLog.IsOn()) ModLog.Every("ProduceItems.ItemNameOf", RuleLog.StatusSeconds, $"ProduceItems.ItemNameOf: returns {result} for {item}");
    return result;
  }

  /// <summary> An item prefab's first icon, or null when it carries none. </summary>
  internal static Sprite IconOf(GameObject item)
  {
    var icons = SharedOf(item)?.m_icons;
    // Only the first icon is used, and an empty icon array gives null.
    var icon = icons != null && icons.Length > 0 ? icons[0] : null;
    if (RuleLog.IsOn()) ModLog.Every("ProduceItems.IconOf", RuleLog.StatusSeconds, $"ProduceItems.IconOf: returns {icon} for {item}");
    return icon;
  }

  /// <summary> Whether an item prefab is a consumable that gives health, stamina or eitr. </summary>
  internal static bool IsFood(GameObject item)
  {
    var shared = SharedOf(item);
    // The type is compared by its enum name. A consumable counts as food when any of its health,
    // stamina or eitr values is positive.
    var consumable = shared != null && shared.m_itemType.ToString() == "Consumable";
    var food = consumable && (shared.m_food > 0 || shared.m_foodStamina > 0 || shared.m_foodEitr > 0);
    if (RuleLog.IsOn()) ModLog.Every("ProduceItems.IsFood", RuleLog.StatusSeconds, $"ProduceItems.IsFood: returns {food} for {item} (consumable {consumable})");
    return food;
  }

  /// <summary> A case-insensitive contains - for reading names, not paths. </summary>
  internal static bool Contains(string text, string part)
  {
    // A null or empty text gives false before IndexOf runs.
    var hit = !string.IsNullOrEmpty(text) && text.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0;
    if (RuleLog.IsOn()) ModLog.Every("ProduceItems.Contains", RuleLog.StatusSeconds, $"ProduceItems.Contains: returns {hit} (text={text}, part={part})");
    return hit;
  }
}
