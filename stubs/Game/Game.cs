// Stand-in for the game's session (spawn, death and respawn) and for the way the game starts a world (GameHost, used by the host program).
using System;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    public bool m_respawnAfterDeath;
    public float m_respawnWait;
    public float m_respawnLoadDuration = 2f;
    [NonSerialized] private PlayerProfile m_playerProfile;
    [NonSerialized] private bool m_esperandoNascer;
    [NonSerialized] public Vector3 m_spawnPoint = new Vector3(0f, 30f, 0f);

    private void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(GameHost.PlayerName);
    }

    private void Start() => RequestRespawn(0f, false);

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void RequestRespawn(float delay, bool afterDeath)
    {
        m_respawnAfterDeath = afterDeath;
        Invoke("_RequestRespawn", delay);
    }

    private void _RequestRespawn()
    {
        m_respawnWait = 0f;
        m_esperandoNascer = true;
    }

    private void Update()
    {
        if (!m_esperandoNascer || Player.m_localPlayer != null) return;
        if (FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, Time.deltaTime))
        {
            m_esperandoNascer = false;
            SpawnPlayer(point);
        }
    }

    /// <summary>The player's own spawn point, once the area around it has loaded.</summary>
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        m_respawnWait += dt;
        usedLogoutPoint = false;
        point = m_spawnPoint;
        if (ZNet.instance != null) ZNet.instance.SetReferencePosition(point);
        return m_respawnWait > m_respawnLoadDuration && ZNetScene.instance.IsAreaReady(point);
    }

    private void SpawnPlayer(Vector3 point)
    {
        GameObject go = Instantiate(ZNetScene.instance.GetPrefab("Player"), point, Quaternion.identity);
        Player p = go.GetComponent<Player>();
        Player.m_localPlayer = p;
        p.m_playerName = m_playerProfile.GetName();
        m_playerProfile.LoadPlayerData(p);
        p.OnSpawned();
    }
}

/// <summary>What the game does when a world starts: its managers, the item database, the scene and the local player.</summary>
public static partial class GameHost
{
    public static string PlayerName = "Jogador";

    public static void Start(string worldName, string runDir, bool server = true)
    {
        SaveSystem.m_root = runDir;
        GameData.Load();
        ZNet.m_startAsServer = server;
        ZNet.m_world = worldName;
        GameObject main = new GameObject("_GameMain");
        UnityEngine.Object.DontDestroyOnLoad(main);
        main.AddComponent<ZNet>();
        main.AddComponent<EnvMan>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<MessageHud>();
        main.AddComponent<InventoryGui>();
        main.AddComponent<UITooltip>();
        main.AddComponent<InventoryGrid>();

        // The menu's item database wakes with the assets; the world's one then copies it, as when a world loads.
        ObjectDB menu = NovoDb("_MenuObjectDB", true);
        NovoDb("_ObjectDB", false).CopyOtherDB(menu);
        UnityEngine.Object.Destroy(menu.gameObject);

        GameObject scenego = new GameObject("_ZNetScene");
        scenego.SetActive(false);
        ZNetScene scene = scenego.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(GameData.Prefabs);
        scenego.SetActive(true);

        foreach (var (prefab, pos) in GameData.Locations) ZoneSystem.instance.PlaceLocation(prefab, pos);
        new GameObject("_Console").AddComponent<Console>();
        new GameObject("_Game").AddComponent<Game>();
        for (int i = 0; i < 100 && Player.m_localPlayer == null; i++) EngineLoop.Step(0.1f);
    }

    private static ObjectDB NovoDb(string name, bool assets)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        ObjectDB db = go.AddComponent<ObjectDB>();
        if (assets) { db.m_items.AddRange(GameData.Items); db.m_StatusEffects.AddRange(GameData.StatusEffects); }
        go.SetActive(true);
        return db;
    }

    /// <summary>A line typed in the game console.</summary>
    public static void Command(string line) => Console.instance.TryRunCommand(line);

    /// <summary>Lets the game run for that much game time.</summary>
    public static void Frames(float seconds) => EngineLoop.Run(seconds);
}
