// Stand-in for the Fenvelor mod (the RPG layer DorsaRo bridges to): item attribute bonuses, its gold purse, the merchant's rule and the dungeon keeper.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using Fenvelor;
using UnityEngine;
using ValheimMMO.Dungeons;

namespace Fenvelor
{
    [BepInPlugin("com.meldara.valheimmmo", "Fenvelor", "1.0.0")]
    public class FenvelorPlugin : BaseUnityPlugin
    {
        internal static FenvelorPlugin Instance;
        internal static ManualLogSource Log;
        private ZRoutedRpc _rpc;
        private float _proxima;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
        }

        private void Update()
        {
            // The RPC is registered once per session, when the network exists.
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != _rpc)
            {
                _rpc = ZRoutedRpc.instance;
                _rpc.Register<ZDOID>(DungeonKeeper.Rpc, (sender, id) => DungeonKeeper.OnSpawnRequest(id));
            }
            if (_rpc != null && Time.time >= _proxima)
            {
                _proxima = Time.time + 1f;
                DungeonKeeper.PedeChefes();
            }
        }
    }
}

namespace ValheimMMO.Progression
{
    public static class ItemBonuses
    {
        /// <summary>The MMO's own bonus on an item: "v,r,e,c" points per quality level; the game's own items have none.</summary>
        public const string Chave = "mmo_bonus";
        public static bool Enabled { get; set; } = true;

        public static int[] For(ItemDrop.ItemData item) => For(item, item != null ? item.m_quality : 1, item != null ? item.m_worldLevel : 0);

        /// <summary>A new array of the item's four attribute bonuses (vitality, endurance, spirit, conditioning).</summary>
        public static int[] For(ItemDrop.ItemData item, int quality, float worldLevel)
        {
            var r = new int[4];
            if (!Enabled || item?.m_customData == null || !item.m_customData.TryGetValue(Chave, out string s)) return r;
            string[] p = s.Split(',');
            for (int i = 0; i < r.Length && i < p.Length; i++)
                if (int.TryParse(p[i], out int v)) r[i] = v * Mathf.Max(1, quality);
            return r;
        }
    }

    public static class KillXpNetwork
    {
        /// <summary>The player's purse, kept in the player's saved data.</summary>
        public const string Bolsa = "mmo_gold";

        public static void GiveGoldPublic(Player p, int amount, string msg)
        {
            if (p == null || amount <= 0) return;
            int tem = p.m_customData.TryGetValue(Bolsa, out string s) && int.TryParse(s, out int v) ? v : 0;
            p.m_customData[Bolsa] = (tem + amount).ToString();
            if (!string.IsNullOrEmpty(msg)) p.Message(MessageHud.MessageType.TopLeft, msg);
        }
    }
}

namespace ValheimMMO.Merchant
{
    public static class MerchantSellUI
    {
        /// <summary>Whether the sell window lists the item: quest items and equipped items stay out.</summary>
        public static bool CanSell(ItemDrop.ItemData item) => item != null && !item.m_shared.m_questItem && !item.m_equipped;
    }
}

namespace ValheimMMO.Dungeons
{
    public static class DungeonKeeper
    {
        internal const string Rpc = "MMO_DungeonBoss";
        public const string Marca = "mmo_dboss", ChefeDe = "mmo_dboss_id";
        private static readonly (Room.Theme tema, string chefe)[] Chefes =
        {
            (Room.Theme.Cave | Room.Theme.CaveHildir, "Fenring_Cultist"),
            (Room.Theme.DvergerTown | Room.Theme.DvergerBoss, "SeekerBrute"),
            (Room.Theme.AshRuins | Room.Theme.AshFortress, "Morgen"),
            (Room.Theme.NorthCave | Room.Theme.NorthFort, "GoblinDeepNorth"),
        };
        private static readonly HashSet<ZDOID> s_pedidos = new HashSet<ZDOID>();

        /// <summary>Every peer asks the server, once per session, for the boss of each dungeon loaded around it.</summary>
        internal static void PedeChefes()
        {
            foreach (DungeonGenerator g in Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None))
            {
                ZDO z = g.m_nview != null && g.m_nview.IsValid() ? g.m_nview.GetZDO() : null;
                if (z != null && s_pedidos.Add(z.m_uid))
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Rpc, z.m_uid);
            }
        }

        /// <summary>Server: a peer asks for the boss of a dungeon.</summary>
        public static void OnSpawnRequest(ZDOID dungeonId)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) Handle(ZDOMan.instance.GetZDO(dungeonId));
        }

        /// <summary>Server: spawns the dungeon's boss, marked mmo_dboss, at its loaded generator, unless its boss still lives.</summary>
        public static void Handle(ZDO gen)
        {
            if (gen == null || ZNetScene.instance == null || ZDOMan.instance.GetZDO(gen.GetZDOID(ChefeDe)) != null) return;
            GameObject go = ZNetScene.instance.FindInstance(gen.m_uid);
            DungeonGenerator g = go != null ? go.GetComponent<DungeonGenerator>() : null;
            if (g == null) return;
            string nome = "Skeleton";
            foreach (var (tema, chefe) in Chefes)
                if ((g.m_themes & tema) != 0) nome = chefe;
            GameObject prefab = ZNetScene.instance.GetPrefab(nome);
            if (prefab == null) return;
            ZDO chefeZdo = Object.Instantiate(prefab, gen.GetPosition(), Quaternion.identity).GetComponent<ZNetView>().GetZDO();
            chefeZdo.Set(Marca, 1);
            gen.Set(ChefeDe, chefeZdo.m_uid);
            FenvelorPlugin.Log.LogInfo("chefe da dungeon: " + nome + " em " + gen.GetPosition());
        }
    }
}
