/*
 * Holds the catalogue result: the plant entries plus case-insensitive name sets of produce items
 * and seeds. ProduceCatalog fills these sets and reads them while adding wild plants. IsProduce
 * checks a prefab name in order: NotProduce overrides everything, then a name in either set
 * counts, then any Material whose prefab name contains "seed" counts.
 */
using System;
using System.Collections.Generic;
using ChestDecor.Core;
using KydlCore.Common;

namespace ChestDecor.Features.Attachments.Infrastructure;

/// <summary> The produce catalogue: its plants, and which items and seeds count as
/// produce. ProduceCatalog builds it. </summary>
internal sealed class ProduceInfo
{
  /// <summary> Items that never count as produce. </summary>
  private static readonly HashSet<string> NotProduce = new(StringComparer.OrdinalIgnoreCase)
  {
    "AncientSeed"
  };

  internal readonly HashSet<string> Items = new(StringComparer.OrdinalIgnoreCase);
  internal readonly List<PlantInfo> Plants = new();
  internal readonly HashSet<string> Seeds = new(StringComparer.OrdinalIgnoreCase);

  /// <summary> Whether a prefab counts as produce: a known item or seed, or a material
  /// whose name holds "seed" - never one that is listed as not produce. </summary>
  internal bool IsProduce(string prefabName, ItemDrop.ItemData.SharedData? shared)
  {
    if (RuleLog.IsOn()) ModLog.Every("ProduceInfo.IsProduce", RuleLog.StatusSeconds, $"ProduceInfo.IsProduce(prefabName={prefabName}, shared={shared})");
    // Empty or null names are rejected before any lookup. The NotProduce check comes before both
    // the sets and the seed rule, so it wins over them.
    var produce = !string.IsNullOrEmpty(prefabName) && !NotProduce.Contains(prefabName)
      && (IsKnown(prefabName) || IsOtherSeed(prefabName, shared));
    if (RuleLog.IsOn()) ModLog.Every("ProduceInfo.IsProduce:result", RuleLog.StatusSeconds, $"ProduceInfo.IsProduce: returns {produce} - inputs (prefabName={prefabName}, shared={shared})");
    return produce;
  }

  private bool IsKnown(string prefabName)
  {
    var known = Items.Contains(prefabName) || Seeds.Contains(prefabName);
    ModLog.Verbose($"ProduceInfo.IsKnown: returns {known} for {prefabName}");
    return known;
  }

  private static bool IsOtherSeed(string prefabName, ItemDrop.ItemData.SharedData? shared)
  {
    // The item type is compared by its enum name. Example: a Material named "FooSeeds" counts,
    // while a Consumable with the same name does not.
    var seed = shared != null && shared.m_itemType.ToString() == "Material"
      && prefabName.IndexOf("seed", StringComparison.OrdinalIgnoreCase) >= 0;
    ModLog.Verbose($"ProduceInfo.IsOtherSeed: returns {seed} for {prefabName}");
    return seed;
  }
}
