// Stand-in for the game's networked object data: ZDO, ZDOID, ZDOMan, ZDOVars, hashing and zone helpers.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // Deterministic 32-bit hash (two djb-style accumulators over alternating chars).
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
            {
                a = ((a << 5) + a) ^ s[i];
                if (i == s.Length - 1 || s[i + 1] == '\0') break;
                b = ((b << 5) + b) ^ s[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i o) => this == o;
    public override bool Equals(object o) => o is Vector2i v && this == v;
    public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_includeDistant;
    public SimulationDistance(int area, int distantArea, bool includeDistant) { m_area = area; m_distantArea = distantArea; m_includeDistant = includeDistant; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID o) => this == o;
    public override bool Equals(object o) => o is ZDOID z && this == z;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)(ID * 2654435761u);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_roomData = "roomData".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent { get; set; }
    int m_prefab;
    long m_owner;
    Vector3 m_position;
    internal bool m_valid = true;
    Dictionary<int, int> m_ints; Dictionary<int, float> m_floats; Dictionary<int, long> m_longs;
    Dictionary<int, string> m_strings;
    Dictionary<int, ZDOID> m_zdoids; Dictionary<int, byte[]> m_bytes;

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 p) => m_position = p;
    public void SetOwner(long owner) => m_owner = owner;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    public Vector2i GetSector() => ZDOMan.ZoneOf(m_position);

    void Put<T>(ref Dictionary<int, T> d, int k, T v) => (d ??= new Dictionary<int, T>())[k] = v;
    static T Get<T>(Dictionary<int, T> d, int k, T def) => d != null && d.TryGetValue(k, out T v) ? v : def;

    public void Set(int hash, int v) => Put(ref m_ints, hash, v);
    public void Set(int hash, float v) => Put(ref m_floats, hash, v);
    public void Set(int hash, bool v) => Put(ref m_ints, hash, v ? 1 : 0);
    public void Set(int hash, long v) => Put(ref m_longs, hash, v);
    public void Set(int hash, string v) => Put(ref m_strings, hash, v ?? "");
    public void Set(int hash, ZDOID v) => Put(ref m_zdoids, hash, v);
    public void Set(int hash, byte[] v) => Put(ref m_bytes, hash, v);
    public void Set(string key, int v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, float v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, bool v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, string v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, ZDOID v) => Set(key.GetStableHashCode(), v);

    public int GetInt(int hash, int def = 0) => Get(m_ints, hash, def);
    public float GetFloat(int hash, float def = 0f) => Get(m_floats, hash, def);
    public bool GetBool(int hash, bool def = false) => Get(m_ints, hash, def ? 1 : 0) != 0;
    public long GetLong(int hash, long def = 0L) => Get(m_longs, hash, def);
    public string GetString(int hash, string def = "") => Get(m_strings, hash, def);
    public ZDOID GetZDOID(int hash) => Get(m_zdoids, hash, ZDOID.None);
    public byte[] GetByteArray(int hash) => Get(m_bytes, hash, null);
    public bool GetByteArray(int hash, out byte[] value) { value = GetByteArray(hash); return value != null; }
    public int GetInt(string key, int def = 0) => GetInt(key.GetStableHashCode(), def);
    public float GetFloat(string key, float def = 0f) => GetFloat(key.GetStableHashCode(), def);
    public bool GetBool(string key, bool def = false) => GetBool(key.GetStableHashCode(), def);
    public string GetString(string key, string def = "") => GetString(key.GetStableHashCode(), def);
    public ZDOID GetZDOID(string key) => GetZDOID(key.GetStableHashCode());

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab;
}

public class ZDOMan
{
    public static ZDOMan instance;
    public Action<ZDO> m_onZDODestroyed;
    readonly long m_sessionID;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    // The 64 m zone grid, zones centred on multiples of 64.
    public static Vector2i ZoneOf(Vector3 p) => new Vector2i(Mathf.FloorToInt((p.x + 32f) / 64f), Mathf.FloorToInt((p.z + 32f) / 64f));

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var z = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        z.SetPrefab(prefabHash);
        z.SetOwner(m_sessionID);
        m_objects[z.m_uid] = z;
        return z;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objects.TryGetValue(id, out ZDO z) && z.m_valid ? z : null;

    public IEnumerable<ZDO> GetAllZDOs() => m_objects.Values;

    // Only the owner may destroy a ZDO (claim it first with SetOwner).
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid || !zdo.IsOwner() || !m_objects.Remove(zdo.m_uid)) return;
        zdo.m_valid = false;
        try { m_onZDODestroyed?.Invoke(zdo); }
        catch (Exception e) { System.Console.Error.WriteLine(e); }
    }

    public void FindSectorObjects(Vector2i sector, SimulationDistance dist, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
        => FindSectorObjects(sector, dist.m_area, dist.m_includeDistant ? dist.m_distantArea : 0, sectorObjects, distantSectorObjects);

    public void FindSectorObjects(Vector2i sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (ZDO z in m_objects.Values)
        {
            Vector2i s = z.GetSector();
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d <= area) sectorObjects.Add(z);
            else if (d <= distantArea && distantSectorObjects != null) distantSectorObjects.Add(z);
        }
    }
}
