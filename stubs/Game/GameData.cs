// Stand-in for the game's assets: builds the item, creature and other prefabs from the plain data file gamedata.txt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public static partial class GameData
{
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<GameObject> Prefabs = new List<GameObject>();
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();
    /// <summary>Locations the world places at its start: prefab name and position.</summary>
    public static readonly List<(string prefab, Vector3 pos)> Locations = new List<(string, Vector3)>();
    private static GameObject s_root;

    /// <summary>Reads gamedata.txt (beside this assembly) once; each line is a kind, a name and key=value fields, tab-separated.</summary>
    public static void Load()
    {
        if (s_root != null) return;
        s_root = new GameObject("_Prefabs");
        s_root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_root);
        string path = Path.Combine(Path.GetDirectoryName(typeof(GameData).Assembly.Location), "gamedata.txt");
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string[] c = line.Split('\t');
            var f = new Dictionary<string, string>();
            for (int i = 2; i < c.Length; i++)
            {
                int eq = c[i].IndexOf('=');
                if (eq > 0) f[c[i].Substring(0, eq)] = c[i].Substring(eq + 1);
            }
            switch (c[0])
            {
                case "loc": Localization.instance.m_words[c[1]] = c.Length > 2 ? c[2] : c[1]; break;
                case "item": Items.Add(Item(c[1], f)); break;
                case "creature": Creature(c[1], f); break;
                case "status": StatusEffects.Add(new StatusEffect { name = c[1], m_name = S(f, "name", c[1]) }); break;
                case "child": Child(c[1], c[2], f); break;
                case "room": Sala(c[1], f); break;
                case "dungeon": Masmorra(c[1], f); break;
            }
        }
        Player();
        Prefab("Player_tombstone", typeof(ZNetView), typeof(TombStone));
    }

    private static string S(Dictionary<string, string> f, string k, string d = "") => f.TryGetValue(k, out string v) ? v : d;
    private static float F(Dictionary<string, string> f, string k, float d = 0f) =>
        f.TryGetValue(k, out string v) ? float.Parse(v, CultureInfo.InvariantCulture) : d;

    public static GameObject Prefab(string name, params Type[] components)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        foreach (Type t in components) go.AddComponent(t);
        Prefabs.Add(go);
        return go;
    }

    public static GameObject Find(string name) => Prefabs.Find(p => p.name == name);

    private static GameObject Item(string name, Dictionary<string, string> f)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(ItemDrop), typeof(Rigidbody));
        ItemDrop.ItemData d = go.GetComponent<ItemDrop>().m_itemData;
        ItemDrop.ItemData.SharedData s = d.m_shared;
        s.m_name = S(f, "name", name);
        s.m_description = S(f, "desc", "");
        s.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), S(f, "type", "Misc"));
        s.m_skillType = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), S(f, "skill", "None"));
        s.m_maxStackSize = (int)F(f, "stack", 1);
        s.m_weight = F(f, "weight", 1f);
        s.m_value = (int)F(f, "value");
        s.m_maxQuality = (int)F(f, "maxq", 1);
        s.m_useDurability = f.ContainsKey("dur");
        s.m_maxDurability = F(f, "dur", 100f);
        s.m_durabilityPerLevel = F(f, "durlvl", 50f);
        s.m_armor = F(f, "armor");
        s.m_armorPerLevel = F(f, "armorlvl");
        s.m_blockPower = F(f, "block");
        s.m_blockPowerPerLevel = F(f, "blocklvl");
        s.m_eitrRegenModifier = F(f, "eitrregen");
        s.m_attack.m_attackEitr = F(f, "eitr");
        s.m_damages = Dano(f, "");
        s.m_damagesPerLevel = Dano(f, "lvl");
        d.m_durability = s.m_maxDurability;
        switch (s.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
                Filho(go.transform, "attach_skin").gameObject.AddComponent<SkinnedMeshRenderer>();
                break;
            default:
                if (d.IsEquipable()) Filho(go.transform, "attach").gameObject.AddComponent<MeshRenderer>();
                break;
        }
        return go;
    }

    private static HitData.DamageTypes Dano(Dictionary<string, string> f, string suf) => new HitData.DamageTypes
    {
        m_damage = F(f, "damage" + suf), m_blunt = F(f, "blunt" + suf), m_slash = F(f, "slash" + suf), m_pierce = F(f, "pierce" + suf),
        m_fire = F(f, "fire" + suf), m_frost = F(f, "frost" + suf), m_lightning = F(f, "lightning" + suf),
        m_poison = F(f, "poison" + suf), m_spirit = F(f, "spirit" + suf),
    };

    private static void Creature(string name, Dictionary<string, string> f)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Rigidbody));
        Character c = (Character)go.AddComponent(S(f, "humanoid") == "1" ? typeof(Humanoid) : typeof(Character));
        go.AddComponent<MonsterAI>();
        c.m_name = S(f, "name", name);
        c.m_health = F(f, "hp", 10f);
        c.m_faction = (Character.Faction)Enum.Parse(typeof(Character.Faction), S(f, "faction", "ForestMonsters"));
        c.m_boss = S(f, "boss") == "1";
    }

    /// <summary>A child object under a prefab at a path ("a/b/c"), with the components the line names.</summary>
    private static void Child(string prefab, string path, Dictionary<string, string> f)
    {
        Transform t = Find(prefab).transform;
        foreach (string parte in path.Split('/')) t = Filho(t, parte);
        GameObject go = t.gameObject;
        if (f.TryGetValue("shader", out string shader))
        {
            go.AddComponent<ParticleSystem>();
            go.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find(shader));
        }
        if (S(f, "mesh") == "1") { go.AddComponent<MeshFilter>(); go.AddComponent<MeshRenderer>(); }
        if (S(f, "light") == "1") go.AddComponent<Light>();
        if (S(f, "collider") == "1") go.AddComponent<BoxCollider>();
    }

    private static Transform Filho(Transform pai, string nome)
    {
        Transform t = pai.Find(nome);
        if (t != null) return t;
        t = new GameObject(nome).transform;
        t.SetParent(pai, false);
        return t;
    }

    /// <summary>The player: a body with its skeleton, the bones the equipment hangs on.</summary>
    private static void Player()
    {
        GameObject go = Prefab("Player", typeof(ZNetView), typeof(Rigidbody), typeof(VisEquipment), typeof(Skills), typeof(global::Player));
        go.GetComponent<ZNetView>().m_persistent = false;
        Transform hips = Filho(Filho(Filho(go.transform, "Visual"), "Armature"), "Hips");
        Transform spine2 = Filho(Filho(Filho(hips, "Spine"), "Spine1"), "Spine2");
        Transform head = Filho(Filho(spine2, "Neck"), "Head");
        VisEquipment vis = go.GetComponent<VisEquipment>();
        vis.m_helmet = Filho(head, "Helmet_attach");
        vis.m_rightHand = Filho(Filho(Filho(Filho(spine2, "RightShoulder"), "RightArm"), "RightForeArm"), "RightHand");
        vis.m_leftHand = Filho(Filho(Filho(Filho(spine2, "LeftShoulder"), "LeftArm"), "LeftForeArm"), "LeftHand");
        foreach (string lado in new[] { "Left", "Right" }) Filho(Filho(hips, lado + "UpLeg"), lado + "Leg");
        go.GetComponent<global::Player>().m_health = 100f;
    }
}
