// Stand-in for the game's assembly (assembly_valheim): the player, chests, wear and removal of
// pieces, wards, the camera, the pause menu and the HUD. Methods that ChestDecor patches keep the
// game's signatures and are never inlined.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour { }

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();

    public string m_playerName = "Player";
    public long m_playerID;
    /// <summary>What the crosshair is on; the host's "look" sets it.</summary>
    public GameObject m_hovering;
    public bool m_noPlacementCost;
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    void Awake() { s_players.Add(this); }
    void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerID) => s_players.Find(p => p.m_playerID == playerID);
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public GameObject GetHoverObject() => m_hovering;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        mode == RequirementMode.IsKnown ? m_knownRecipes.Contains(piece.m_name) : Have(piece.m_resources);

    /// <summary>
    /// Here discover and qualityLevel are ignored and each amount is checked as it stands, while
    /// the game raises the amounts it needs for higher quality levels.
    /// </summary>
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel) => Have(piece.m_resources);

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
    {
        foreach (var req in requirements)
            if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount, itemQuality);
    }

    bool Have(Piece.Requirement[] requirements)
    {
        foreach (var req in requirements)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// This AddItem stacks into one entry per item with no grid slots and no stack limit, while the
    /// game's inventory places items in a fixed grid and caps each stack at its maximum.
    /// </summary>
    public void AddItem(GameObject prefab, int amount)
    {
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        var item = m_inventory.Find(i => i.m_shared == shared);
        if (item == null) m_inventory.Add(item = new ItemDrop.ItemData { m_shared = shared, m_stack = 0, m_dropPrefab = prefab });
        item.m_stack += amount;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int taken = Mathf.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }
}

public class HitData
{
    public ZDOID m_attacker;

    public Character GetAttacker()
    {
        foreach (var c in Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
        {
            var view = c.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.GetZDO().m_uid.Equals(m_attacker)) return c;
        }
        return null;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public Vagon m_wagon;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    ZNetView m_nview;

    public enum PrivacySetting { Private, Public }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name) + "\n[E] Open";

    /// <summary>A private chest opens only for the player who built it.</summary>
    bool CheckAccess(long playerID) =>
        m_privacy == PrivacySetting.Public || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong("creator") == playerID);
}

/// <summary>A ward: inside its radius only its owner and the permitted players have access.</summary>
public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public long m_owner;
    public List<long> m_permitted = new List<long>();

    void Awake() { m_allAreas.Add(this); }
    void OnDestroy() { m_allAreas.Remove(this); }

    /// <summary>
    /// Here radius is the only extra argument in use; flash and wardCheck are ignored, and every
    /// ward counts as switched on, while the game checks only active wards and, with flash, makes
    /// the ward that refuses access flash.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (var area in m_allAreas)
            if (Vector3.Distance(area.transform.position, point) <= area.m_radius + radius && area.m_owner != me && !area.m_permitted.Contains(me))
                return false;
        return true;
    }
}

/// <summary>Wear of a piece: destroying or removing it drops the resources it was built from.</summary>
public class WearNTear : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false) { Remove(blockDrop); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Remove(long sender, bool blockDrop) { Remove(blockDrop); }

    void Remove(bool blockDrop)
    {
        var piece = GetComponent<Piece>();
        if (piece != null && !blockDrop)
            foreach (var req in piece.m_resources)
            {
                if (req.m_resItem == null || !req.m_recover) continue;
                var drop = Object.Instantiate(req.m_resItem.gameObject, transform.position + Vector3.up, Quaternion.identity);
                drop.GetComponent<ItemDrop>().m_itemData.m_stack = req.m_amount;
            }
        Object.Destroy(gameObject);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_height = 2f;
    public bool m_freeFly;

    void Awake() { instance = this; }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    /// <summary>Places the camera behind and above the local player, looking at them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        var eye = player.transform.position + Vector3.up * m_height;
        transform.position = eye - player.transform.forward * m_distance;
        transform.rotation = Quaternion.LookRotation(eye - transform.position);
    }
}

/// <summary>The pause menu: Escape opens it, or closes it while it is open.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    bool m_visible;

    void Awake() { instance = this; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (m_visible) Hide();
        else Show();
    }

    public void Show() { m_visible = true; Debug.Log("Menu: shown"); }
    public void Hide() { m_visible = false; }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }

    void Awake() { instance = this; }

    /// <summary>
    /// This method only logs the localized text and ignores amount, icon and silent, while the game
    /// shows the message on the HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool silent = false, bool useLocalization = true)
    {
        if (useLocalization && Localization.instance != null) text = Localization.instance.Localize(text);
        Debug.Log("Message (" + type + "): " + text);
    }
}

/// <summary>Replaces each $token that has a translation.</summary>
public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        foreach (var kv in m_translations) text = text.Replace("$" + kv.Key, kv.Value);
        return text;
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    void Awake() { instance = this; }
    public bool HasFocus() => m_focused;
}

public static class ZInput
{
    public static bool m_gamepadActive;
    public static bool IsGamepadActive() => m_gamepadActive;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_groundHeight;
    void Awake() { instance = this; }

    /// <summary>
    /// This stub always reports the same flat height and true, while the game samples the terrain
    /// at the point and can fail where no terrain is loaded.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height) { height = m_groundHeight; return true; }
}
