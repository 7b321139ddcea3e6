// Stand-in for the game's world: zones and locations, the day clock, dungeons built from rooms, creature spawners, teleports and the save folders.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    public class ZoneLocation { public string m_prefabName; }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance { get; private set; }
    [NonSerialized] public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    private void Awake() => instance = this;

    public static Vector2i GetZone(Vector3 point) => ZDOMan.ZoneOf(point);
    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * 64f, 0f, id.y * 64f);

    /// <summary>Every zone is loaded at once here (there is no streaming).</summary>
    public bool IsZoneLoaded(Vector3 point) => true;

    /// <summary>Places a location prefab in the world and records it.</summary>
    public GameObject PlaceLocation(string prefabName, Vector3 position)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null) return null;
        m_locationInstances[GetZone(position)] = new LocationInstance
        {
            m_location = new ZoneLocation { m_prefabName = prefabName }, m_position = position,
        };
        return Instantiate(prefab, position, Quaternion.identity);
    }
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }
    public long m_dayLengthSec = 1800;
    [NonSerialized] public double m_totalSeconds;

    private void Awake() => instance = this;
    private void Update() => m_totalSeconds += Time.deltaTime;

    public int GetDay() => (int)(m_totalSeconds / m_dayLengthSec);

    /// <summary>Lets world time pass at once (as sleeping does).</summary>
    public void SkipTime(double seconds) => m_totalSeconds += seconds;
}

public partial class Room : MonoBehaviour
{
    [Flags]
    public enum Theme
    {
        None = 0, Crypt = 1, SunkenCrypt = 2, Cave = 4, ForestCrypt = 8, GoblinCamp = 16, MeadowsVillage = 32, MeadowsFarm = 64,
        DvergerTown = 128, DvergerBoss = 256, ForestCryptHildir = 512, CaveHildir = 1024, PlainsFortHildir = 2048,
        AshRuins = 0x1000, AshFortress = 0x2000, NorthCave = 0x4000, NorthFort = 0x20000,
    }

    public Theme m_theme;
}

public partial class SoftReference<T> where T : UnityEngine.Object
{
    private readonly T m_asset;
    private int m_loads;
    public SoftReference(T asset) { m_asset = asset; }
    public void Load() => m_loads++;
    public void Release() => m_loads = Mathf.Max(0, m_loads - 1);
    public T Asset => m_loads > 0 ? m_asset : null;
}

public static partial class DungeonDB
{
    public class RoomData
    {
        public Room.Theme m_theme;
        public SoftReference<GameObject> m_prefab;
        public string m_name;
        public int Hash => m_name.GetStableHashCode();
    }

    public static readonly List<RoomData> s_rooms = new List<RoomData>();
    public static List<RoomData> GetRooms() => s_rooms;

    public static RoomData GetRoom(int hash) => s_rooms.Find(r => r.Hash == hash);
}

public partial class DungeonGenerator : MonoBehaviour
{
    [Serializable] public class DoorDef { public GameObject m_prefab; }

