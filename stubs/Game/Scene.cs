// Stand-in for the game's networked scene: the prefab registry, network views bound to ZDOs, and name helpers.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;
    [NonSerialized] private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject.name).GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    [NonSerialized] public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    [NonSerialized] private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject go in m_prefabs)
            if (go != null) m_namedPrefabs[go.name.GetStableHashCode()] = go;
        if (ZDOMan.instance != null) ZDOMan.instance.m_onZDODestroyed += OnZDODestroyed;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => name != null ? GetPrefab(name.GetStableHashCode()) : null;
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView v = FindInstance(zdo);
        return v != null ? v.gameObject : null;
    }

    /// <summary>Destroys a networked object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView v = go.GetComponent<ZNetView>();
        ZDO zdo = v != null ? v.GetZDO() : null;
        if (zdo != null)
        {
            RemoveInstance(zdo);
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            if (zdo.IsValid()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>An area is ready once some time has passed since it was asked for (no streaming here).</summary>
    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance == null || ZoneSystem.instance.IsZoneLoaded(point);

    /// <summary>Objects whose ZDO was destroyed elsewhere leave the scene.</summary>
    private void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v))
        {
            m_instances.Remove(zdo);
            if (v != null) UnityEngine.Object.Destroy(v.gameObject);
        }
    }
}

public static partial class Utils
{
    /// <summary>The prefab name of an instance: the name without "(Clone)" and what follows.</summary>
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (i >= 0) name = name.Substring(0, i);
        int j = name.IndexOf(' ');
        return j >= 0 ? name.Substring(0, j) : name;
    }
}
