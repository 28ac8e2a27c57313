// Stand-in for the game's assembly (assembly_valheim): items, recipes, pieces and the object
// database, with the fields ChestDecor reads. The host fills them as the game's prefabs would.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Each instance holds its own item data (Unity copies it on Instantiate); the shared data stays shared.</summary>
    void Awake() { m_itemData = (ItemData)m_itemData.MemberwiseCloneData(); }

    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize); }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public GameObject m_dropPrefab;
        internal object MemberwiseCloneData() => MemberwiseClone();

        /// <summary>
        /// Here the members are numbered in a row from zero, so casting to or from int need not
        /// give the game's values.
        /// </summary>
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization,
            Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Fish, Trinket
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public string m_ammoType = "";
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public PieceTable m_buildPieces;
        }
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category = PieceCategory.Misc;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }
}

public class Trader : MonoBehaviour
{
    public List<TradeItem> m_items = new List<TradeItem>();

    public class TradeItem
    {
        public string m_name = "";
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 1;
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
}

public class Plant : MonoBehaviour
{
    public string m_name = "";
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public class TreeBase : MonoBehaviour { }
public class Fireplace : MonoBehaviour { }
public class Incinerator : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Smelter : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
public class TeleportWorld : MonoBehaviour { }
public class Turret : MonoBehaviour { }
public class Door : MonoBehaviour { }
public class Bed : MonoBehaviour { }
