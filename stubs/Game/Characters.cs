// Stand-in for the game's creatures and players: health, damage, death, equipment, skills, attacks and AI sides.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Rigidbody m_body;
    protected bool m_dead;
    [NonSerialized] public HitData m_lastHit;
    [NonSerialized] public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_characters.Add(this);
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) <= 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_maxHealth, m_health);
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        }
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public float GetMaxHealth() => Zdo != null ? Zdo.GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;

    public void SetMaxHealth(float health)
    {
        if (Zdo != null) Zdo.Set(ZDOVars.s_maxHealth, health); else m_health = health;
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealth() => Zdo != null ? Zdo.GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    public void SetHealth(float health) { if (Zdo != null) Zdo.Set(ZDOVars.s_health, Mathf.Min(health, GetMaxHealth())); }
    /// <summary>
    /// showText is ignored here; in the game, true shows the healed amount as floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true) { if (!m_dead && hp > 0f) SetHealth(GetHealth() + hp); }

    public void SetLevel(int level) => Zdo?.Set(ZDOVars.s_level, level);
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    public bool IsTamed() => Zdo != null && Zdo.GetBool(ZDOVars.s_tamed, false);

    /// <summary>A hit reaches the owner of the creature through its damage RPC, as in the game.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // Calls RPC_Damage directly on this peer instead of sending the damage RPC to the
        // creature's owner, as the game does. A hit dealt on a peer that doesn't own the creature
        // is then dropped by the owner check in RPC_Damage.
        RPC_Damage(ZRoutedRpc.instance != null ? ZRoutedRpc.instance.m_id : 0L, hit);
    }

    protected virtual void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || !m_nview.IsOwner() || IsGodMode()) return;
        m_lastHit = hit;
        if (hit.m_statusEffectHash != 0 && ObjectDB.instance != null)
        {
            StatusEffect se = ObjectDB.instance.GetStatusEffect(hit.m_statusEffectHash);
            if (se != null && !m_statusEffects.Contains(se)) m_statusEffects.Add(se);
        }
        // The whole total comes off health, with no resistances, armor or blocking, which the
        // game's damage handling applies first.
        float dano = hit.m_damage.GetTotalDamage();
        SetHealth(GetHealth() - dano);
        if (GetHealth() <= 0f) OnDeath();
    }

    protected virtual bool IsGodMode() => false;

    protected virtual void OnDeath()
    {
        m_dead = true;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class Humanoid : Character
{
    [NonSerialized] public ItemDrop.ItemData m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem;
    [NonSerialized] public ItemDrop.ItemData m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem;
    [NonSerialized] public Attack m_currentAttack;
    [NonSerialized] protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    [NonSerialized] public VisEquipment m_visEquipment;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// triggerEquipEffects is ignored here, while the game plays the item's equip effects when it
    /// is true.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false);
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) m_rightItem = item; else m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            default: UnequipItem(m_rightItem, false); m_rightItem = item; break;
        }
        item.m_equipped = true;
        if (m_visEquipment != null) m_visEquipment.UpdateEquipment(this);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
        if (m_visEquipment != null) m_visEquipment.UpdateEquipment(this);
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData it in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem })
            UnequipItem(it, false);
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? (m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : null);

    /// <summary>A melee swing of the held weapon at one target, at the given combo stage.</summary>
    public bool StartAttack(Character target, int comboStage = 0)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || target == null) return false;
        m_currentAttack = weapon.m_shared.m_attack.Clone();
        // The hit lands on the given target at once. The game's attack instead plays an animation
        // and finds its targets when the swing connects.
        return m_currentAttack.Start(this, weapon, comboStage, target);
    }
}

[Serializable]
public partial class Attack
{
    public float m_attackEitr;
    public float m_damageMultiplier = 1f;
    [NonSerialized] private Humanoid m_character;
    [NonSerialized] private ItemDrop.ItemData m_weapon;
    [NonSerialized] private int m_currentAttackCainLevel;

    public Attack Clone() => (Attack)MemberwiseClone();

    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => weapon != null ? weapon.m_shared.m_attack.m_attackEitr : m_attackEitr;

    public bool Start(Humanoid character, ItemDrop.ItemData weapon, int comboStage, Character target)
    {
        m_character = character;
        m_weapon = weapon;
        m_currentAttackCainLevel = comboStage;
        HitData hit = new HitData { m_damage = weapon.GetDamage(), m_point = target.transform.position, m_skill = weapon.m_shared.m_skillType };
        hit.SetAttacker(character);
        ModifyDamage(hit);
        target.Damage(hit);
        return true;
    }

    private void ModifyDamage(HitData hitData, float damageFactor = 1f)
    {
        if (damageFactor * m_damageMultiplier != 1f) hitData.m_damage.Modify(damageFactor * m_damageMultiplier);
    }
}

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes,
        WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Ride, All = 999
    }

    [Serializable] public class SkillDef { public SkillType m_skill; }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
    }

    [NonSerialized] private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    [NonSerialized] public Player m_player;

    private void Awake() => m_player = GetComponent<Player>();

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    public Skill GetSkill(SkillType t)
    {
        if (!m_skillData.TryGetValue(t, out Skill s)) m_skillData[t] = s = new Skill(new SkillDef { m_skill = t });
        return s;
    }

    /// <summary>Raises a skill; every whole level reached is a level-up the player hears of.</summary>
    public void RaiseSkill(SkillType t, float amount)
    {
        Skill s = GetSkill(t);
        s.m_accumulator += amount;
        // Every whole point in the accumulator is one level, so one raise can give several levels.
        // In the game, each level needs more than the last, and the raise amount is scaled first.
        while (s.m_accumulator >= 1f && s.m_level < 100f)
        {
            s.m_accumulator -= 1f;
            s.m_level += 1f;
            if (m_player != null) m_player.OnSkillLevelup(t, s.m_level);
        }
    }
}

public partial class BaseAI : MonoBehaviour
{
    [NonSerialized] public Character m_character;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.IsTamed() && b is Player || b.IsTamed() && a is Player) return false;
        return a.m_faction != b.m_faction;
    }
}

public partial class MonsterAI : BaseAI
{
    [NonSerialized] public Character m_targetCreature;
    public bool m_despawnInDay;

    /// <summary>Picks the nearest enemy within 30 m as its target.</summary>
    private void Update()
    {
        if (m_character == null || m_character.IsDead()) return;
        if (m_targetCreature != null && IsEnemy(m_character, m_targetCreature)) return;
        m_targetCreature = null;
        float melhor = 30f;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < melhor) { melhor = d; m_targetCreature = c; }
        }
    }
}

public partial class TombStone : MonoBehaviour
{
    [NonSerialized] public Inventory m_inventory = new Inventory("Grave", 8, 4);
}

public partial class PlayerProfile
{
    public string m_playerName;
    private byte[] m_playerData;
    public PlayerProfile(string name) { m_playerName = name; }
    public string GetName() => m_playerName;

    /// <summary>Keeps what the player carries, so the next body takes it.</summary>
    public void SavePlayerData(Player p)
    {
        ZPackage pkg = new ZPackage();
        p.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player p)
    {
        if (m_playerData != null) p.Load(new ZPackage(m_playerData));
    }
}
