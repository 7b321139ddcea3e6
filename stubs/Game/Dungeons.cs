// Stand-in for the game's dungeon assets: room prefabs and dungeon locations built from gamedata.txt.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public static partial class GameData
{
    /// <summary>How far above its entrance a dungeon's interior is built.</summary>
    public const float Interior = 5000f;

    private static Room.Theme Tema(Dictionary<string, string> f) => (Room.Theme)Enum.Parse(typeof(Room.Theme), S(f, "theme"));

    private static Transform Novo(string nome, Transform pai, Vector3 local)
    {
        Transform t = new GameObject(nome).transform;
        t.SetParent(pai, false);
        t.localPosition = local;
        return t;
    }

    /// <summary>A square floor whose top is at the parent's height (layer Default, so raycasts find it).</summary>
    private static void Chao(Transform pai, float lado)
    {
        BoxCollider c = Novo("floor", pai, Vector3.zero).gameObject.AddComponent<BoxCollider>();
        c.center = new Vector3(0f, -0.5f, 0f);
        c.size = new Vector3(lado, 1f, lado);
    }

    /// <summary>A copy of a networked prefab (made on first use) as a part of a bigger prefab.</summary>
    private static void Parte(string nome, Transform pai, Vector3 local, Action<GameObject> faz = null)
    {
        GameObject p = Find(nome);
        if (p == null) { p = Prefab(nome, typeof(ZNetView)); faz?.Invoke(p); }
        UnityEngine.Object.Instantiate(p, pai).transform.localPosition = local;
    }

    /// <summary>A room of a theme: a floor, a spawner of its creature and, optionally, a networked piece.</summary>
    private static void Sala(string name, Dictionary<string, string> f)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        Room room = go.AddComponent<Room>();
        room.m_theme = Tema(f);
        float lado = F(f, "size", 16f);
        Chao(go.transform, lado);
        string bicho = S(f, "spawn");
        Parte("Spawner_" + bicho, go.transform, new Vector3(lado / 4f, 0.5f, lado / 4f),
            p => p.AddComponent<CreatureSpawner>().m_creaturePrefab = Find(bicho));
        if (f.TryGetValue("piece", out string peca)) Parte(peca, go.transform, new Vector3(-lado / 4f, 0f, 0f));
        DungeonDB.s_rooms.Add(new DungeonDB.RoomData { m_name = name, m_theme = room.m_theme, m_prefab = new SoftReference<GameObject>(go) });
    }

    /// <summary>A dungeon location: an entrance teleport on the ground and, high above it, the interior
    /// (prefab "DG_name": ZNetView + DungeonGenerator) with the floor and teleport where one arrives.</summary>
    private static void Masmorra(string name, Dictionary<string, string> f)
    {
        GameObject dg = Prefab("DG_" + name, typeof(ZNetView), typeof(DungeonGenerator));
        dg.GetComponent<DungeonGenerator>().m_themes = Tema(f);
        Transform chegada = Novo("arrival", dg.transform, new Vector3(0f, 0f, 38f));
        Chao(chegada, 8f);
        chegada.gameObject.AddComponent<Teleport>();
        GameObject loc = Prefab(name);
        UnityEngine.Object.Instantiate(dg, loc.transform).transform.localPosition = new Vector3(0f, Interior, 0f);
        Teleport porta = Novo("entrance", loc.transform, new Vector3(0f, 0f, 2f)).gameObject.AddComponent<Teleport>();
        porta.m_targetPoint = loc.transform.GetChild(0).GetComponentInChildren<Teleport>(true);
        porta.m_targetPoint.m_targetPoint = porta;
        string[] at = S(f, "at").Split(',');
        Locations.Add((name, new Vector3(float.Parse(at[0], CultureInfo.InvariantCulture), 0f, float.Parse(at[1], CultureInfo.InvariantCulture))));
    }
}
