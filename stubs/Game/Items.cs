// Stand-in for the game's items: item data, dropped items, the inventory, the item database and damage.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_questItem;
            public bool m_teleportable = true;
            public float m_food, m_foodStamina, m_foodEitr, m_foodRegen, m_foodBurnTime;
            public StatusEffect m_consumeStatusEffect;
            public int m_maxQuality = 1;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public float m_eitrRegenModifier;
            public bool m_useDurability;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_armor, m_armorPerLevel;
            public float m_blockPower, m_blockPowerPerLevel;
            public Attack m_attack = new Attack();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return c;
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon
                || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType == ItemType.Shield || m_shared.m_itemType == ItemType.Helmet
            || m_shared.m_itemType == ItemType.Chest || m_shared.m_itemType == ItemType.Legs || m_shared.m_itemType == ItemType.Shoulder
            || m_shared.m_itemType == ItemType.Utility || m_shared.m_itemType == ItemType.Tool;

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        /// <summary>
        /// worldLevel is ignored in this stub, so only quality raises the damages, whereas the
        /// game's method also raises them with the world level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes d = m_shared.m_damages;
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            return d;
        }

        public float GetArmor() => GetArmor(m_quality, m_worldLevel);
        /// <summary>
        /// worldLevel is ignored here as well, so armor grows only with quality, unlike the game,
        /// which adds a world-level bonus.
        /// </summary>
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public float GetBlockPower(float skillFactor) => GetBlockPower(m_quality, m_worldLevel) * (1f + skillFactor);
        public float GetBlockPower(int quality, float worldLevel) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);

        /// <summary>
        /// Labels here are fixed Portuguese text and showInfo is ignored, while the game's tooltip
        /// builds its lines from $ localization tokens.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showInfo = true)
        {
            Localization l = Localization.instance;
            SharedData s = item.m_shared;
            StringBuilder sb = new StringBuilder(l.Localize(s.m_description));
            sb.Append("\n");
            if (s.m_maxQuality > 1 && !crafting) sb.Append("\nQualidade: ").Append(qualityLevel);
            if (s.m_useDurability)
                sb.Append("\nDurabilidade: ").Append(Mathf.RoundToInt(item.m_durability)).Append('/').Append(Mathf.RoundToInt(item.GetMaxDurability(qualityLevel)));
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (s.m_maxStackSize > 1) sb.Append("\nPilha: ").Append(stack).Append('/').Append(s.m_maxStackSize);
            sb.Append("\nPeso: ").Append((s.m_weight * stack).ToString("0.0", CultureInfo.InvariantCulture));
            if (item.IsWeapon()) sb.Append("\nDano: ").Append(item.GetDamage(qualityLevel, worldLevel).GetTotalDamage().ToString("0", CultureInfo.InvariantCulture));
            if (s.m_armor > 0f) sb.Append("\nArmadura: ").Append(item.GetArmor(qualityLevel, worldLevel).ToString("0", CultureInfo.InvariantCulture));
            if (s.m_blockPower > 0f) sb.Append("\nBloqueio: ").Append(item.GetBlockPower(qualityLevel, worldLevel).ToString("0", CultureInfo.InvariantCulture));
            if (s.m_attack != null && s.m_attack.m_attackEitr > 0f) sb.Append("\nEitr: ").Append(s.m_attack.m_attackEitr.ToString("0", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }

    public ItemData m_itemData = new ItemData();
    [NonSerialized] public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject.name));
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetInt("quality", 0) > 0) Load();
        else if (m_nview.IsOwner()) Save();
    }

    /// <summary>
    /// Crafter ID, crafter name and world level are not written here, unlike the game's item drop,
    /// so a Load after Save leaves them at the prefab's values.
    /// </summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO z = m_nview.GetZDO();
        z.Set("stack", m_itemData.m_stack);
        z.Set("quality", m_itemData.m_quality);
        z.Set("variant", m_itemData.m_variant);
        z.Set("durability", m_itemData.m_durability);
        z.Set("dataCount", m_itemData.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> kv in m_itemData.m_customData)
        {
            z.Set("data_" + i, kv.Key);
            z.Set("data__" + i, kv.Value);
            i++;
        }
    }

    public void Load()
    {
        ZDO z = m_nview.GetZDO();
        m_itemData.m_stack = z.GetInt("stack", m_itemData.m_stack);
        m_itemData.m_quality = z.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_variant = z.GetInt("variant", m_itemData.m_variant);
        m_itemData.m_durability = z.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_customData.Clear();
        int n = z.GetInt("dataCount", 0);
        for (int i = 0; i < n; i++) m_itemData.m_customData[z.GetString("data_" + i, "")] = z.GetString("data__" + i, "");
    }

    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name);

    /// <summary>Drops a copy of an item in the world (the game's own way of putting an item on the ground).</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop d = go.GetComponent<ItemDrop>();
        d.m_itemData = item.Clone();
        d.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) d.m_itemData.m_stack = amount;
        d.Save();
        return d;
    }
}

