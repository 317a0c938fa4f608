// Stand-in for Valheim's ZDO (the saved, synced data of one network object), ZDOID (its id) and
// ZDOVars (well-known key hashes). Values live in per-type dictionaries keyed by the stable hash
// of the key name, so GetString("tag") and GetString(ZDOVars.s_tag) meet; every Set bumps
// DataRevision, which readers compare to notice changes.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);

    public long UserID;
    public uint ID;

    public ZDOID(long user, uint id)
    {
        UserID = user;
        ID = id;
    }

    public bool Equals(ZDOID o) { return UserID == o.UserID && ID == o.ID; }
    public override bool Equals(object o) { return o is ZDOID z && Equals(z); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public override string ToString() { return UserID + ":" + ID; }
}

public class ZDO
{
    public ZDOID m_uid;
    public bool m_persistent = true;
    public uint DataRevision;

    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();

    internal bool m_destroyed;

    internal ZDO(ZDOID uid, int prefab, Vector3 position)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
    }

    public int GetPrefab() { return m_prefab; }

    public Vector3 GetPosition() { return m_position; }
    public Quaternion GetRotation() { return m_rotation; }

    // Position and rotation follow the object (ZNetScene syncs them); they are not data changes.
    public void SetPosition(Vector3 p) { m_position = p; }
    public void SetRotation(Quaternion r) { m_rotation = r; }

    public long GetOwner() { return m_owner; }
    public bool HasOwner() { return m_owner != 0; }
    public bool IsOwner() { return m_owner != 0 && m_owner == ZDOMan.GetSessionID(); }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool IsValid() { return !m_destroyed; }

    private void Changed() { DataRevision++; }

    // --- strings
    public string GetString(string key, string defaultValue = "") { return GetString(key.GetStableHashCode(), defaultValue); }
    public string GetString(int key, string defaultValue = "") { return m_strings.TryGetValue(key, out string v) ? v : defaultValue; }
    public void Set(string key, string value) { Set(key.GetStableHashCode(), value); }
    public void Set(int key, string value) { m_strings[key] = value ?? ""; Changed(); }

    // --- ints and bools (a bool is an int 0/1, as a packed value would be)
    public void Set(int key, int value) { m_ints[key] = value; Changed(); }
    public bool GetBool(string key, bool defaultValue = false) { return GetBool(key.GetStableHashCode(), defaultValue); }
    public bool GetBool(int key, bool defaultValue = false) { return m_ints.TryGetValue(key, out int v) ? v != 0 : defaultValue; }
    public void Set(string key, bool value) { Set(key.GetStableHashCode(), value ? 1 : 0); }

    // --- longs
    public void Set(int key, long value) { m_longs[key] = value; Changed(); }

    // --- vectors
    public Vector3 GetVec3(int key, Vector3 defaultValue) { return m_vecs.TryGetValue(key, out Vector3 v) ? v : defaultValue; }
    public void Set(int key, Vector3 value) { m_vecs[key] = value; Changed(); }

    // --- byte arrays (kept as copies, like bytes sent over the wire)
    public byte[] GetByteArray(string key, byte[] defaultValue = null) { return GetByteArray(key.GetStableHashCode(), defaultValue); }
    public byte[] GetByteArray(int key, byte[] defaultValue = null) { return m_bytes.TryGetValue(key, out byte[] v) ? (byte[])v.Clone() : defaultValue; }
    public void Set(int key, byte[] value) { m_bytes[key] = value != null ? (byte[])value.Clone() : new byte[0]; Changed(); }

    public override string ToString()
    {
        return "ZDO " + m_uid + " prefab " + m_prefab + " at " + m_position.ToString("0.0") + " owner " + m_owner + " rev " + DataRevision;
    }

    // A copy for the world save (same id, values and position; no owner).
    internal ZDO Clone()
    {
        var z = new ZDO(m_uid, m_prefab, m_position);
        z.m_rotation = m_rotation;
        z.m_persistent = m_persistent;
        z.DataRevision = DataRevision;
        foreach (var kv in m_strings) z.m_strings[kv.Key] = kv.Value;
        foreach (var kv in m_ints) z.m_ints[kv.Key] = kv.Value;
        foreach (var kv in m_longs) z.m_longs[kv.Key] = kv.Value;
        foreach (var kv in m_vecs) z.m_vecs[kv.Key] = kv.Value;
        foreach (var kv in m_bytes) z.m_bytes[kv.Key] = (byte[])kv.Value.Clone();
        return z;
    }
}

// Hashes of the ZDO keys the game and the stand-ins share.
public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_liquidData = "LiquidData".GetStableHashCode();
}
