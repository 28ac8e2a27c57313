/*
 * Runs the wild pass of the catalogue on every scene prefab that is not already taken and has no
 * Plant. Bushes are recognised by "bush" or "shrub" in the prefab name, and only bushes may use a
 * Pickable on a child. Any TreeBase in the hierarchy rules a prefab out. A bush with nothing to
 * pick is added as decoration costing one Wood. A pickable plant is added when it is a bush or
 * gives known produce other than mushrooms; it costs its harvest when that is produce or food, and
 * Wood otherwise.
 */
using ChestDecor.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure;

/// <summary> Plants in the scene that are not saplings - bushes and other pickables:
/// planted with their fruit when that is produce or food, or as a decorative piece
/// with a wood price when there is nothing to pick. </summary>
internal static class ProduceWild
{
  /// <summary> Adds the bush a scene prefab is. </summary>
  internal static void AddWildPlant(GameObject prefab, ProduceCatalog.Collection run)
  {
    // For a non-candidate, isBush is false and pick is null, so IsWildPlant returns false and
    // nothing is added.
    var candidate = IsWildCandidate(prefab, run);
    var isBush = candidate && IsBushName(prefab.name);
    var pick = candidate ? WildPick(prefab, isBush) : null;
    var plant = IsWildPlant(prefab, pick, isBush);
    // Only a bush can get here without a pickable, since IsWildPlant needs a pickable or a bush
    // name.
    if (plant && pick == null) AddDecorativeBush(prefab, run);
    else if (plant) AddPickablePlant(prefab, pick, isBush, run);
    if (RuleLog.IsOn()) ModLog.Every("ProduceWild.AddWildPlant", RuleLog.StatusSeconds, $"ProduceWild.AddWildPlant: {prefab} -> plant {plant} (bush {isBush}, pickable {pick != null})");
  }

  /// <summary> Whether a scene prefab is still eligible - not null, not taken already,
  /// not a sapling - before any of the bush readings are worth it. </summary>
  private static bool IsWildCandidate(GameObject prefab, ProduceCatalog.Collection run)
  {
    // Prefabs with a Plant were handled in the sapling pass. Names in Taken are already shown,
    // such as a sapling's grown plant.
    var eligible = prefab != null && !run.Taken.Contains(prefab.name) && prefab.GetComponent<Plant>() == null;
    ModLog.Verbose($"ProduceWild.IsWildCandidate: returns {eligible} for {prefab}");
    return eligible;
  }

  /// <summary> Whether the prefab holds a growing plant: a pickable, or a bush without
  /// one, and no tree anywhere. </summary>
  private static bool IsWildPlant(GameObject prefab, Pickable pick, bool isBush)
  {
    // Either a pickable or a bush name is enough. A TreeBase anywhere in the hierarchy, even on an
    // inactive child, rules the prefab out.
    var plant = (pick != null | isBush) && prefab.GetComponentInChildren<TreeBase>(true) == null;
    ModLog.Verbose($"ProduceWild.IsWildPlant: returns {plant} for {prefab} (pickable {pick != null}, bush {isBush})");
    return plant;
  }

  /// <summary> Whether a name reads as a bush or a shrub. </summary>
  private static bool IsBushName(string name)
  {
    var bush = ProduceItems.Contains(name, "bush") || ProduceItems.Contains(name, "shrub");
    if (RuleLog.IsOn()) ModLog.Every("ProduceWild.IsBushName", RuleLog.StatusSeconds, $"ProduceWild.IsBushName: returns {bush} for {name}");
    return bush;
  }

  /// <summary> The prefab's own pickable, or - only for a bush - one on a child. </summary>
  private static Pickable WildPick(GameObject prefab, bool isBush)
  {
    var pick = prefab.GetComponent<Pickable>();
    // For a non-bush, a Pickable counts only when it sits on the prefab itself. For a bush,
    // children are searched too, including inactive ones.
    if (pick == null && isBush) pick = prefab.GetComponentInChildren<Pickable>(true);
    if (RuleLog.IsOn()) ModLog.Every("ProduceWild.WildPick", RuleLog.StatusSeconds, $"ProduceWild.WildPick: returns {pick} for {prefab.name} (bush {isBush})");
    return pick;
  }

  /// <summary> Adds a bush without anything to pick as a decorative plant costing one
  /// Wood; items and creatures are skipped. </summary>
  private static void AddDecorativeBush(GameObject prefab, ProduceCatalog.Collection run)
  {
    // Prefabs that are items or characters are skipped without an Excluded note.
    var creature = prefab.GetComponent<ItemDrop>() != null || prefab.GetComponent<Character>() != null;
    if (!creature)
    {
      // A missing Wood is reported before a missing model, so a prefab lacking both gets only the
      // Wood reason.
      if (run.Wood == null)
      {
        run.Excluded.Add(prefab.name + ": no Wood to use as the cost (decorative bush)");
      }
      else if (!AttachVisuals.GetModel(prefab).Valid)
      {
        run.Excluded.Add(prefab.name + ": no physical model to show (decorative bush)");
      }
      else
      {
        ProduceCatalog.AddPlant(run, new PlantInfo
        {
          Object = prefab,
          SharedName = prefab.name.Replace('_', ' '),
          Icon = ProduceItems.IconOf(run.Wood),
          CostItem = run.Wood,
          CostAmount = ProduceCatalog.OneItem,
          Source = "decorative bush, nothing to pick: 1 Wood"
        });
      }
    }

    if (RuleLog.IsOn()) ModLog.Every("ProduceWild.AddDecorativeBush", RuleLog.StatusSeconds, $"ProduceWild.AddDecorativeBush: {prefab.name} (item or creature {creature})");
  }

