// Stand-in for the game Valheim (assembly assembly_valheim): its network objects in plain working
// form. A ZDO holds an object's synced values with data and owner revisions, a ZNetView gives its
// GameObject a ZDO on Awake, and ZNetScene keeps the prefabs by name and stable hash.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;

    public void Set(int hash, int value)
    {
        if (m_ints.TryGetValue(hash, out int old) && old == value) return;
        m_ints[hash] = value;
        DataRevision++;
    }

    public byte[] GetByteArray(int hash, byte[] defaultValue = null)
        => m_byteArrays.TryGetValue(hash, out byte[] value) ? value : defaultValue;

    public void Set(int hash, byte[] bytes)
    {
        m_byteArrays[hash] = bytes;
        DataRevision++;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    /// <summary>A new ZDO owned by this peer.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++) };
        zdo.SetPrefab(prefabHash);
        zdo.SetPosition(position);
        zdo.SetOwner(s_sessionID);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    /// <summary>Takes in a ZDO received from another peer.</summary>
    public void AddZDO(ZDO zdo) => m_objectsByID[zdo.m_uid] = zdo;

    public ZDO GetZDO(ZDOID id) => id == ZDOID.None || !m_objectsByID.TryGetValue(id, out ZDO zdo) ? null : zdo;
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;
    public bool m_persistent;
    public bool m_distant;
    private ZDO m_zdo;

    /// <summary>
    /// No ZDO while m_forceDisableInit is set; the init ZDO while m_useInitZDO is set; else a new
    /// ZDO owned by this peer, with the hash of the prefab's name.
    /// </summary>
    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_useInitZDO)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
    }

    public string GetPrefabName()
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
}

public class ZSyncTransform : MonoBehaviour { }

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    /// <summary>Objects farther than this from the local player are outside the active area.</summary>
    public float m_activeArea = 256f;

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    /// <summary>Instantiates the ZDO's prefab so that its ZNetView adopts that ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        ZNetView.m_useInitZDO = true;
        try
        {
            return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_useInitZDO = false;
            ZNetView.m_initZDO = null;
        }
    }

    /// <summary>
    /// This stub measures a fixed 256 m straight-line distance from the local player, and with no
    /// local player nothing counts as outside; Valheim instead compares the zone of the point with
    /// the zones around ZNet's reference position.
    /// </summary>
    public bool OutsideActiveArea(Vector3 point)
    {
        Player player = Player.m_localPlayer;
        return player != null && Vector3.Distance(point, player.transform.position) > m_activeArea;
    }
}
