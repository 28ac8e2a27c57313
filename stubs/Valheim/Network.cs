// Stand-in for the game's assembly (assembly_valheim): its network objects in one process.
// A ZDO is the saved data of one world object, a dictionary here; the local peer is the server.
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static readonly ZDOID None = new ZDOID(0L, 0u);
}

public static class ZDOVars
{
    public static readonly string s_playerID = "playerID";
}

public class ZDO
{
    readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    public ZDOID m_uid;
    long _owner;

    public void Set(string name, string value) { _values[name] = value; }
    public void Set(string name, long value) { _values[name] = value; }
    public void Set(string name, int value) { _values[name] = value; }
    public void Set(string name, float value) { _values[name] = value; }
    public string GetString(string name, string defaultValue = "") =>
        _values.TryGetValue(name, out var v) && v is string s ? s : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) =>
        _values.TryGetValue(name, out var v) && v is long l ? l : defaultValue;
    public long GetOwner() => _owner;
    public void SetOwner(long uid) { _owner = uid; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> _zdos = new Dictionary<ZDOID, ZDO>();
    uint _next;

    public ZDOMan() { instance = this; }

    public ZDO CreateNewZDO()
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++_next) };
        zdo.SetOwner(ZNet.GetUID());
        _zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => _zdos.TryGetValue(id, out var zdo) ? zdo : null;
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public bool m_ready = true;
    public bool IsReady() => m_ready;
}

public class ZNet
{
    public static ZNet instance;
    static long s_uid = 1L;
    public bool m_isServer = true;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZNet(long uid) { s_uid = uid; instance = this; }

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    /// <summary>
    /// This stub returns the local Time.time, while the game returns its network time, kept in step
    /// with the server.
    /// </summary>
    public double GetTimeSeconds() => Time.time;
}

/// <summary>Links a world object to its ZDO; a new object gets a new ZDO owned by this peer.</summary>
public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    void Awake()
    {
        if (m_zdo == null && ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO();
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.GetUID();
    public void ClaimOwnership() { m_zdo?.SetOwner(ZNet.GetUID()); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() { instance = this; }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);
}