  /// <summary> Adds a plant with a pickable when it is wanted: its cost is its harvest
  /// when that is produce or food, and Wood otherwise. </summary>
  private static void AddPickablePlant(GameObject prefab, Pickable pick, bool isBush, ProduceCatalog.Collection run)
  {
    var harvest = pick.m_itemPrefab;
    var harvestName = harvest != null ? harvest.name : null;
    // The harvest is matched by name against Items and Seeds, which ProduceCatalog filled from the
    // fixed lists and the sapling pass.
    var gives = GivesProduce(harvestName, run);
    var wanted = WantedWild(harvestName, gives, isBush);
    // The harvest pays for the plant when it is produce or food; otherwise Wood does. Example: a
    // bush whose harvest is neither is still wanted, as a bush, but costs one Wood.
    var fruit = gives || IsFruit(harvest);
    var plantCost = fruit ? harvest : run.Wood;
    // A plant that is not wanted adds neither an entry nor an Excluded note.
    var exclusion = wanted ? WildExclusion(prefab, plantCost) : null;
    if (exclusion != null) run.Excluded.Add(exclusion);
    else if (wanted) ProduceCatalog.AddPlant(run, WildInfo(prefab, harvest, plantCost, fruit));
    if (RuleLog.IsOn()) ModLog.Every("ProduceWild.AddPickablePlant", RuleLog.StatusSeconds, $"ProduceWild.AddPickablePlant: {prefab.name} gives {harvestName} (wanted {wanted}, fruit {fruit})");
  }

  /// <summary> Whether a plant belongs in the catalogue at all: a bush by name, or one
  /// that gives produce - the mushrooms are not. </summary>
  private static bool WantedWild(string harvestName, bool gives, bool isBush)
  {
    // The && binds tighter than ||, so a bush is always wanted and a non-bush only when it gives
    // produce that is not a mushroom. The fixed mushroom items do count as produce, but they land
    // here. harvestName is non-null whenever gives is true.
    var wanted = isBush || gives && !ProduceItems.Contains(harvestName, "mushroom");
    ModLog.Verbose($"ProduceWild.WantedWild: returns {wanted} for {harvestName} (gives {gives}, bush {isBush})");
    return wanted;
  }

  /// <summary> Whether a harvest is food. </summary>
  private static bool IsFruit(GameObject harvest)
  {
    var food = harvest != null && ProduceItems.IsFood(harvest);
    ModLog.Verbose($"ProduceWild.IsFruit: returns {food} for {harvest}");
    return food;
  }

  /// <summary> Why a bush is left out, or null: a cost and a model are both needed. </summary>
  private static string WildExclusion(GameObject prefab, GameObject plantCost)
  {
    string exclusion = null;
    // The cost is checked before the model, so a prefab lacking both gets only the cost reason.
    if (plantCost == null) exclusion = prefab.name + ": no seed, fruit or Wood to use as the cost (plant)";
    else if (!AttachVisuals.GetModel(prefab).Valid) exclusion = prefab.name + ": no physical model to show (plant)";
    ModLog.Verbose("ProduceWild.WildExclusion: returns " + (exclusion ?? "none") + " for " + prefab.name);
    return exclusion;
  }

  /// <summary> Whether a harvest is a known produce item or seed. </summary>
  private static bool GivesProduce(string harvestName, ProduceCatalog.Collection run)
  {
    // A null harvestName, from a pickable without an item prefab, gives false.
    var gives = harvestName != null && (run.Info.Items.Contains(harvestName) || run.Info.Seeds.Contains(harvestName));
    if (RuleLog.IsOn()) ModLog.Every("ProduceWild.GivesProduce", RuleLog.StatusSeconds, $"ProduceWild.GivesProduce: returns {gives} for {harvestName}");
    return gives;
  }

  /// <summary> The catalogue entry for a kept bush: named by its harvest item or its
  /// prefab; the cost is its fruit or Wood. </summary>
  private static PlantInfo WildInfo(GameObject prefab, GameObject harvest, GameObject plantCost, bool fruit)
  {
    // Wild entries always cost one item. The icon comes from the harvest and then the cost, since
    // there is no piece. When fruit is true the harvest is non-null, because GivesProduce and
    // IsFruit both need one.
    var info = new PlantInfo
    {
      Object = prefab,
      SharedName = ProduceItems.ItemNameOf(harvest) ?? prefab.name,
      Icon = ProduceItems.FirstIcon(null, harvest, plantCost),
      CostItem = plantCost,
      CostAmount = ProduceCatalog.OneItem,
      Source = fruit
        ? "wild; planting cost is its fruit, " + harvest.name
        : "wild bush without a seed or fruit: 1 Wood"
    };
    if (RuleLog.IsOn()) ModLog.Every("ProduceWild.WildInfo", RuleLog.StatusSeconds, $"ProduceWild.WildInfo: returns '{info.SharedName}' for {prefab.name}");
    return info;
  }
}
