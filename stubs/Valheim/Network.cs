// Stand-in for Valheim's network layer in single player: ZDOID, ZDO (prefab hash, position, owner,
// typed values), ZDOMan (the world's ZDOs, which outlive a logout), ZNet (this machine is the
// server), ZNetView (an object's ZDO) and ZNetScene (prefabs by name and hash; objects for the
// saved ZDOs within 150 m of the player are created, those beyond are unloaded and keep their ZDO).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ZNetScene.Update hands a saved ZDO to the new object through the static ZNetView.s_initZDO, set
/// just around Instantiate, so ZNetView.Awake adopts it instead of making one. A ZNetView that
/// wakes while it is null, with a ZDOMan present, gets a fresh ZDO owned by the session. ZDOs sit
/// in the static s_zdos list, so ZDOMan.ResetWorld clears the world and a new ZDOMan does not.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object? obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => $"{UserID}:{ID}";
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly int m_prefab;
    private Vector3 m_position;
    private long m_owner;
    internal bool m_removed;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    internal ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
        m_owner = owner;
    }

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    internal void SetPosition(Vector3 position) => m_position = position;

    public bool IsValid() => !m_removed;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool HasOwner() => m_owner != 0L;
    public void SetOwner(long uid) => m_owner = uid;

    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_strings[hash] = value;

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string? v) ? v : defaultValue;
}

/// <summary>A remote peer; single player has none.</summary>
public class ZDOPeer
{
    public Vector3 m_refPos;
}

public class ZDOMan
{
    public static ZDOMan? instance;
    /// <summary>The world's objects; they are saved with it and survive a logout.</summary>
    internal static readonly List<ZDO> s_zdos = new List<ZDO>();
    internal static long s_sessionID;
    private static uint s_nextID;
    private readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();

    public static long GetSessionID() => s_sessionID;

    public ZDO? GetZDO(ZDOID id) => id.IsNone() ? null : s_zdos.Find(z => z.m_uid == id);

    /// <summary>Adds the ZDOs of that prefab from index on; true once the list has been walked to its end.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        for (; index < s_zdos.Count; index++)
        {
            if (s_zdos[index].GetPrefab() == hash) zdos.Add(s_zdos[index]);
        }
        return true;
    }

    public void Update(float dt)
    {
        foreach (ZDOPeer peer in m_peers)
        {
            CreateSyncList(peer, new List<ZDO>());
        }
    }

    /// <summary>The ZDOs that a peer is sent: those in the area around it.</summary>
    private void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        foreach (ZDO zdo in s_zdos)
        {
            if (Vector3.Distance(zdo.GetPosition(), peer.m_refPos) <= ZNetScene.ActiveDistance) toSync.Add(zdo);
        }
    }

    internal ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, ++s_nextID), prefabHash, position, s_sessionID);
        s_zdos.Add(zdo);
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo)
    {
        zdo.m_removed = true;
        s_zdos.Remove(zdo);
    }

    internal static void ResetWorld(long sessionID)
    {
        s_zdos.Clear();
        s_nextID = 0;
        s_sessionID = sessionID;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet? instance;

    /// <summary>
    /// Fixed to true. The game's ZNet answers by whether this machine hosts the world, so paths
    /// meant only for clients never run here.
    /// </summary>
    public bool IsServer() => true;

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
    }

    private void Update()
    {
        ZDOMan.instance?.Update(Time.deltaTime);
    }

    private void OnDestroy()
    {
        ZDOMan.instance = null;
        instance = null;
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The saved ZDO that ZNetScene hands to the object it is loading.</summary>
    internal static ZDO? s_initZDO;
    public bool m_persistent;
    [NonSerialized] private ZDO? m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = s_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        s_initZDO = null;
        ZNetScene.instance?.m_instances.Add(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.m_instances.Remove(m_zdo);
    }

    public ZDO? GetZDO() => m_zdo;

    internal void ResetZDO() => m_zdo = null;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }
}

public class ZNetScene : MonoBehaviour
{
    internal const float ActiveDistance = 150f;
    public static ZNetScene? instance;
    /// <summary>The game's prefabs by the stable hash of their name.</summary>
    private static readonly Dictionary<int, GameObject> s_prefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    internal static void AddPrefab(GameObject prefab) => s_prefabs[prefab.name.GetStableHashCode()] = prefab;

    internal static GameObject? FindPrefab(int hash) => s_prefabs.TryGetValue(hash, out GameObject? prefab) ? prefab : null;

    internal static void ClearPrefabs() => s_prefabs.Clear();

    public GameObject? GetPrefab(string name) => FindPrefab(name.GetStableHashCode());

    public GameObject? GetPrefab(int hash) => FindPrefab(hash);

    /// <summary>Removes the object and its ZDO from the world.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() is ZDO zdo)
        {
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        Player? player = Player.m_localPlayer;
        if (player == null || ZDOMan.instance == null) return;
        Vector3 center = player.transform.position;
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            Vector3 at = pair.Value.transform.position;
            pair.Key.SetPosition(at);
            if (FlatDistance(at, center) <= ActiveDistance) continue;
            m_instances.Remove(pair.Key);
            pair.Value.ResetZDO();
            UnityEngine.Object.DestroyImmediate(pair.Value.gameObject);
        }
        foreach (ZDO zdo in ZDOMan.s_zdos.ToArray())
        {
            if (m_instances.ContainsKey(zdo) || FlatDistance(zdo.GetPosition(), center) > ActiveDistance) continue;
            GameObject? prefab = FindPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.s_initZDO = zdo;
            UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
            ZNetView.s_initZDO = null;
        }
    }

    private void OnDestroy()
    {
        instance = null;
    }

    private static float FlatDistance(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
}
