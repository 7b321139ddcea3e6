/*
 * Spawns and tracks the mythic run boss, and turns boss deaths into key drops. Cria instantiates
 * the biome's prefab, scales its health by level and player count, and writes the flag, generator
 * id, level, health and name to the creature's ZDO. Configura and the Awake patch read those
 * values back onto each instance that wakes with the flag. PontoDeNascer picks where inside the
 * dungeon box the boss appears. On death, the ZDO owner either reports a run boss to the server
 * with its generator id or rolls a key drop for other bosses, once per ZDO.
 */
using System.Collections.Generic;
using UnityEngine;
using DorsaRo.Core;
using DorsaRo.Compat;
using HarmonyLib;

namespace DorsaRo.Corridas
{
    internal static class ChefeMitico
    {
        /// <summary>
        /// These are ZDO keys written by Cria. ZGen holds the generator id sent to the server on
        /// death, and ZNome holds the name that Configura restores.
        /// </summary>
        public const string ZChefe = "myth_chefe";
        public const string ZGen = "myth_gen";
        public const string ZHp = "myth_hp";
        public const string ZNome = "myth_nome";

        /// <summary>
        /// Returns true only when the character has a valid net view whose ZDO carries the ZChefe
        /// flag; a null character gives false.
        /// </summary>
        public static bool Eh(Character c)
        {
            var nv = c != null ? c.m_nview : null;
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool(ZChefe, false);
        }

        // Le o valor do bioma numa lista 'bioma=valor,bioma=valor'.
        private static string Valor(string lista, Bioma b)
        {
            // Returns the trimmed value of the first pair whose key parses to b. It returns null
            // for a null or empty list or when nothing matches, and pairs without exactly one '='
            // are skipped. For example, in 'A=x,B=y' the result is 'y' when 'B' parses to b.
            foreach (string par in (lista ?? "").Split(','))
            {
                string[] kv = par.Split('=');
                Bioma k;
                if (kv.Length == 2 && Biomas.Parse(kv[0], out k) && k == b)
                    return kv[1].Trim();
            }
            return null;
        }

        /// <summary>
        /// The configured name is used only if the scene has a prefab by that name, so an unknown
        /// override falls back to the switch. Montanha and any unlisted biome both get
        /// Fenring_Cultist.
        /// </summary>
        public static string Prefab(Bioma b)
        {
            string escolha = Valor(Cfg.BossByBiome.Value, b);
            if (!string.IsNullOrEmpty(escolha) && ZNetScene.instance?.GetPrefab(escolha) != null) return escolha;
            switch (b)
            {
                case Bioma.Montanha:     return "Fenring_Cultist";
                case Bioma.Mistlands:    return "SeekerBrute";
                case Bioma.Cinzas:       return "Morgen";
                default:                 return "Fenring_Cultist";
            }
        }

        // Faccao do chefe do bioma, guardada depois da primeira leitura do prefab.
        private static readonly Dictionary<Bioma, Character.Faction> _faccoes
            = new Dictionary<Bioma, Character.Faction>();
        /// <summary>
        /// The faction is cached only once the prefab is found. While ZNetScene or the prefab is
        /// missing it returns Faction.Boss without caching, so a later call looks again.
        /// </summary>
        public static Character.Faction Faccao(Bioma b)
        {
            Character.Faction f;
            if (_faccoes.TryGetValue(b, out f)) return f;
            Character prefab = ZNetScene.instance?.GetPrefab(Prefab(b))?.GetComponent<Character>();
            f = prefab != null ? prefab.m_faction : Character.Faction.Boss;
            if (prefab != null) _faccoes[b] = f;
            return f;
        }

        /// Vida base do chefe por bioma: o override 'bioma=valor' do cfg, ou o chute.
        public static float VidaBase(Bioma b)
        {
            // The BossBaseHp entry for the biome goes through Txt.F with 4000 as its other
            // argument, and the result is floored at 100.
            return Mathf.Max(100f, Txt.F(Valor(Cfg.BossBaseHp.Value, b), 4000f));
        }

        /// 'Chefe Mítico <epiteto> +<n>'.
        public static string Nome(Bioma b, int nivel)
        {
            // With epithet X at level 5 this gives 'Chefe Mítico X +5'. Cria stores it in the ZDO
            // and Configura puts it back on the character.
            return $"Chefe Mítico {Biomas.Epiteto(b)} +{nivel}";
        }

        // Camadas que contam como chao para o chefe nascer.
        private static readonly int Mascara = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");

        /// <summary>
        /// Casts straight down from 2 m above p for 12 m, so ground between 2 m above and 10 m
        /// below p counts; triggers are ignored. On a miss, chao stays equal to p and the result is
        /// false.
        /// </summary>
        private static bool Chao(Vector3 p, out Vector3 chao)
        {
            chao = p;
            RaycastHit hit;
            if (Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out hit, 12f, Mascara, QueryTriggerInteraction.Ignore))
            {
                chao = hit.point + Vector3.up * 0.3f; // pe no chao, sem cair de volta dentro do terreno
                return true;
            }
            return false;
        }

