// The host's part, and no more: as the loader it puts the core plug-in and ChestDecor's Plugin on
// game objects with their config under BepInEx/config; as the game it sets up a small world (items,
// a recipe, a piece, a player-built chest, the local player, camera, menu and HUD); as the engine
// it runs frames and feeds input.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using ChestDecor.Bootstrap;
using KydlCore;
using UnityEngine;

namespace ChestDecor.Example
{
    /// <summary>
    /// The constructor builds the whole world in one pass; Program reads the public fields to find
    /// the chest, the player and the mod object.
    /// </summary>
    internal sealed class World
    {
        internal GameObject Chest, Core, Mod;
        internal Player Player;

        internal World(string root)
        {
            EngineLoop.Reset();
            // This must be set before Load, since a plug-in's constructor builds its .cfg path
            // from Paths.ConfigPath (root/BepInEx/config/<GUID>.cfg).
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            // The core plug-in is loaded ahead of ChestDecor, and each one is recorded in
            // Chainloader.PluginInfos under its GUID.
            Core = Load<CorePlugin>("KydlCore");
            Mod = Load<Plugin>("ChestDecor");
            new ZNet(1L);
            new ZDOMan();
            var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            var scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            // Item registers each prefab in both ObjectDB.m_items and ZNetScene.m_prefabs; the
            // last argument is the maximum stack size.
            var wood = Item(db, scene, "Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50);
            Item(db, scene, "Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999);
            var sword = Item(db, scene, "SwordBronze", "$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            // Every recipe costs only wood: 2 for the sword, 3 for the axe, 30 for the shield and
            // 1 for the hammer.
            Craft(db, sword, wood, 2);
            Craft(db, Item(db, scene, "AxeBronze", "$item_axe_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1), wood, 3);
            Craft(db, Item(db, scene, "ShieldWood", "$item_shield_wood", ItemDrop.ItemData.ItemType.Shield, 1), wood, 30);
            var hammer = Item(db, scene, "Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1);
            Craft(db, hammer, wood, 1);
            // The hammer's shared data points at this table, so the table's pieces are what the
            // hammer builds.
            var table = hammer.AddComponent<PieceTable>();
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            table.m_pieces.Add(BuildPiece("piece_bench", "$piece_bench", Piece.PieceCategory.Furniture, wood, 4));
            table.m_pieces.Add(BuildPiece("piece_groundtorch", "$piece_groundtorch", Piece.PieceCategory.Misc, wood, 2));
            // Index 1 is the ground torch added just above, which is the only piece given a
            // Fireplace.
            table.m_pieces[1].AddComponent<Fireplace>();
            // The pieces are added to the scene only after both of them are in the table.
            scene.m_prefabs.AddRange(table.m_pieces);
            var meat = Item(db, scene, "RawMeat", "$item_meat_raw", ItemDrop.ItemData.ItemType.Material, 20);
            var cooked = Item(db, scene, "CookedMeat", "$item_meat_cooked", ItemDrop.ItemData.ItemType.Consumable, 20);
            cooked.GetComponent<ItemDrop>().m_itemData.m_shared.m_food = 30f;
            var grill = new GameObject("piece_cookingstation").AddComponent<CookingStation>();
            grill.m_conversion.Add(new CookingStation.ItemConversion { m_from = meat.GetComponent<ItemDrop>(), m_to = cooked.GetComponent<ItemDrop>() });
            scene.m_prefabs.Add(grill.gameObject);
            var cone = Item(db, scene, "PineCone", "$item_pinecone", ItemDrop.ItemData.ItemType.Material, 50);
            var pine = new GameObject("Pine");
            pine.AddComponent<TreeBase>();
            // The sapling costs one pine cone and grows into "Pine". Pine itself is not registered
            // as a scene prefab.
            var sapling = BuildPiece("PineTree_Sapling", "$prop_pinetree_sapling", Piece.PieceCategory.Misc, cone, 1);
            sapling.AddComponent<Plant>().m_grownPrefabs = new[] { pine };
            scene.m_prefabs.Add(sapling);
            new GameObject("MessageHud").AddComponent<MessageHud>();
            new GameObject("Menu").AddComponent<Menu>();
            new GameObject("Chat").AddComponent<Chat>();
            new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            var cam = new GameObject("GameCamera") { tag = "MainCamera" };
            cam.AddComponent<Camera>();
            cam.AddComponent<GameCamera>();

            var playerGo = new GameObject("Player");
            playerGo.AddComponent<ZNetView>();
            // The player's id (42) is reused below as the chest's creator.
            Player = playerGo.AddComponent<Player>();
            Player.m_playerID = 42L;
            Player.m_playerName = "Tester";
            Player.transform.position = new Vector3(0f, 0f, -3f);
            Player.m_localPlayer = Player;
            Player.GetInventory().AddItem(wood, 20);
            // Recipes are known by their shown names; the axe's name is not added, so the axe
            // recipe stays unknown to the player.
            Player.m_knownRecipes.Add("$item_sword_bronze");
            Player.m_knownRecipes.Add("$item_shield_wood");
            Player.m_knownRecipes.Add("$item_hammer");
            Player.m_knownRecipes.Add("$piece_bench");
            Player.m_knownRecipes.Add("$piece_groundtorch");

            // The chest sits at the origin, three units in front of the player along z.
            Chest = new GameObject("piece_chest_wood");
            Chest.transform.position = Vector3.zero;
            var view = Chest.AddComponent<ZNetView>();
            // The chest's ZDO records the local player's id as its creator.
            view.GetZDO().Set("creator", Player.m_playerID);
            var piece = Chest.AddComponent<Piece>();
            piece.m_name = "$piece_chestwood";
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 10 } };
            Chest.AddComponent<WearNTear>();
            Chest.AddComponent<BoxCollider>();
            // The body's texture is brown on the left half and grey on the right; the lid uses one
            // colour for both halves.
            Model(Chest, "body", new Color32(120, 80, 40, 255), new Color32(90, 90, 100, 255));
            Model(Chest, "lid", new Color32(100, 70, 40, 255), new Color32(100, 70, 40, 255));
            Chest.AddComponent<Container>().m_name = "$piece_chestwood";
        }

        /// <summary>
        /// Each recipe is named "Recipe_" plus the item name and has a single wood requirement of
        /// the given amount.
        /// </summary>
        static void Craft(ObjectDB db, GameObject item, GameObject wood, int amount)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item.GetComponent<ItemDrop>();
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = amount } };
            db.m_recipes.Add(recipe);
        }

        /// <summary>
        /// The returned prefab is not registered anywhere; each caller adds it to the scene or to a
        /// table itself.
        /// </summary>
        static GameObject BuildPiece(string name, string shown, Piece.PieceCategory category, GameObject cost, int amount)
        {
            var go = new GameObject(name);
            var piece = go.AddComponent<Piece>();
            piece.m_name = shown;
            piece.m_category = category;
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = cost.GetComponent<ItemDrop>(), m_amount = amount } };
            Model(go, "model", new Color32(160, 120, 60, 255), new Color32(110, 80, 40, 255));
            return go;
        }

