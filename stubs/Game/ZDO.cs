// Stands in for the game's ZDO: a networked object's data, its values kept by the hash of their key, with its owner, prefab and place.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public enum ObjectType { Default }

    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;

    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    private ZDOExtraData.ConnectionType m_connectionType;
    private ZDOID m_connection = ZDOID.None;
    internal int m_sector = -1;

    internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    internal readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    internal readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    internal readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    internal readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    internal readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    internal readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();

    internal ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public uint DataRevision { get; private set; }

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        ZDOMan.instance?.UpdateSector(this);
    }

    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public ZDOExtraData.ConnectionType GetConnectionType() => m_connectionType;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connectionType == type ? m_connection : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType connectionType, ZDOID zid)
    {
        m_connectionType = connectionType;
        m_connection = zid;
        DataRevision++;
    }

    /// <summary>
    /// Every write here bumps DataRevision, even one that stores the value the key already holds;
    /// the game's ZDO counts only a write that changes the value.
    /// </summary>
    private void Put<T>(Dictionary<int, T> values, int hash, T value)
    {
        values[hash] = value;
        DataRevision++;
    }

    private static T Get<T>(Dictionary<int, T> values, int hash, T defaultValue) => values.TryGetValue(hash, out T value) ? value : defaultValue;

    public void Set(string name, float value) => Put(m_floats, name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(string name, Vector3 value) => Put(m_vec3, name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Put(m_vec3, hash, value);
    public void Set(int hash, Quaternion value) => Put(m_quats, hash, value);
    public void Set(string name, int value) => Put(m_ints, name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(m_ints, hash, value);
    public void Set(string name, bool value) => Put(m_ints, name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(string name, long value) => Put(m_longs, name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(string name, string value) => Put(m_strings, name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(m_strings, hash, value);
    public void Set(string name, byte[] bytes) => Put(m_byteArrays, name.GetStableHashCode(), bytes);
    public void Set(int hash, byte[] bytes) => Put(m_byteArrays, hash, bytes);
    public void Set(string name, ZDOID id) => Put(m_zdoids, name.GetStableHashCode(), id);

    public float GetFloat(string name, float defaultValue = 0f) => Get(m_floats, name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(m_vec3, hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(m_ints, name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(m_ints, name.GetStableHashCode(), defaultValue ? 1 : 0) != 0;
    public bool GetBool(int hash, bool defaultValue = false) => Get(m_ints, hash, defaultValue ? 1 : 0) != 0;
    public long GetLong(string name, long defaultValue = 0L) => Get(m_longs, name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(m_longs, hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(m_strings, name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(m_byteArrays, name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(m_byteArrays, hash, defaultValue);
    public ZDOID GetZDOID(string name) => Get(m_zdoids, name.GetStableHashCode(), ZDOID.None);
}