        /// Acha o ponto de nascer do chefe: o ponto de spawn da dungeon mais longe da
        /// entrada; sem nenhum, a sala mais longe; sem sala, 6 m adiante da entrada.
        public static Vector3 PontoDeNascer(Vector3 centro, Vector3 tamanho, Vector3 jogador)
        {
            // maior starts at -1 to mean nothing was found. Any real distance is at least 0, so
            // the first valid candidate replaces it, and maior >= 0 afterwards means a point was
            // chosen.
            Vector3 melhor = Vector3.zero;
            float maior = -1f;
            foreach (CreatureSpawner sp in Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None))
            {
                if (sp == null) continue;
                Vector3 p = sp.transform.position;
                Vector3 chao;
                // A spawner counts only if it is inside the box and the ground under it is within
                // 3 m of its height. For a spawner at y 50, a hit at y 46 is rejected.
                if (!Area.Dentro(p, centro, tamanho) || !Chao(p, out chao) || Mathf.Abs(chao.y - p.y) > 3f) continue;
                float dist = Vector3.Distance(chao, jogador);
                if (dist > maior) { maior = dist; melhor = chao; }
            }
            if (maior >= 0f)
            {
                Plugin.Log.LogInfo($"[Miticas] chefe nasce num ponto de spawn da dungeon, a {maior:0} m da entrada.");
                return melhor;
            }

            // Rooms are tried only when no spawner qualified. They skip the 3 m height check, and
            // again the one farthest from jogador wins.
            foreach (Room sala in Object.FindObjectsByType<Room>(FindObjectsSortMode.None))
            {
                if (sala == null) continue;
                Vector3 p = sala.transform.position;
                Vector3 chao;
                if (!Area.Dentro(p, centro, tamanho) || !Chao(p, out chao)) continue;
                float dist = Vector3.Distance(chao, jogador);
                if (dist > maior) { maior = dist; melhor = chao; }
            }
            if (maior >= 0f) return melhor;

