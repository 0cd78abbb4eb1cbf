// Stand-in for the game's network and persistence layer (ZNet, ZNetView, ZDO, ZDOID, ZDOMan,
// ZDOVars, ZNetScene, ZPackage), run as a single local server: a ZDO is a key/value store by hash
// key, ZDOMan keeps every ZDO by id (they outlive their views, as in an unloaded zone), network
// time advances with frame time, and a package is a plain binary buffer.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>The session: network time (seconds) advancing with frame time, and server flag.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private double m_netTime;

    protected virtual void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null)
        {
            new ZDOMan();
        }
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }

    protected virtual void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }

    /// <summary>Host API: sets the network time (e.g. to skip ahead while pieces are unloaded).</summary>
    public void SetNetTime(double seconds)
    {
        m_netTime = seconds;
    }
}

/// <summary>
/// Binds a GameObject to its ZDO: Awake creates a new ZDO at the object's position (making a
/// ZDOMan if there is none yet).
/// </summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    protected virtual void Awake()
    {
        if (ZDOMan.instance == null)
        {
            new ZDOMan();
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
    }

    protected virtual void OnDestroy()
    {
        m_zdo = null;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static ZDOID None => new ZDOID(0L, 0u);

    public bool Equals(ZDOID other)
    {
        return UserID == other.UserID && ID == other.ID;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && Equals(other);
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() ^ (int)ID;
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

/// <summary>A networked object's data: values by hash key, one store per value type.</summary>
public class ZDO
{
    public ZDOID m_uid;
    internal bool m_destroyed;

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
    }

    public bool IsValid()
    {
        return !m_destroyed;
    }

    public void Set(int hash, float value)
    {
        m_floats[hash] = value;
    }

    public void Set(int hash, int value)
    {
        m_ints[hash] = value;
    }

    public void Set(int hash, long value)
    {
        m_longs[hash] = value;
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        return m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
    }

    public bool HasFloat(int hash)
    {
        return m_floats.ContainsKey(hash);
    }
}

/// <summary>Keeps every ZDO of the session by id. Constructing one makes it the current instance.</summary>
public class ZDOMan
{
    public static ZDOMan instance;

    private readonly long m_sessionID;
    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID = 1L)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None)
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }
}

/// <summary>Common ZDO keys.</summary>
public static class ZDOVars
{
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
}

/// <summary>Prefabs by name, registered by the host.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    protected virtual void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            AddPrefab(prefab);
        }
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }

    /// <summary>Host API: registers a prefab under its object name.</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }
        if (!m_prefabs.Contains(prefab))
        {
            m_prefabs.Add(prefab);
        }
        m_namedPrefabs[prefab.name] = prefab;
    }

    public GameObject GetPrefab(string name)
    {
        if (name != null && m_namedPrefabs.TryGetValue(name, out GameObject prefab) && prefab != null)
        {
            return prefab;
        }
        return null;
    }
}

/// <summary>A binary buffer: values are read back in the order they were written.</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int value)
    {
        m_writer.Write(value);
    }

    public void Write(float value)
    {
        m_writer.Write(value);
    }

    public void Write(string value)
    {
        m_writer.Write(value ?? "");
    }

    public int ReadInt()
    {
        return m_reader.ReadInt32();
    }

    public float ReadSingle()
    {
        return m_reader.ReadSingle();
    }

    public string ReadString()
    {
        return m_reader.ReadString();
    }

    public byte[] GetArray()
    {
        return m_stream.ToArray();
    }
}