    public Room.Theme m_themes;
    public Vector3 m_zoneSize = new Vector3(64f, 64f, 64f);
    public int m_minRooms = 3, m_maxRooms = 6;
    public List<DoorDef> m_doorTypes = new List<DoorDef>();
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public DungeonDB.RoomData[] m_loadedRooms;
    [NonSerialized] private Vector3[] m_loadedPositions;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetByteArray(ZDOVars.s_roomData) != null) { Load(); LoadRoomPrefabsAsync(); }
        else if (m_nview.IsOwner()) Generate(new System.Random(transform.position.GetHashCode()).Next(), ZoneSystem.SpawnMode.Full);
    }

    /// <summary>Lays out rooms of its themes from the seed, saves the list to the ZDO and builds them.</summary>
    public void Generate(int seed, ZoneSystem.SpawnMode mode)
    {
        Clear();
        var candidatas = DungeonDB.GetRooms().FindAll(r => (r.m_theme & m_themes) != 0);
        if (candidatas.Count == 0) return;
        var rnd = new System.Random(seed);
        int n = rnd.Next(m_minRooms, m_maxRooms + 1);
        var salas = new List<DungeonDB.RoomData>();
        var posicoes = new List<Vector3>();
        float passo = Mathf.Max(8f, (Mathf.Min(m_zoneSize.x, m_zoneSize.z) - 8f) / 3f);
        var usadas = new HashSet<int>();
        for (int i = 0; i < n; i++)
        {
            int cel;
            do cel = rnd.Next(16); while (usadas.Contains(cel) && usadas.Count < 16);
            usadas.Add(cel);
            salas.Add(candidatas[rnd.Next(candidatas.Count)]);
            posicoes.Add(new Vector3((cel % 4 - 1.5f) * passo, 0f, (cel / 4 - 1.5f) * passo));
        }
        using (var ms = new MemoryStream())
        using (var w = new BinaryWriter(ms))
        {
            w.Write(salas.Count);
            for (int i = 0; i < salas.Count; i++)
            {
                w.Write(salas[i].Hash);
                w.Write(posicoes[i].x); w.Write(posicoes[i].y); w.Write(posicoes[i].z);
            }
            m_nview.GetZDO().Set(ZDOVars.s_roomData, ms.ToArray());
        }
        m_loadedRooms = salas.ToArray();
        m_loadedPositions = posicoes.ToArray();
        if (mode == ZoneSystem.SpawnMode.Full) LoadRoomPrefabsAsync();
    }

    /// <summary>Reads the room list saved in the ZDO.</summary>
    public void Load()
    {
        byte[] dados = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(ZDOVars.s_roomData) : null;
        if (dados == null) { m_loadedRooms = null; return; }
        using (var r = new BinaryReader(new MemoryStream(dados)))
        {
            int n = r.ReadInt32();
            var salas = new List<DungeonDB.RoomData>();
            var posicoes = new List<Vector3>();
            for (int i = 0; i < n; i++)
            {
                DungeonDB.RoomData sala = DungeonDB.GetRoom(r.ReadInt32());
                Vector3 p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                if (sala == null) continue;
                salas.Add(sala);
                posicoes.Add(p);
            }
            m_loadedRooms = salas.ToArray();
            m_loadedPositions = posicoes.ToArray();
        }
    }

    /// <summary>Builds the loaded rooms under the generator.</summary>
    public void LoadRoomPrefabsAsync()
    {
        if (m_loadedRooms == null) return;
        for (int i = 0; i < m_loadedRooms.Length; i++)
        {
            m_loadedRooms[i].m_prefab.Load();
            GameObject prefab = m_loadedRooms[i].m_prefab.Asset;
            GameObject sala = Instantiate(prefab, transform.position + m_loadedPositions[i], Quaternion.identity, transform);
            sala.name = prefab.name;
            m_loadedRooms[i].m_prefab.Release();
        }
    }

    /// <summary>Removes the rooms built under the generator.</summary>
    public void Clear()
    {
        foreach (Room sala in GetComponentsInChildren<Room>(true)) DestroyImmediate(sala.gameObject);
    }
}

public partial class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    [NonSerialized] private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Spawns its creature once, when the owner sees no creature spawned yet.</summary>
    private void Update()
    {
        if (m_creaturePrefab == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetBool("spawned", false)) return;
        zdo.Set("spawned", true);
        GameObject go = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) zdo.Set("spawn_id", nv.GetZDO().m_uid);
    }
}

public partial class Teleport : MonoBehaviour
{
    public Teleport m_targetPoint;
    public Vector3 GetTeleportPoint() => transform.position + transform.forward;
}

public static partial class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud, Legacy }
}

public static partial class SaveSystem
{
    /// <summary>The folder under which the game keeps its saves (set by the host).</summary>
    public static string m_root = Path.Combine(Environment.CurrentDirectory, "saves");

    public static string GetWorldsSaveRootPath(FileHelpers.FileSource source)
    {
        string dir = Path.Combine(m_root, "worlds");
        Directory.CreateDirectory(dir);
        return dir;
    }
}