            Vector3 frente;
            // The last fallback is 6 m along world +Z from jogador, not along the player's facing.
            // With no ground there, the boss goes 1 m above jogador.
            return Chao(jogador + Vector3.forward * 6f, out frente) ? frente : jogador + Vector3.up;
        }

        /// Cria o chefe mitico do bioma no ponto dado, com a vida escalada pelo nivel
        /// e (sem o Fenvelor) pelos jogadores na entrada.
        public static ZDOID Cria(Bioma b, int nivel, Vector3 pos, ZDOID gerador, int jogadores)
        {
            // Returns ZDOID.None when the prefab is missing, or when the instance lacks a
            // Character or a valid ZNetView. In that second case the new object is destroyed
            // first.
            GameObject prefab = ZNetScene.instance?.GetPrefab(Prefab(b));
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[Miticas] chefe " + Prefab(b) + " nao existe.");
                return ZDOID.None;
            }
            GameObject obj = Object.Instantiate(prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            Character c = obj.GetComponent<Character>();
            ZNetView nv = obj.GetComponent<ZNetView>();
            if (c == null || nv == null || !nv.IsValid())
            {
                Object.Destroy(obj);
                return ZDOID.None;
            }

            // Each player beyond the first adds BossPerPlayer of extra health, with negative
            // settings treated as 0. For example, 0.5 with 3 players gives 1 + 0.5 × 2 = 2, and 0
            // or 1 players give 1. When Fenvelor.Presente is true the multiplier is 1.
            float porJogador = Fenvelor.Presente ? 1f : 1f + Mathf.Max(0f, Cfg.BossPerPlayer.Value) * Mathf.Max(0, jogadores - 1);
            float vida = VidaBase(b) * Escala.Vida(nivel) * porJogador;

            // Persistent keeps the ZDO saved. All keys are written before Configura runs, because
            // Configura reads ZNome from this ZDO.
            ZDO zdo = nv.GetZDO();
            zdo.Persistent = true;
            zdo.Set(ZChefe, true);
            zdo.Set(ZGen, gerador);
            zdo.Set(Escalador.ZNivel, nivel);
            zdo.Set(ZHp, vida);
            zdo.Set(ZNome, Nome(b, nivel));
            // When Fenvelor.Presente is true, base health times the level scale, without any
            // per-player factor, is also stored under mmo_boss_basehp.
            if (Fenvelor.Presente)
                zdo.Set("mmo_boss_basehp", VidaBase(b) * Escala.Vida(nivel));

            c.SetLevel(3);
            Configura(c);
            // Max and current health get the same scaled value, so the boss starts full.
            c.SetMaxHealth(vida);
            c.SetHealth(vida);
            Plugin.Log.LogInfo($"[Miticas] chefe mitico {prefab.name} ({Biomas.Nome(b)} +{nivel}) em {pos:F0}, vida {vida:0}, {jogadores} jogador(es) dentro.");
            return zdo.m_uid;
        }

        /// Marca o bicho como chefe, poe o nome salvo e impede que suma de dia.
        internal static void Configura(Character c)
        {
            // These are fields on the local component, so each instance needs them set. The Awake
            // patch does this for instances that load later. When ZNome is absent, the current
            // m_name is kept.
            ZDO zdo = c.m_nview.GetZDO();
            c.m_boss = true;
            c.m_name = zdo.GetString(ZNome, c.m_name);
            MonsterAI ai = c.GetComponent<MonsterAI>();
            if (ai != null) ai.m_despawnInDay = false;
        }

        public static int JogadoresNaEntrada(Vector3 centro, Vector3 tamanho)
        {
            int n = 0;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && Area.NaColuna(p.transform.position, centro, tamanho, 40f)) n++;
            // Counts players in the column over the box with margin 40. It returns at least 1, so
            // an empty entrance still scales as one player.
            return Mathf.Max(1, n);
        }

        public static int JogadoresDentro(Vector3 centro, Vector3 tamanho)
        {
            int n = 0;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && Area.Dentro(p.transform.position, centro, tamanho)) n++;
            // Applies the same floor of 1 but counts only players inside the box itself.
            return Mathf.Max(1, n);
        }
    }

    /// Roda em TODO Character.Awake (prioridade alta pra rodar antes dos outros patches).
    [HarmonyPatch(typeof(Character), "Awake")]
    [HarmonyPriority(Priority.First)]
    internal static class Character_Awake_ChefeMiticoPatch
    {
        static void Postfix(Character __instance)
        {
            // Priority.First puts this postfix ahead of other Awake postfixes, and it acts only on
            // characters whose ZDO has the boss flag.
            if (ChefeMitico.Eh(__instance)) ChefeMitico.Configura(__instance);
        }
    }

    /// Na morte de qualquer chefe, sorteia se cai uma chave mitica.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class Character_OnDeath_MythPatch
    {
        const string Rolou = "myth_rolou";

        static void Prefix(Character __instance)
        {
            // Only the ZDO owner goes on, so a single client sends the report or rolls the key;
            // players are skipped.
            if (__instance == null || __instance is Player
             || __instance.m_nview == null || !__instance.m_nview.IsValid()
             || !__instance.m_nview.IsOwner()) return;

            ZDO zdo = __instance.m_nview.GetZDO();

            // Chefe da corrida: avisa o servidor que o chefe caiu.
            if (zdo.GetBool(ChefeMitico.ZChefe, false))
            {
                // A run boss sends its generator id to the server and returns, so it never also
                // rolls a key. Nothing is sent when ZGen is unset.
                ZDOID gen = zdo.GetZDOID(ChefeMitico.ZGen);
                if (gen != ZDOID.None && ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(Rede.Servidor, Rede.ChefeMorreu, gen);
                return;
            }

            // Other deaths qualify through IsBoss or a positive mmo_dboss or mmo_wboss value; ZDOs
            // flagged mmo_bot are skipped.
            if (!__instance.IsBoss() && zdo.GetInt("mmo_dboss", 0) <= 0 && zdo.GetInt("mmo_wboss", 0) <= 0) return;
            if (zdo.GetBool("mmo_bot", false)) return;
            if (!Cfg.Enabled.Value || zdo.GetBool(Rolou, false)) return;
            // Rolou is set before the roll, so a second OnDeath on the same ZDO returns early.
            zdo.Set(Rolou, true);

            float u = Random.value;
            // KeyDropChance is clamped to 0..1. With 0.25, a roll of 0.1 drops a key and 0.3 does
            // not; a chance of 0 never drops.
            bool caiu = u < Mathf.Clamp01(Cfg.KeyDropChance.Value);
            Plugin.Log.LogInfo($"[Miticas] chefe {__instance.m_name} morreu: sorteio de chave {u:0.00} < {Cfg.KeyDropChance.Value:0.00}? {(caiu ? "CAIU" : "nao")}.");
            if (!caiu) return;

            Bioma b = Biomas.Sorteia();
            // The key's biome comes from Biomas.Sorteia, not from where the boss died. Its level
            // is KeyDropLevel floored at 1, and it is placed 1.5 m above the body.
            ItemDrop chave = Chaves.Chaves.Larga(b, Mathf.Max(1, Cfg.KeyDropLevel.Value), __instance.transform.position + Vector3.up * 1.5f);
            if (chave != null) Plugin.Log.LogInfo($"[Miticas] chave {b} +{Cfg.KeyDropLevel.Value} no chao em {chave.transform.position:F0}.");
        }
    }
}
