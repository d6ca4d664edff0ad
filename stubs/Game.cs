// Stand-in for the game (Valheim's assembly, global namespace): the world's objects (ZDO), their manager,
// the scene that makes their instances, portals, chat and the local player, with only the members the
// plug-in, the other mods' stand-ins and the host call. Not the game: no network; what would be sent
// is recorded instead.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (FNV-1a over the UTF-16 units).</summary>
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
    public bool IsNone() => this == None;
}

public readonly record struct Vector2s(short x, short y);

/// <summary>Zones around a sector: area is how many zones out; the other two values are not read here.</summary>
public readonly record struct SimulationDistance(int area, int distantArea, bool includeDistant);

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType { Portal = 1 }
}

public class ZDO
{
    /// <summary>None once the ZDO is destroyed.</summary>
    public ZDOID m_uid;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public bool Persistent { get; set; }
    /// <summary>Whether the scene has made its instance.</summary>
    public bool Created { get; set; }

    public bool IsValid() => !m_uid.IsNone();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connections[type] = target;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private static readonly int[] s_portalPrefabs = { "portal_wood".GetStableHashCode(), "portal_stone".GetStableHashCode() };
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid;
    /// <summary>Recorded in place of the network.</summary>
    public readonly List<ZDOID> m_requested = new List<ZDOID>();
    public readonly List<ZDOID> m_forceSent = new List<ZDOID>();

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, ++m_nextUid), Persistent = true };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>Removes the ZDO and its instance from the world; the ZDO's id becomes None.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        ZNetScene.instance?.Destroy(zdo);
        m_objects.Remove(zdo.m_uid);
        zdo.m_uid = ZDOID.None;
    }

    public List<ZDO> GetAllZDOs() => new List<ZDO>(m_objects.Values);

    public List<ZDO> GetPortals() => GetAllZDOs().FindAll(z => Array.IndexOf(s_portalPrefabs, z.GetPrefab()) >= 0);

    /// <summary>Adds the ZDOs standing in the zones within distance.area of the sector.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (ZDO zdo in m_objects.Values)
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (Math.Abs(zone.x - sector.x) <= distance.area && Math.Abs(zone.y - sector.y) <= distance.area) sectorObjects.Add(zdo);
        }
    }

    public void RequestZDO(ZDOID id) => m_requested.Add(id);
    public void ForceSendZDO(ZDOID id) => m_forceSent.Add(id);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private void Awake() => instance = this;

    /// <summary>Zones are 64 m squares centred on multiples of 64.</summary>
    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((short)Math.Floor((point.x + 32f) / 64f), (short)Math.Floor((point.z + 32f) / 64f));
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;
    private void Awake() => instance = this;
    public bool IsServer() => m_isServer;
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private void Awake() => instance = this;

    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p.name.GetStableHashCode() == hash);

    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view.gameObject : null;

    /// <summary>One frame: makes the instance of every ZDO in the world that has none yet.</summary>
    public void Update()
    {
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (!zdo.Created) CreateObject(zdo);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        var go = new GameObject(GetPrefab(zdo.GetPrefab()).name);
        go.transform.position = zdo.GetPosition();
        ZNetView view = go.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        m_instances[zdo] = view;
        zdo.Created = true;
        return go;
    }

    public void Destroy(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view)) Destroy(view.gameObject);
        m_instances.Remove(zdo);
    }
}

public class TeleportWorld : MonoBehaviour
{
    /// <summary>The game lights or dims the portal here; this stand-in draws nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePortalStatus() { }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private void Awake() => instance = this;

    /// <summary>Links each unconnected portal with a partner of the same tag, both ways.</summary>
    public void ConnectPortals()
    {
        List<ZDO> portals = ZDOMan.instance.GetPortals();
        foreach (ZDO zdo in portals)
        {
            if (!zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()) continue;
            ZDO partner = FindRandomUnconnectedPortal(portals, zdo, zdo.GetString(ZDOVars.s_tag, string.Empty));
            if (partner == null) continue;
            SetConnection(zdo, partner.m_uid, true);
            SetConnection(partner, zdo.m_uid, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO FindRandomUnconnectedPortal(List<ZDO> portals, ZDO skip, string tag)
    {
        List<ZDO> candidates = portals.FindAll(p => p != skip && p.GetString(ZDOVars.s_tag, string.Empty) == tag &&
            p.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone());
        return candidates.Count == 0 ? null : candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetConnection(ZDO zdo, ZDOID target, bool sync) => zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
}

public class GuiInputField
{
    public string text = string.Empty;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public GuiInputField m_input;
    /// <summary>The lines posted to the chat, in place of sending them.</summary>
    public readonly List<string> m_posted = new List<string>();

    private void Awake()
    {
        instance = this;
        m_input = new GuiInputField();
    }

    /// <summary>Posts the typed line and empties the input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputText()
    {
        m_posted.Add(m_input.text);
        Console.WriteLine($"[聊天] {m_input.text}");
        m_input.text = string.Empty;
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");
}

public class ZPackage
{
}
