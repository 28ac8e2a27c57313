/*
 * Builds the produce catalogue in three passes over the scene's prefab list. Collect first fills a
 * ProduceInfo with the fixed item and seed names. It then reads every prefab that has a Plant as a
 * Sapling, finding its grown pickable or tree and dropping the ones left out, and records their
 * harvests and cost items. Next it adds each kept sapling as an entry, and finally it hands every
 * prefab to ProduceWild for bushes and pickables. A Collection carries the shared state through
 * all passes: the result, the caller's excluded list, the Wood fallback cost and the set of shown
 * model names that keeps one entry per model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestDecor.Configuration;
using ChestDecor.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure;

/// <summary> Builds the produce catalogue by walking ZNetScene's prefab list: the
/// hand-picked known lists, then anything that is really grown from a sapling, then
/// the bushes that nothing was grown from. </summary>
internal static class ProduceCatalog
{
  /// <summary> One item - the cost amount of a plant that has no seed amount. </summary>
  internal const int OneItem = 1;

  /// <summary> Harvest items that always count as produce. </summary>
  private static readonly string[] KnownItems =
  [
    "Raspberry", "Blueberries", "Cloudberry", "Lingonberry", "Vineberry", "Carrot",
    "Turnip", "Onion", "Kale", "Poteitr", "Fiddleheadfern", "Barley", "Flax", "Oat",
    "Mushroom", "MushroomYellow", "MushroomBlue", "MushroomSmokePuff", "MushroomJotunPuffs",
    "MushroomMagecap"
  ];

  /// <summary> Seeds that always count as produce. </summary>
  private static readonly string[] KnownSeeds =
  [
    "CarrotSeeds", "TurnipSeeds", "OnionSeeds", "KaleSeeds", "PoteitrSeeds", "OatSeeds",
    "VineberrySeeds", "VineGreenSeeds", "BeechSeeds", "BirchSeeds", "FirCone", "FirConeFrost",
    "PineCone", "Acorn"
  ];

  /// <summary>
  /// The order of the passes matters. NoteHarvests runs over all saplings before any entry is
  /// added, and the wild pass runs last, because ProduceWild tests harvests against Items and Seeds
  /// and skips names already in Taken. The excluded list is only appended to, never cleared. db is
  /// used only to find the Wood prefab. With a null db, Wood is null, so a seedless sapling gets a
  /// null cost and AddPlant does not add it.
  /// </summary>
  internal static ProduceInfo Collect(ObjectDB db, List<string> excluded)
  {
    if (RuleLog.IsOn()) ModLog.Every("ProduceCatalog.Collect", RuleLog.StatusSeconds, $"ProduceCatalog.Collect(db={db}, excluded={excluded})");
    var info = new ProduceInfo();
    // The fixed names go in first so they count as produce even when no scene prefab yields them.
    info.Items.UnionWith(KnownItems);
    info.Seeds.UnionWith(KnownSeeds);
    var scene = ZNetScene.instance;
    // Before ZNetScene exists there are no prefabs to walk, so the result holds only the fixed
    // names and no plants.
    if (scene == null || scene.m_prefabs == null)
    {
      if (RuleLog.IsOn()) ModLog.Every("ProduceCatalog.Collect:72", RuleLog.StatusSeconds, $"ProduceCatalog.Collect: returns the {info.Items.Count} known items only, no scene yet");
      return info;
    }

    // Wood is looked up once and shared as the fallback cost for seedless saplings and wild
    // bushes.
    var run = new Collection(info, excluded, db != null ? db.GetItemPrefab("Wood") : null);
    // ReadSapling has side effects: it fills the excluded list and records tree cost items as
    // seeds. ToList runs it exactly once per prefab, so enumerating saplings twice below does not
    // repeat those entries.
    var saplings = scene.m_prefabs.Select(prefab => ReadSapling(prefab, run)).Where(sapling => sapling != null).ToList();
    NoteHarvests(saplings, info);
    // Saplings are added before wild plants, so their shown models enter Taken first and win over
    // any wild prefab with the same name.
    foreach (var sapling in saplings) AddSaplingPlant(sapling, run);
    // Every prefab is offered to the wild pass, and IsWildCandidate turns away the ones carrying a
    // Plant.
    foreach (var prefab in scene.m_prefabs) ProduceWild.AddWildPlant(prefab, run);
    if (RuleLog.IsOn()) ModLog.Every("ProduceCatalog.Collect:267", RuleLog.StatusSeconds, $"ProduceCatalog.Collect: returns {info.Plants.Count} plant(s), {info.Items.Count} items, "
      + $"{info.Seeds.Count} seeds");
    return info;
  }

  /// <summary> Reads one scene prefab as a sapling, or null when it is not one or
  /// when it is left out. </summary>
  private static Sapling ReadSapling(GameObject prefab, Collection run)
  {
    // A null prefab is treated like one without a Plant.
    var plant = prefab != null ? prefab.GetComponent<Plant>() : null;
    if (plant == null)
    {
      if (RuleLog.IsOn()) ModLog.Every("ProduceCatalog.ReadSapling:noPlant", RuleLog.StatusSeconds, $"ProduceCatalog.ReadSapling: returns null, {prefab} is not a plant");
      return null;
    }

    // prefab is non-null here because a Plant was found on it. A sapling without a Piece gets a
    // null cost item and an amount of 0 from FirstRequirement.
    var piece = prefab.GetComponent<Piece>();
    var sapling = new Sapling
    {
      Prefab = prefab,
      Plant = plant,
      Piece = piece,
      CostItem = ProduceItems.FirstRequirement(piece, out var costAmount),
      CostAmount = costAmount
    };
    // FindGrown must run before LeftOut, which decides on the Tree flag and on Grown.
    FindGrown(plant, sapling);
    var excluded = LeftOut(sapling, run);
    // Excluded entries read as "prefab name: reason".
    if (excluded != null) run.Excluded.Add($"{prefab.name}: {excluded}");
    var kept = excluded == null ? sapling : null;
    if (RuleLog.IsOn()) ModLog.Every("ProduceCatalog.ReadSapling", RuleLog.StatusSeconds, $"ProduceCatalog.ReadSapling: returns {kept?.Prefab.name ?? "null"} (tree {sapling.Tree}, "
      + $"left out: {excluded ?? "no"})");
    return kept;
  }

  /// <summary> Why a sapling is not taken, or null when it is kept. A tree's own
  /// CostItem is recorded as a seed, and its grown form and pickable are cleared. </summary>
  private static string LeftOut(Sapling sapling, Collection run)
  {
    string excluded = null;
    // Trees are checked first. Even a kept tree sapling has Grown and Pick cleared, so it is shown
    // as the sapling itself and NoteHarvests records no harvest for it.
    if (sapling.Tree)
    {
      // The cost item is recorded as a seed whether or not the tree sapling is kept.
      if (sapling.CostItem != null) run.Info.Seeds.Add(sapling.CostItem.name);
      sapling.Grown = null;
      sapling.Pick = null;
      // The Collection reads a missing setting as on, so tree saplings are kept by default.
      excluded = run.IncludeTreeSaplings ? null : "sapling of a tree (the 'Include Tree Saplings' setting is off)";
    }
    else if (sapling.Grown == null)
    {
      excluded = "nothing that can be picked grows from it (not produce)";
    }

    if (RuleLog.IsOn()) ModLog.Every("ProduceCatalog.LeftOut", RuleLog.StatusSeconds, $"ProduceCatalog.LeftOut: returns '{excluded ?? "<kept>"}' for {sapling.Prefab.name}");
    return excluded;
  }

  /// <summary> Finds the harvest a sapling grows to: a tree, or the first of its grown
  /// pieces that can be picked. </summary>
  private static void FindGrown(Plant plant, Sapling sapling)
  {
    // A null m_grownPrefabs is read as empty. Every grown prefab is checked, including inactive
    // children. Any tree among them marks the sapling a tree, and only the first non-tree with a
    // Pickable becomes Grown. Example: grown prefabs [pickable bush, tree] give Tree true and
    // Grown the bush, and LeftOut then clears Grown.
    foreach (var grown in plant.m_grownPrefabs ?? Array.Empty<GameObject>())
    {
      if (grown == null) continue;
      var isTree = grown.GetComponentInChildren<TreeBase>(true) != null;
      // The |= keeps Tree true once any grown prefab was a tree.
      sapling.Tree |= isTree;
      var pick = isTree ? null : grown.GetComponentInChildren<Pickable>(true);
      if (pick != null && sapling.Grown == null)
      {
        sapling.Grown = grown;
        sapling.Pick = pick;
      }
    }

    if (RuleLog.IsOn()) ModLog.Every("ProduceCatalog.FindGrown", RuleLog.StatusSeconds, $"ProduceCatalog.FindGrown: {sapling.Prefab.name} -> tree {sapling.Tree}, grown {sapling.Grown}");
  }

  /// <summary> Records what the saplings give via their pickables, and their cost items
  /// as seeds where those are not items themselves. </summary>
  private static void NoteHarvests(List<Sapling> saplings, ProduceInfo info)
  {
    // Only kept saplings reach here, and tree saplings already have Pick cleared. Every harvest is
    // recorded as an item first, so a cost item counts as a seed only when no sapling harvests it.
    // Example: a sapling costing X whose pickable gives X records X as an item, not a seed.
    foreach (var sapling in saplings.Where(s => s.Pick != null && s.Pick.m_itemPrefab != null))
      info.Items.Add(sapling.Pick.m_itemPrefab.name);
    foreach (var sapling in saplings.Where(s => s.CostItem != null && !info.Items.Contains(s.CostItem.name)))
      info.Seeds.Add(sapling.CostItem.name);
    ModLog.Verbose($"ProduceCatalog.NoteHarvests: {info.Items.Count} items, {info.Seeds.Count} seeds known");
  }

  /// <summary> Adds a kept sapling as a plant; the cost is its CostItem, or one Wood
  /// when there is none. It is shown as its grown plant, or as the sapling itself for
  /// a tree or when the grown plant has no model. </summary>
  private static void AddSaplingPlant(Sapling sapling, Collection run)
  {
    // When a real requirement was found, its amount is positive. Without one, the cost is a single
    // Wood.
    var hasSeed = sapling.CostItem != null;
    var cost = hasSeed ? sapling.CostItem : run.Wood;
    var amount = hasSeed ? sapling.CostAmount : OneItem;
    var note = hasSeed ? $"planted with {amount}x {cost.name}" : "no seed or fruit to plant it with: 1 Wood";
    // A non-tree sapling is shown as its grown plant when that plant has a valid model. Otherwise,
    // for a tree or a grown plant without a model, the sapling prefab itself is shown. The !Tree
    // test comes first, so GetModel is never asked about a tree's cleared Grown.
    var grown = !sapling.Tree && AttachVisuals.GetModel(sapling.Grown).Valid ? sapling.Grown : sapling.Prefab;
    // The chosen object is checked again, since the sapling prefab used as a fallback may have no
    // model either.
    var visible = AttachVisuals.GetModel(grown).Valid;
    if (visible)
    {
      var info = SaplingInfo(sapling, grown, cost, note);
      // CostAmount is set after SaplingInfo builds the entry, and AddPlant rejects an amount of 0.
      info.CostAmount = amount;
      AddPlant(run, info);
    }
    else
    {
      run.Excluded.Add($"{sapling.Prefab.name}: no physical model to show (plant)");
    }

    if (RuleLog.IsOn()) ModLog.Every("ProduceCatalog.AddSaplingPlant", RuleLog.StatusSeconds, $"ProduceCatalog.AddSaplingPlant: {sapling.Prefab.name} shown as {grown} (visible {visible}, {note})");
  }

  /// <summary> The catalogue entry for a kept sapling: named by its piece, its plant or
  /// its harvest item, with the piece's icon first. </summary>
  private static PlantInfo SaplingInfo(Sapling sapling, GameObject shown, GameObject plantCost, string note)
  {
    // harvest is null for tree saplings, whose Pick was cleared.
    var harvest = sapling.Pick != null ? sapling.Pick.m_itemPrefab : null;
    var piece = sapling.Piece;
    // The name falls back from the piece name to the plant's m_name, then to the harvest's shared
    // name, then to the shown prefab's name. The icon falls back from the piece icon to the
    // harvest's icon, then to the cost's icon.
    var info = new PlantInfo
    {
      Object = shown,
      SharedName = ProduceItems.FirstName(piece != null ? piece.m_name : null, sapling.Plant.m_name,
        ProduceItems.ItemNameOf(harvest) ?? shown.name),
      Icon = ProduceItems.FirstIcon(piece != null ? piece.m_icon : null, harvest, plantCost),
      CostItem = plantCost,
      Source = (sapling.Tree ? "tree sapling " : "sapling ") + sapling.Prefab.name + "; " + note
    };
    if (RuleLog.IsOn()) ModLog.Every("ProduceCatalog.SaplingInfo", RuleLog.StatusSeconds, $"ProduceCatalog.SaplingInfo: returns '{info.SharedName}' for {sapling.Prefab.name}");
    return info;
  }

  /// <summary> Adds a plant unless it has no model or no cost or the same model is
  /// already there - there is one catalogue entry per model. </summary>
  internal static void AddPlant(Collection run, PlantInfo plant)
  {
    // An entry needs a shown object, a cost and a positive amount. An incomplete entry is dropped
    // without an Excluded note.
    var complete = plant.Object != null && plant.CostItem != null && plant.CostAmount > 0;
    // Taken.Add runs only for complete entries. It returns false for a model name already taken,
    // ignoring case, so the first entry for a model wins and later ones are dropped without a
    // note.
    var added = complete && run.Taken.Add(plant.Object.name);
    if (added) run.Info.Plants.Add(plant);
    if (RuleLog.IsOn()) ModLog.Every("ProduceCatalog.AddPlant", RuleLog.StatusSeconds, $"ProduceCatalog.AddPlant: {plant.Object} added {added} (complete {complete})");
  }

  /// <summary> The per-run state of a catalogue build: what was taken, the result, and
  /// what is left out - and why. The Wood prefab is the fallback cost. </summary>
  internal sealed class Collection
  {
    /// <summary>
    /// The caller's list, appended to by every pass.
    /// </summary>
    internal readonly List<string> Excluded;
    internal readonly bool IncludeTreeSaplings;
    internal readonly ProduceInfo Info;
    /// <summary>
    /// Null when db was null or has no Wood prefab. Seedless saplings and wood-priced bushes then
    /// cannot be added.
    /// </summary>
    internal readonly GameObject Wood;
    /// <summary>
    /// Names of the objects already shown, compared case-insensitively. The wild pass also skips
    /// prefabs whose names are in it.
    /// </summary>
    internal readonly HashSet<string> Taken = new(System.StringComparer.OrdinalIgnoreCase);

    internal Collection(ProduceInfo info, List<string> excluded, GameObject wood)
    {
      Info = info;
      Excluded = excluded;
      Wood = wood;
      var setting = ModSettings.IncludeTreeSaplings;
      // A missing setting counts as on.
      IncludeTreeSaplings = setting == null || setting.Value;
      if (RuleLog.IsOn()) ModLog.Every("ProduceCatalog.Collection", RuleLog.StatusSeconds, $"ProduceCatalog.Collection: wood {wood}, tree saplings {IncludeTreeSaplings}");
    }
  }

  /// <summary> A scene prefab read as a sapling: the grown plant or tree, the cost item,
  /// the pickable harvest. </summary>
  internal sealed class Sapling
  {
    /// <summary>
    /// The amount of the first real requirement, or 0 when CostItem is null.
    /// </summary>
    internal int CostAmount;
    internal GameObject CostItem;
    /// <summary>
    /// Grown and Pick are set together, and both are cleared for trees.
    /// </summary>
    internal GameObject Grown;
    internal Pickable Pick;
    internal Piece Piece;
    internal Plant Plant;
    internal GameObject Prefab;
    internal bool Tree;
  }
}
