// Stand-in for the game's networked data objects (ZDO, ZDOID, ZDOMan, ZDOVars) and its stable
// string hash, written for this project. One process is the server; every ZDO lives in ZDOMan.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>Deterministic 32-bit FNV-1a hash over the string's UTF-16 code units.</summary>
    public static int GetStableHashCode(this string str)
    {
        // This stub's FNV-1a hash is not the game's own GetStableHashCode, which uses a different
        // formula, so the values it gives, the ZDOVars keys included, differ from the game's
        // hashes for the same strings.
        if (str == null) return 0;
        uint hash = 2166136261u;
        foreach (char c in str)
        {
            hash ^= c;
            hash *= 16777619u;
        }
        return (int)hash;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;
    public uint ID => m_id;

    public bool IsNone() => m_userID == 0L && m_id == 0u;

    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => m_userID.GetHashCode() ^ ((int)m_id * 486187739);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => m_userID + ":" + m_id;
}

/// <summary>Hashes of ZDO keys the game itself uses.</summary>
public static class ZDOVars
{
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

/// <summary>
/// One networked object's data: identity, prefab, transform, owner and typed key/value pairs
/// stored by the stable hash of the key.
/// </summary>
public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid = ZDOID.None;

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    private readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();

    /// <summary>True once an object was created for this ZDO in this session.</summary>
    internal bool m_created;

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    public ZDO() { }

    // Identity, prefab, transform, owner

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; }
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) { m_owner = uid; }
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZNet.GetUID();

    // Setters by key name

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] bytes) => Set(name.GetStableHashCode(), bytes);
    public void Set(string name, ZDOID id) => Set(name.GetStableHashCode(), id);

    // Setters by key hash

    public void Set(int hash, float value) { m_floats[hash] = value; }
    public void Set(int hash, Vector3 value) { m_vec3[hash] = value; }
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; }
    public void Set(int hash, int value) { m_ints[hash] = value; }
    public void Set(int hash, long value) { m_longs[hash] = value; }
    public void Set(int hash, bool value) { m_ints[hash] = value ? 1 : 0; }
    public void Set(int hash, string value) { m_strings[hash] = value ?? ""; }
    public void Set(int hash, byte[] bytes) { m_byteArrays[hash] = bytes; }
    public void Set(int hash, ZDOID id) { m_zdoids[hash] = id; }

    // Getters by key name

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    // Getters by key hash

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out var v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out var v) ? v : defaultValue;
    public ZDOID GetZDOID(int hash) => m_zdoids.TryGetValue(hash, out var v) ? v : ZDOID.None;

    // Removal

    public bool RemoveFloat(string name) => m_floats.Remove(name.GetStableHashCode());
    public bool RemoveVec3(string name) => m_vec3.Remove(name.GetStableHashCode());
    public bool RemoveQuaternion(string name) => m_quats.Remove(name.GetStableHashCode());
    public bool RemoveInt(string name) => m_ints.Remove(name.GetStableHashCode());
    public bool RemoveLong(string name) => m_longs.Remove(name.GetStableHashCode());
    public bool RemoveString(string name) => m_strings.Remove(name.GetStableHashCode());
    public bool RemoveByteArray(string name) => m_byteArrays.Remove(name.GetStableHashCode());
    public bool RemoveZDOID(string name) => m_zdoids.Remove(name.GetStableHashCode());

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab;

    // Serialisation for the world file

    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write((int)Type);
        pkg.Write(m_floats.Count);
        foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vec3.Count);
        foreach (var kv in m_vec3) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_quats.Count);
        foreach (var kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count);
        foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count);
        foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count);
        foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_byteArrays.Count);
        foreach (var kv in m_byteArrays) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_zdoids.Count);
        foreach (var kv in m_zdoids) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    internal static ZDO Load(ZPackage pkg)
    {
        var zdo = new ZDO();
        zdo.m_uid = pkg.ReadZDOID();
        zdo.m_prefab = pkg.ReadInt();
        zdo.m_position = pkg.ReadVector3();
        zdo.m_rotation = pkg.ReadQuaternion();
        zdo.Persistent = pkg.ReadBool();
        zdo.Distant = pkg.ReadBool();
        zdo.Type = (ObjectType)pkg.ReadInt();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_vec3[pkg.ReadInt()] = pkg.ReadVector3();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_quats[pkg.ReadInt()] = pkg.ReadQuaternion();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_strings[pkg.ReadInt()] = pkg.ReadString();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_byteArrays[pkg.ReadInt()] = pkg.ReadByteArray();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_zdoids[pkg.ReadInt()] = pkg.ReadZDOID();
        return zdo;
    }
}

/// <summary>Holds every ZDO of the world, loaded objects and saved unloaded ones alike.</summary>
public class ZDOMan
{
    public static ZDOMan instance { get; private set; }

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    static ZDOMan() { Engine.Resetting += () => instance = null; }

    public ZDOMan()
    {
        instance = this;
    }

    public long GetMyID() => ZNet.GetUID();

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(GetMyID(), m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(GetMyID(), m_nextUid++);
        var zdo = new ZDO { m_uid = id };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(GetMyID());
        m_objectsByID[id] = zdo;
        return zdo;
    }

    /// <summary>Destroys a ZDO: every peer's scene hears of it first (OnZDODestroyed), then it is gone.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.TryGetValue(zdo.m_uid, out var known) || known != zdo) return;
        if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
        m_objectsByID.Remove(zdo.m_uid);
    }

    /// <summary>Every known ZDO (host use; a copy).</summary>
    public List<ZDO> GetAllZDOs() => new List<ZDO>(m_objectsByID.Values);

    internal int Count => m_objectsByID.Count;

    /// <summary>Removes a ZDO without telling the scene (an unloaded temporary object).</summary>
    internal void RemoveZDO(ZDO zdo)
    {
        if (zdo != null && m_objectsByID.TryGetValue(zdo.m_uid, out var known) && known == zdo)
            m_objectsByID.Remove(zdo.m_uid);
    }

    /// <summary>Adds a ZDO read from the world file; this server takes ownership.</summary>
    internal void AddLoaded(ZDO zdo)
    {
        zdo.SetOwner(GetMyID());
        zdo.m_created = false;
        m_objectsByID[zdo.m_uid] = zdo;
        if (zdo.m_uid.UserID == GetMyID() && zdo.m_uid.ID >= m_nextUid) m_nextUid = zdo.m_uid.ID + 1;
    }
}