        /// <summary>
        /// AddComponent runs the plug-in's constructor, which reads its BepInPlugin attribute; a
        /// second load with the same GUID replaces the earlier entry.
        /// </summary>
        static GameObject Load<T>(string name) where T : BaseUnityPlugin
        {
            var go = new GameObject(name);
            var plugin = go.AddComponent<T>();
            Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return go;
        }

        /// <summary>
        /// Each item gets one blank sprite as its icon and a grey two-tone model.
        /// </summary>
        internal static GameObject Item(ObjectDB db, ZNetScene scene, string name, string shared, ItemDrop.ItemData.ItemType type, int stack)
        {
            var go = new GameObject(name);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = shared;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            drop.m_itemData.m_shared.m_icons = new[] { new Sprite() };
            Model(go, "model", new Color32(200, 200, 200, 255), new Color32(150, 150, 150, 255));
            db.m_items.Add(go);
            scene.m_prefabs.Add(go);
            return go;
        }

        /// <summary>A box mesh whose texture is two colours, left half and right half.</summary>
        static void Model(GameObject owner, string name, Color32 left, Color32 right)
        {
            var go = new GameObject(name);
            go.transform.SetParent(owner.transform, false);
            var mesh = new Mesh { name = name + "_mesh" };
            // The box is 1 wide, 0.8 high and 0.6 deep, with its base at y = 0. Only the front
            // face (z = -0.3) and the back face (z = 0.3) get triangles below, four triangles from
            // twelve indices.
            mesh.vertices = new[] { new Vector3(-0.5f, 0, -0.3f), new Vector3(0.5f, 0, -0.3f), new Vector3(0.5f, 0.8f, -0.3f), new Vector3(-0.5f, 0.8f, -0.3f),
                                    new Vector3(-0.5f, 0, 0.3f), new Vector3(0.5f, 0, 0.3f), new Vector3(0.5f, 0.8f, 0.3f), new Vector3(-0.5f, 0.8f, 0.3f) };
            // The front vertices map into u 0.1 to 0.4, the left half of the texture, and the back
            // vertices into u 0.6 to 0.9, the right half. The front therefore shows the left
            // colour and the back shows the right colour.
            mesh.uv = new[] { new Vector2(0.1f, 0.1f), new Vector2(0.4f, 0.1f), new Vector2(0.4f, 0.9f), new Vector2(0.1f, 0.9f),
                              new Vector2(0.6f, 0.1f), new Vector2(0.9f, 0.1f), new Vector2(0.9f, 0.9f), new Vector2(0.6f, 0.9f) };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7 };
            var pixels = new Color32[16 * 16];
            // i % 16 is the pixel's column: columns 0 to 7 take the left colour and columns 8 to
            // 15 the right. For example, pixel 20 is in column 4, so it takes the left colour.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = i % 16 < 8 ? left : right;
            var material = new Material(Shader.Find("Standard"), "_Color", "_MainTex") { name = name + "_mat" };
            material.SetTexture("_MainTex", new Texture2D(16, 16, pixels, true) { name = name + "_tex" });
            // A white tint leaves the texture's colours unchanged, so "show" prints #FFFFFF
            // followed by the two texture colours.
            material.SetColor("_Color", Color.white);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
    }
}
