/*
 * Builds a ProduceInfo from the loaded game. It starts from two fixed name lists, then scans every
 * ZNetScene prefab with a Plant component, sorting each into a tree sapling or a sapling whose
 * grown stage can be picked. Every rejected prefab adds a reason to the caller's excluded list.
 * The order is fixed: pickable items become produce first, then the remaining planting costs
 * become seeds, then each sapling is offered, and only then are wild bushes and pickables without
 * a Plant checked. The wild-plant checks read the filled Items and Seeds sets and the shared
 * offered set, so a sapling always claims an object name before a wild plant can.
 */
using System;
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>
    /// Collects the produce items, seeds and plants of the running game: saplings that
    /// grow into a tree or into something that can be picked, and wild bushes.
    /// </summary>
    internal static class ProduceCatalog
    {
        /// <summary>
        /// Produce prefab names counted before any scan, so they are known even when no scene is
        /// loaded.
        /// </summary>
        private static readonly string[] KnownItems = new string[]
        {
            "Raspberry", "Blueberries", "Cloudberry", "Lingonberry", "Vineberry",
            "Carrot", "Turnip", "Onion", "Kale", "Poteitr", "Fiddleheadfern",
            "Barley", "Flax", "Oat",
            "Mushroom", "MushroomYellow", "MushroomBlue", "MushroomSmokePuff",
            "MushroomJotunPuffs", "MushroomMagecap"
        };
        private static readonly string[] KnownSeeds = new string[]
        {
            "CarrotSeeds", "TurnipSeeds", "OnionSeeds", "KaleSeeds", "PoteitrSeeds", "OatSeeds",
            "VineberrySeeds", "VineGreenSeeds",
            "BeechSeeds", "BirchSeeds", "FirCone", "FirConeFrost", "PineCone", "Acorn"
        };

        /// <summary>
        /// excluded is written to without a null check, so the caller must pass a list whenever a
        /// prefab can be rejected.
        /// </summary>
        public static ProduceInfo Collect(ObjectDB db, List<string> excluded)
        {
            ProduceInfo info = new ProduceInfo();
            foreach (string name in KnownItems)
                info.Items.Add(name);
            foreach (string name in KnownSeeds)
                info.Seeds.Add(name);

            // Without a scene only the two fixed lists are returned, and Plants stays empty.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null)
                return info;

            // With no ObjectDB, woodPrefab is null; every later 1 Wood fallback then has no cost
            // item, and AddPlant drops those entries.
            GameObject woodPrefab = db != null ? db.GetItemPrefab("Wood") : null;
            // A setting that is not bound counts as on.
            bool treeSaplingsEnabled = ModSettings.IncludeTreeSaplings == null
                                       || ModSettings.IncludeTreeSaplings.Value;

            List<Sapling> saplings = new List<Sapling>();
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject prefab = scene.m_prefabs[i];
                if (prefab == null)
                    continue;
                Plant plant = prefab.GetComponent<Plant>();
                if (plant == null)
                    continue;

                Piece piece = prefab.GetComponent<Piece>();
                int costAmount;
                // FirstRequirement skips ignored requirements, so an upgrader material is never
                // taken as the planting cost.
                GameObject piececost = FirstRequirement(piece, out costAmount);

                // What the plant grows into: a tree, or the first grown stage that
                // carries something to pick.
                GameObject first = null;
                Pickable pickable = null;
                bool isTree = false;
                // One grown prefab with a TreeBase makes the whole sapling a tree, even when
                // another grown stage has a Pickable; only the first pickable non-tree stage is
                // kept.
                if (plant.m_grownPrefabs != null)
                {
                    foreach (GameObject grown in plant.m_grownPrefabs)
                    {
                        if (grown == null)
                            continue;
                        if (grown.GetComponentInChildren<TreeBase>(true) != null)
                        {
                            isTree = true;
                        }
                        else
                        {
                            Pickable pick = grown.GetComponentInChildren<Pickable>(true);
                            if (pick != null && first == null)
                            {
                                first = grown;
                                pickable = pick;
                            }
                        }
                    }
                }

                if (isTree)
                {
                    // A tree's cost becomes a seed here even when the setting leaves the sapling
                    // out and even when that item is also produce.
                    if (piececost != null)
                        info.Seeds.Add(piececost.name);
                    if (!treeSaplingsEnabled)
                    {
                        excluded.Add(prefab.name + ": sapling of a tree (the 'Include Tree Saplings' setting is off)");
                        continue;
                    }
                    saplings.Add(new Sapling { Prefab = prefab, Plant = plant, Piece = piece, Tree = true, CostItem = piececost, CostAmount = costAmount });
                    continue;
                }

                if (first == null)
                {
                    excluded.Add(prefab.name + ": nothing that can be picked grows from it (not produce)");
                    continue;
                }
                saplings.Add(new Sapling { Prefab = prefab, Plant = plant, Piece = piece, Grown = first, Pick = pickable, CostItem = piececost, CostAmount = costAmount });
            }

            // What can be picked from a sapling's grown stage is produce.
            foreach (Sapling saplingEntry in saplings)
            {
                // Only non-tree saplings have a Pick, so only their picked items become produce.
                if (saplingEntry.Pick != null && saplingEntry.Pick.m_itemPrefab != null)
                    info.Items.Add(saplingEntry.Pick.m_itemPrefab.name);
            }

            // What a sapling is planted with is a seed, unless it is already produce.
            foreach (Sapling sapling in saplings)
            {
                // This runs after every pick item is in Items, so an item that is both picked and
                // planted with, such as a berry bush planted with its own berries, stays produce
                // and is not listed as a seed.
                if (sapling.CostItem != null && !info.Items.Contains(sapling.CostItem.name))
                    info.Seeds.Add(sapling.CostItem.name);
            }

            // Each object is offered once.
            HashSet<string> offered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Sapling sapling in saplings)
            {
                GameObject cost = sapling.CostItem;
                int costAmount = sapling.CostAmount;
                // A sapling without a cost of its own is charged 1 Wood.
                string treeCost;
                // For example, a sapling with a requirement of 2 of one item gets that item with
                // CostAmount 2, while a sapling with no usable requirement gets 1 Wood.
                if (cost != null)
                    treeCost = "planted with " + costAmount + "x " + cost.name;
                else
                {
                    cost = woodPrefab;
                    costAmount = 1;
                    treeCost = "no seed or fruit to plant it with: 1 Wood";
                }
                // A plant shows its grown stage when that has a model; a tree shows the sapling.
                GameObject shown = !sapling.Tree && AttachVisuals.GetModel(sapling.Grown).Valid ? sapling.Grown : sapling.Prefab;
                if (!AttachVisuals.GetModel(shown).Valid)
                {
                    excluded.Add(sapling.Prefab.name + ": no physical model to show (plant)");
                    continue;
                }
                GameObject pickItem = sapling.Pick != null ? sapling.Pick.m_itemPrefab : null;
                // The name falls back in turn: the piece's name, the plant's name, the picked
                // item's shared name, and finally the shown object's prefab name.
                string name = !string.IsNullOrEmpty(sapling.Piece != null ? sapling.Piece.m_name : null)
                    ? sapling.Piece.m_name
                    : (!string.IsNullOrEmpty(sapling.Plant.m_name) ? sapling.Plant.m_name : (ItemNameOf(pickItem) ?? shown.name));
                Sprite icon = sapling.Piece != null ? sapling.Piece.m_icon : null;
                if (icon == null) icon = IconOf(pickItem);
                if (icon == null) icon = IconOf(cost);
                AddPlant(info, offered, new PlantInfo
                {
                    Object = shown, SharedName = name, Icon = icon,
                    CostItem = cost, CostAmount = costAmount,
                    Source = (sapling.Tree ? "tree sapling " : "sapling ") + sapling.Prefab.name + "; " + treeCost
                });
            }

            // Wild plants without a Plant component: a Pickable, or a bush-named prefab.
            // The cost is the fruit when it is known produce or food, else 1 Wood.
            foreach (GameObject prefab in scene.m_prefabs)
            {
                // The check against offered keeps a wild prefab from being offered again when a
                // sapling already offered it as its grown stage.
                if (prefab == null || offered.Contains(prefab.name))
                    continue;
                if (prefab.GetComponent<Plant>() != null)
                    continue;
                // Bush naming is a case-insensitive substring test, so a name such as
                // 'RaspberryBush' qualifies.
                bool bushName = Contains(prefab.name, "bush") || Contains(prefab.name, "shrub");
                Pickable pickHere = prefab.GetComponent<Pickable>();
                // Only bush-named prefabs are searched in their children; any other prefab needs a
                // Pickable on its root.
                if (pickHere == null && bushName)
                    pickHere = prefab.GetComponentInChildren<Pickable>(true);
                if (pickHere == null && !bushName)
                    continue;
                if (prefab.GetComponentInChildren<TreeBase>(true) != null)
                    continue;
                // This is a bush with nothing to pick. Loose items and creatures are skipped, and
                // what is left is offered for 1 Wood.
                if (pickHere == null)
                {
                    if (prefab.GetComponent<ItemDrop>() != null || prefab.GetComponent<Character>() != null)
                        continue;
                    if (woodPrefab == null)
                    {
                        excluded.Add(prefab.name + ": no Wood to use as the cost (decorative bush)");
                        continue;
                    }
                    if (!AttachVisuals.GetModel(prefab).Valid)
                    {
                        excluded.Add(prefab.name + ": no physical model to show (decorative bush)");
                        continue;
                    }
                    AddPlant(info, offered, new PlantInfo
                    {
                        Object = prefab, SharedName = prefab.name.Replace('_', ' '),
                        Icon = IconOf(woodPrefab), CostItem = woodPrefab, CostAmount = 1,
                        Source = "decorative bush, nothing to pick: 1 Wood"
                    });
                    continue;
                }
                GameObject item = pickHere.m_itemPrefab;
                string fruit = item != null ? item.name : null;
                // fruitOk needs the picked item to be already known as produce or a seed, which is
                // why this pass runs after the sapling passes.
                bool fruitOk = fruit != null && (info.Items.Contains(fruit) || info.Seeds.Contains(fruit));
                // A known mushroom that is not a bush is not offered.
                if (fruitOk && !bushName && Contains(fruit, "mushroom"))
                    continue;
                // A prefab that is not a bush is offered only for a known fruit, so an unknown
                // pickable is skipped unless its name marks it as a bush.
                if (!fruitOk && !bushName)
                    continue;
                GameObject cost;
                int costAmount = 1;
                string costSource;
                // The food test matters only for bush-named prefabs, because any other prefab
                // reaching this line already has fruitOk.
                if (fruitOk || (item != null && IsFood(item)))
                {
                    cost = item;
                    costSource = "wild; planting cost is its fruit, " + fruit;
                }
                else
                {
                    cost = woodPrefab;
                    costSource = "wild bush without a seed or fruit: 1 Wood";
                }
                // Cost is null here either when the fruit branch has no item prefab or when the
                // Wood branch has no Wood.
                if (cost == null)
                {
                    excluded.Add(prefab.name + ": no seed, fruit or Wood to use as the cost (plant)");
                    continue;
                }
                if (!AttachVisuals.GetModel(prefab).Valid)
                {
                    excluded.Add(prefab.name + ": no physical model to show (plant)");
                    continue;
                }
                string name = ItemNameOf(item) ?? prefab.name;
                Sprite icon = IconOf(item) ?? IconOf(cost);
                AddPlant(info, offered, new PlantInfo
                {
                    Object = prefab, SharedName = name, Icon = icon,
                    CostItem = cost, CostAmount = costAmount, Source = costSource
                });
            }

            return info;
        }

        /// <summary>
        /// The first plant to claim an object name wins; later ones with the same name, or ones
        /// without an object, a cost or a positive amount, are dropped without an excluded entry.
        /// </summary>
        private static void AddPlant(ProduceInfo info, HashSet<string> taken, PlantInfo plant)
        {
            if (plant.Object == null || plant.CostItem == null || plant.CostAmount <= 0)
                return;
            if (!taken.Add(plant.Object.name))
                return;
            info.Plants.Add(plant);
        }

        /// <summary>
        /// The first requirement with a resource and an amount above zero that is not
        /// ignored, and its amount.
        /// </summary>
        private static GameObject FirstRequirement(Piece piece, out int amount)
        {
            // The amount stays 0 whenever null is returned, so callers can read it only together
            // with a non-null result.
            amount = 0;
            if (piece == null || piece.m_resources == null)
                return null;
            for (int i = 0; i < piece.m_resources.Length; i++)
            {
                Piece.Requirement req = piece.m_resources[i];
                if (req == null || req.m_resItem == null || req.m_amount <= 0
                    || IgnoredIngredients.IsIgnored(req))
                    continue;
                amount = req.m_amount;
                return req.m_resItem.gameObject;
            }
            return null;
        }

        /// <summary>
        /// The shared name is returned exactly as the item record holds it; an empty one counts as
        /// no name, so callers fall through to their next choice.
        /// </summary>
        private static string ItemNameOf(GameObject item)
        {
            if (item == null)
                return null;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                return null;
            string name = drop.m_itemData.m_shared.m_name;
            if (!string.IsNullOrEmpty(name))
                return name;
            return null;
        }

        /// <summary>
        /// The first icon is used; an item with an empty icon list gives null, so the callers can
        /// try their next source.
        /// </summary>
        private static Sprite IconOf(GameObject item)
        {
            if (item == null)
                return null;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                return null;
            Sprite[] icons = drop.m_itemData.m_shared.m_icons;
            if (icons == null || icons.Length == 0)
                return null;
            return icons[0];
        }

        /// <summary>
        /// The item must not be null, because this is called without a check; it counts as food
        /// when it is a Consumable with any food, stamina or eitr value above zero.
        /// </summary>
        private static bool IsFood(GameObject item)
        {
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                return false;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            return shared.m_itemType.ToString() == "Consumable"
                && (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
        }

        /// <summary>
        /// A null or empty text never matches.
        /// </summary>
        private static bool Contains(string text, string part)
        {
            return !string.IsNullOrEmpty(text) && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// One Plant prefab kept between the scan and the offering passes. A tree entry leaves
        /// Grown and Pick null; a non-tree entry has both set. A CostItem of null means no usable
        /// requirement and leads to the Wood fallback.
        /// </summary>
        private sealed class Sapling
        {
            public GameObject Prefab;
            public Plant Plant;
            public Piece Piece;
            public bool Tree;
            public GameObject Grown;
            public Pickable Pick;
            public GameObject CostItem;
            public int CostAmount;
        }
    }
}