public partial class StatusEffect
{
    public string name = "";
    public string m_name = "";
    public int NameHash() => name.GetStableHashCode();
}

public partial class Localization
{
    public static Localization instance { get; } = new Localization();
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    /// <summary>Replaces each $token by its word; a token without a word keeps its name without the '$'.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text ?? "";
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '$') { sb.Append(text[i]); continue; }
            int j = i + 1;
            while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
            string token = text.Substring(i + 1, j - i - 1);
            sb.Append(m_words.TryGetValue(token, out string w) ? w : token);
            i = j - 1;
        }
        return sb.ToString();
    }
}

public partial class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public string m_name;
    public int m_width, m_height;

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public int CountItems(string name, int quality = -1)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name && (quality < 0 || it.m_quality == quality)) n += it.m_stack;
        return n;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool isNew = false)
        => Add(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1));

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp = false, bool noStack = false, bool keepQuality = false)
        => Add(name, stack, quality, variant, crafterID, crafterName, position);

    private ItemDrop.ItemData Add(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_shared = drop.m_itemData.m_shared;
        item.m_dropPrefab = prefab;
        item.m_customData = new Dictionary<string, string>();
        item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_durability = item.GetMaxDurability();
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        if (position.x >= 0 && GetItemAt(position.x, position.y) == null)
        {
            item.m_gridPos = position;
            m_inventory.Add(item);
            return item;
        }
        return AddItem(item) ? item : null;
    }

    /// <summary>Adds an item, filling existing stacks first, then the first free slot; false when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int resto = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
            foreach (ItemDrop.ItemData it in m_inventory)
            {
                if (resto <= 0) break;
                if (it == item || it.m_shared.m_name != item.m_shared.m_name || it.m_quality != item.m_quality) continue;
                int cabe = Mathf.Min(resto, it.m_shared.m_maxStackSize - it.m_stack);
                it.m_stack += cabe;
                resto -= cabe;
            }
        if (resto <= 0) return true;
        Vector2i livre = FindEmptySlot();
        if (livre.x < 0)
        {
            item.m_stack = resto;
            return false;
        }
        item.m_stack = resto;
        item.m_gridPos = livre;
        m_inventory.Add(item);
        return true;
    }

    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        return m_inventory.Remove(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveAll() => m_inventory.Clear();

    /// <summary>
    /// No format version, world level or picked-up flag is written here, unlike the game's
    /// inventory data.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            pkg.Write(it.m_dropPrefab != null ? it.m_dropPrefab.name : "");
            pkg.Write(it.m_stack);
            pkg.Write(it.m_durability);
            pkg.Write(it.m_gridPos);
            pkg.Write(it.m_equipped);
            pkg.Write(it.m_quality);
            pkg.Write(it.m_variant);
            pkg.Write(it.m_crafterID);
            pkg.Write(it.m_crafterName ?? "");
            pkg.Write(it.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in it.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float dur = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt();
            long crafter = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var data = new Dictionary<string, string>();
            int k = pkg.ReadInt();
            for (int j = 0; j < k; j++) data[pkg.ReadString()] = pkg.ReadString();
            ItemDrop.ItemData it = AddItem(name, stack, quality, variant, crafter, crafterName, pos);
            if (it == null) continue;
            it.m_durability = dur;
            it.m_equipped = equipped;
            it.m_customData = data;
        }
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    [NonSerialized] public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items)
            if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
    }

    /// <summary>Takes the items and effects of another database (the game does this when a world loads).</summary>
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) => name != null ? GetItemPrefab(name.GetStableHashCode()) : null;
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash);
}

public partial class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes o, int times = 1)
        {
            m_damage += o.m_damage * times; m_blunt += o.m_blunt * times; m_slash += o.m_slash * times; m_pierce += o.m_pierce * times;
            m_chop += o.m_chop * times; m_pickaxe += o.m_pickaxe * times; m_fire += o.m_fire * times; m_frost += o.m_frost * times;
            m_lightning += o.m_lightning * times; m_poison += o.m_poison * times; m_spirit += o.m_spirit * times;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void SetAttacker(Character attacker) => m_attacker = attacker != null && attacker.m_nview != null && attacker.m_nview.IsValid() ? attacker.m_nview.GetZDO().m_uid : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker == ZDOID.None || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}
