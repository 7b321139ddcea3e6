// Stand-in for the game's player: the local player, messages, using items, death and respawn, teleport, save, and the equipment visuals.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    [NonSerialized] public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    [NonSerialized] private Skills m_skills;
    [NonSerialized] private bool m_godMode;
    [NonSerialized] private float m_teleportTimer = -1f;
    [NonSerialized] private Vector3 m_teleportTarget;
    [NonSerialized] public string m_playerName = "";

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
        s_players.Add(this);
        m_faction = Faction.Players;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid.UserID : 0L;
    public Skills GetSkills() => m_skills;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    protected override bool IsGodMode() => m_godMode;

    /// <summary>
    /// This stub drops amount, icon and ignoreDuplicate and shows only the text, unlike the game's
    /// player, which passes the amount and icon on to the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, UnityEngine.Object icon = null, bool ignoreDuplicate = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        Message(MessageHud.MessageType.TopLeft, "Habilidade " + skill + " subiu para " + level);
    }

    /// <summary>Called by the game once the player is in the world.</summary>
    public void OnSpawned()
    {
        if (ZNet.instance != null) ZNet.instance.SetReferencePosition(transform.position);
    }

    /// <summary>What the inventory does when the player uses an item: equip it, or consume it.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.GetAllItems().Contains(item)) return;
        if (item.IsEquipable())
        {
            if (item.m_equipped) UnequipItem(item); else EquipItem(item);
            return;
        }
        ConsumeItem(inventory, item);
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        // Food here is an instant Heal of m_foodRegen, unlike the game, where eating fills a food
        // slot that gives health and stamina over time.
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        inventory.RemoveItem(item, 1);
        if (item.m_shared.m_food > 0f) Heal(item.m_shared.m_foodRegen);
        return true;
    }

    protected override void OnDeath()
    {
        m_dead = true;
        Message(MessageHud.MessageType.TopLeft, "Você morreu.");
        CreateTombStone();
        UnequipAllItems();
        if (Game.instance != null && this == m_localPlayer)
        {
            Game.instance.GetPlayerProfile().SavePlayerData(this);
            Game.instance.RequestRespawn(2f, true);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>The player's things go into a grave where they fell.</summary>
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        UnequipAllItems();
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
        if (prefab == null) return;
        TombStone grave = Instantiate(prefab, transform.position, transform.rotation).GetComponent<TombStone>();
        foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(m_inventory.GetAllItems())) grave.m_inventory.AddItem(it);
        m_inventory.RemoveAll();
    }

    public bool IsTeleporting() => m_teleportTimer >= 0f;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleportTarget = pos;
        transform.rotation = rot;
        m_teleportTimer = 0f;
        if (ZNet.instance != null) ZNet.instance.SetReferencePosition(pos);
        return true;
    }

    private void Update()
    {
        if (m_teleportTimer >= 0f)
        {
            m_teleportTimer += Time.deltaTime;
            if (m_teleportTimer > 1f && (ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(m_teleportTarget)))
            {
                transform.position = m_teleportTarget;
                m_teleportTimer = -1f;
            }
        }
        if (this == m_localPlayer && ZNet.instance != null && !IsTeleporting()) ZNet.instance.SetReferencePosition(transform.position);
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().SetPosition(transform.position);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_knownStations.Count);
        foreach (KeyValuePair<string, int> kv in m_knownStations) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        m_skills.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_knownStations.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_knownStations[pkg.ReadString()] = pkg.ReadInt();
        m_inventory.Load(pkg);
        m_customData.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_skills.Load(pkg);
    }
}

/// <summary>The models hung on a character for what it has equipped.</summary>
public partial class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand, m_rightHand, m_helmet;
    [NonSerialized] private readonly Dictionary<ItemDrop.ItemData, List<GameObject>> m_attached = new Dictionary<ItemDrop.ItemData, List<GameObject>>();

    /// <summary>Attaches what is newly equipped and takes off what is no longer equipped.</summary>
    public void UpdateEquipment(Humanoid h)
    {
        var equipados = new List<(ItemDrop.ItemData item, Transform joint)>
        {
            (h.m_rightItem, m_rightHand), (h.m_leftItem, m_leftHand), (h.m_helmetItem, m_helmet),
            (h.m_chestItem, null), (h.m_legItem, null), (h.m_shoulderItem, null),
        };
        foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(m_attached.Keys))
            if (!equipados.Exists(e => e.item == it))
            {
                foreach (GameObject go in m_attached[it]) if (go != null) Destroy(go);
                m_attached.Remove(it);
            }
        foreach (var (item, joint) in equipados)
        {
            if (item == null || item.m_dropPrefab == null || m_attached.ContainsKey(item)) continue;
            int hash = item.m_dropPrefab.name.GetStableHashCode();
            if (joint != null)
            {
                GameObject go = AttachItem(hash, item.m_variant, joint);
                m_attached[item] = go != null ? new List<GameObject> { go } : new List<GameObject>();
            }
            else m_attached[item] = AttachArmor(hash, item.m_variant) ?? new List<GameObject>();
        }
    }

    /// <summary>Puts a copy of the item's "attach" child under the joint.</summary>
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        // This stub ignores variant, enableEquipEffects and backAttach and always puts the item at
        // the joint's origin, unlike the game's VisEquipment, which uses them for the item's
        // style, its equip effects and hanging it on the back.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach == null) return null;
        GameObject go = Instantiate(attach.gameObject, joint);
        go.SetActive(true);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        return go;
    }

    /// <summary>Puts a copy of each "attach_skin" child of the armour on the body.</summary>
    private List<GameObject> AttachArmor(int itemHash, int variant = -1)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return null;
        var lista = new List<GameObject>();
        foreach (Transform filho in prefab.transform)
        {
            if (!filho.name.StartsWith("attach_skin")) continue;
            GameObject go = Instantiate(filho.gameObject, transform);
            go.SetActive(true);
            lista.Add(go);
        }
        return lista;
    }
}
