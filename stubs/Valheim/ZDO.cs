// Stand-in for Valheim's shared object data: ZDOID (owner session + serial), ZDO (a networked
// object's values, keyed by stable name hashes), ZDOMan (this session's ZDOs), ZNetView (the
// component that gives a game object its ZDO) and ZDOVars (the hashes of the values the game writes).
// Values are held for real; there is no replication to other processes.
using System;
using System.Collections.Generic;
using UnityEngine;

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private Vector3 m_position;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public void SetPosition(Vector3 position) => m_position = position;

    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value ?? string.Empty;
    public void Set(int hash, Vector3 value) => m_vecs[hash] = value;

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetInt(int hash, out int value) => m_ints.TryGetValue(hash, out value);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vecs.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance;

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>The data of an object another session owns, under that session's id.</summary>
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position)
    {
        var zdo = new ZDO(uid, position);
        zdo.SetOwner(uid.UserID);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null) m_objectsByID.Remove(zdo.m_uid);
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>While set, new views get no ZDO (local-only copies such as previews and effects).</summary>
    public static bool m_forceDisableInit;
    /// <summary>While set, the next view takes this existing ZDO (an object another session created).</summary>
    public static ZDO m_initZDO;

    private ZDO m_zdo;

    private void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            return;
        }
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
    }

    /// <summary>
    /// The ZDO is dropped here whenever its owning view is destroyed; in Valheim, destroying or
    /// unloading the game object alone keeps the ZDO, which ZNetScene removes only when the object
    /// is destroyed through it.
    /// </summary>
    private void OnDestroy()
    {
        if (m_zdo != null && ZDOMan.instance != null && m_zdo.IsOwner()) ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
}

/// <summary>The hashes of the values a character's ZDO carries.</summary>
public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_shoulderItemVariant = "ShoulderItemVariant".GetStableHashCode();
    public static readonly int s_shoulderItemQuality = "ShoulderItemQuality".GetStableHashCode();
}
