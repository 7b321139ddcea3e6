/*
 * Scales non-player creatures inside active mythic runs, changes what happens when the local
 * player dies in one, and registers the RPCs and dungeon regeneration the runs use. An Escalador
 * component is attached to each scalable creature on Awake. Roughly every two seconds it looks up
 * the run at its position with Cliente.Em, switches its faction, and on the owning peer rescales
 * health and stores the level in the ZDO, where the damage prefix reads it to scale hits on
 * players. Morte sets flags at death that the CreateTombStone and FindSpawnPoint prefixes then
 * use, in that order. Refazer wipes a dungeon and regenerates it with a fresh seed, and other
 * peers reload it once its room data changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using HarmonyLib;
using DorsaRo.Core;
using DorsaRo.Reliquias;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DorsaRo.Corridas
{
    /// <summary>
    /// Keeps its scaling state, the base health and the applied level, in the creature's ZDO rather
    /// than in fields, so whichever peer owns the creature reads the same values.
    /// </summary>
    internal sealed class Escalador : MonoBehaviour
    {
        /// <summary>
        /// Level the creature was last scaled to, with 0 meaning unscaled. The damage prefix below
        /// reads it to multiply the creature's hits on players.
        /// </summary>
        internal const string ZNivel = "myth_nivel";
        /// <summary>
        /// Health captured before the first scaling, so every later level multiplies the same
        /// number instead of compounding.
        /// </summary>
        internal const string ZBase = "myth_basehp";
        private const string FenvelorBase = "mmo_boss_basehp";

        private Character _c;
        /// <summary>
        /// Captured in Awake and restored only when _faccaoTrocada shows this component made the
        /// change.
        /// </summary>
        private Character.Faction _faccaoOriginal;
        private bool _faccaoTrocada;
        /// <summary>
        /// Starts at 2 so the first Update checks at once. Afterwards it is reset to a random value
        /// in [-0.3, 0.3], so the next check comes 1.7 to 2.3 seconds later and creatures do not
        /// all check on the same frame.
        /// </summary>
        private float _t = 2f;

        private void Awake()
        {
            _c = GetComponent<Character>();
            if (_c != null) _faccaoOriginal = _c.m_faction;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            if (_t < 2f) return;
            _t = Random.Range(-0.3f, 0.3f);
            if (_c == null || _c.m_nview == null || !_c.m_nview.IsValid() || _c.IsDead()) return;
            // Faction is a local field, so this runs on every peer that has the creature loaded.
            // The health and ZDO writes below run only on the owner.
            AjustaFaccao(Cliente.Em(transform.position));
            if (!_c.m_nview.IsOwner()) return;
            ZDO zdo = _c.m_nview.GetZDO();
            // A Fenvelor boss inside an active mythic run is removed outright; the run uses its own
            // boss, so two would compete.
            if (zdo.GetInt("mmo_dboss", 0) > 0 && Cliente.Em(transform.position) != null)
            {
                Plugin.Log.LogInfo("[Miticas] chefe do Fenvelor " + _c.m_name + " removido: a dungeon esta em corrida mitica.");
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
            // Mythic bosses carry their target health in the ZDO; the owner only enforces it here
            // when Fenvelor is absent, since Fenvelor scales bosses itself.
            if (zdo.GetBool(ChefeMitico.ZChefe, false))
            {
                if (!DorsaRo.Compat.Fenvelor.Presente) MantemVida(zdo.GetFloat(ChefeMitico.ZHp, 0f));
                return;
            }
            CorridaInfo corrida = Cliente.Em(transform.position);
            // Outside a run the target becomes 0, so a creature that leaves a run is rescaled at
            // level 0 from its stored base.
            int alvo = corrida != null ? corrida.Nivel : 0;
            int atual = zdo.GetInt(ZNivel, 0);
            // A nonzero Fenvelor base health marks a Fenvelor-managed boss, whose health is scaled
            // through that value rather than through SetMaxHealth.
            if (zdo.GetFloat(FenvelorBase, 0f) > 0f)
            {
                Chefe(zdo, alvo, atual);
                return;
            }
            Comum(zdo, alvo, atual);
        }

        /// <summary>
        /// Scales a Fenvelor boss by rewriting its base health. The first value seen is saved as
        /// ZBase so later levels multiply the original, never an already scaled value.
        /// </summary>
        private void Chefe(ZDO zdo, int alvo, int atual)
        {
            float atualHp = zdo.GetFloat(FenvelorBase, 0f);
            float original = zdo.GetFloat(ZBase, 0f);
            // Unlike Comum, there is no early return for level 0, so the base is stored the first
            // time any owner sees the boss.
            if (original <= 0f)
            {
                original = atualHp;
                zdo.Set(ZBase, original);
            }
            float quer = original * Escala.Vida(alvo);
            // The 0.5 tolerance skips the write once the stored value already matches, instead of
            // setting it again on every check.
            if (Mathf.Abs(atualHp - quer) > 0.5f) zdo.Set(FenvelorBase, quer);
            if (atual != alvo) Marca(zdo, alvo, original, quer);
        }

        /// <summary>
        /// Resizes max health to base × Escala.Vida(level) and keeps the same health fraction.
        /// Creatures that have never been scaled and are not in a run return before a ZBase is ever
        /// stored.
        /// </summary>
        private void Comum(ZDO zdo, int alvo, int atual)
        {
            float original = zdo.GetFloat(ZBase, 0f);
            if (alvo == 0 && atual == 0) return;
            if (original <= 0f)
            {
                original = _c.GetMaxHealth();
                zdo.Set(ZBase, original);
            }
            float quer = original * Escala.Vida(alvo);
            float max = _c.GetMaxHealth();
            if (Mathf.Abs(max - quer) > 0.5f)
            {
                // Example: max 100 with 40 health and a target of 250 gives a fraction of 0.4, so
                // health becomes 100 of 250. A max of 0 counts as full health.
                float fracao = max > 0f ? Mathf.Clamp01(_c.GetHealth() / max) : 1f;
                _c.SetMaxHealth(quer);
                _c.SetHealth(quer * fracao);
            }
            if (atual != alvo) Marca(zdo, alvo, original, quer);
        }

        /// <summary>
        /// Inside a run, switches the creature to the faction ChefeMitico.Faccao picks for the
        /// run's biome, then clears stale targets nearby. Outside a run, the original faction comes
        /// back only if this component changed it, so a faction set elsewhere is left alone.
        /// </summary>
        private void AjustaFaccao(CorridaInfo corrida)
        {
            if (corrida != null)
            {
                Character.Faction faccao = ChefeMitico.Faccao(corrida.Bioma);
                if (_c.m_faction != faccao)
                {
                    _c.m_faction = faccao;
                    _faccaoTrocada = true;
                    EsqueceAlvosAmigos(transform.position);
                }
            }
            else if (_faccaoTrocada)
            {
                _c.m_faction = _faccaoOriginal;
                _faccaoTrocada = false;
            }
        }

        /// <summary>
        /// Checks every non-player Character within 60 units. Any MonsterAI target that is a
        /// non-player of the chaser's current faction is dropped, so creatures that were hostile
        /// before the switch stop attacking each other.
        /// </summary>
        private static void EsqueceAlvosAmigos(Vector3 perto)
        {
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || ch is Player || Vector3.Distance(ch.transform.position, perto) > 60f) continue;
                MonsterAI ai = ch.GetComponent<MonsterAI>();
                if (ai != null && ai.m_targetCreature != null && !(ai.m_targetCreature is Player) && ai.m_targetCreature.m_faction == ch.m_faction)
                    ai.m_targetCreature = null;
            }
        }

        /// <summary>
        /// Does the same fraction-preserving resize as Comum, but toward a fixed target taken from
        /// the ZDO. A target of 0 or less, or one within 0.5 of the current max, leaves the
        /// creature unchanged.
        /// </summary>
        private void MantemVida(float alvo)
        {
            float max = _c.GetMaxHealth();
            if (alvo <= 0f || Mathf.Abs(max - alvo) <= 0.5f) return;
            float fracao = max > 0f ? Mathf.Clamp01(_c.GetHealth() / max) : 1f;
            _c.SetMaxHealth(alvo);
            _c.SetHealth(alvo * fracao);
        }

        /// <summary>
        /// Stores the level even when it is 0, so a return to base health is also recorded, but
        /// only logs increases.
        /// </summary>
        private void Marca(ZDO zdo, int alvo, float original, float quer)
        {
            zdo.Set(ZNivel, alvo);
            if (alvo > 0)
                Plugin.Log.LogInfo($"[Miticas] {_c.m_name} escalado para +{alvo}: vida {original:0} -> {quer:0}.");
        }

        /// <summary>
        /// Players are never scalable. A creature whose ZDO is not available yet counts as
        /// scalable; otherwise the mmo_bot and mmo_guard values in its ZDO exclude it.
        /// </summary>
        internal static bool Escalavel(Character c)
        {
            if (c == null || c is Player) return false;
            ZNetView nview = c.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null) return true;
            return !zdo.GetBool("mmo_bot", false) && zdo.GetInt("mmo_guard", 0) == 0;
        }
    }

    /// <summary>
    /// Priority.Last makes this postfix run after other patches on Character.Awake.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    [HarmonyPriority(Priority.Last)]
    internal static class Character_Awake_EscaladorPatch
    {
        /// <summary>
        /// The tamed check happens only here, at Awake. The null check keeps a second Awake pass
        /// from adding a duplicate component.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (!Escalador.Escalavel(__instance) || __instance.IsTamed()) return;
            if (__instance.GetComponent<Escalador>() == null)
                __instance.gameObject.AddComponent<Escalador>();
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage_MythPatch
    {
        /// <summary>
        /// Runs where a player receives damage. Only hits from a non-player attacker with a valid
        /// ZDO and a stored level above 0 are multiplied by Escala.Dano(level); all other hits pass
        /// through unchanged.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !(__instance is Player)) return;
            Character atacante = hit.GetAttacker();
            if (atacante == null || atacante is Player || atacante.m_nview == null || !atacante.m_nview.IsValid()) return;
            int nivel = atacante.m_nview.GetZDO().GetInt(Escalador.ZNivel, 0);
            if (nivel > 0) hit.ApplyModifier(Escala.Dano(nivel));
        }
    }

    internal static class Morte
    {
        internal static bool SemLapide;
        internal static Vector3? RenascerEm;

        /// <summary>
        /// Both flags are reset first, so a death outside a run, or with the feature disabled,
        /// never reuses values left from an earlier death. A zero entrance vector counts as "none",
        /// and the normal respawn point is used.
        /// </summary>
        internal static void AoMorrer(Player p)
        {
            SemLapide = false;
            RenascerEm = null;
            CorridaInfo corrida = Cliente.Em(p.transform.position);
            if (corrida == null || !Cfg.Enabled.Value) return;
            SemLapide = true;
            if (corrida.Entrada != Vector3.zero) RenascerEm = corrida.Entrada;
            Plugin.Log.LogInfo($"[Miticas] {p.GetPlayerName()} caiu na corrida {corrida.Bioma} +{corrida.Nivel}: sem lapide, renasce em {RenascerEm?.ToString("F0") ?? "(ponto normal)"}.");
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Player_OnDeath_MythPatch
    {
        private static void Prefix(Player __instance)
        {
            // Only the local player, on the peer that owns it, sets the flags. As a prefix it runs
            // before the game's own death handling.
            if (__instance == Player.m_localPlayer && __instance.m_nview != null && __instance.m_nview.IsOwner())
                Morte.AoMorrer(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class Player_CreateTombStone_MythPatch
    {
        private static bool Prefix(Player __instance)
        {
            // The flag is cleared on use, so only one tombstone is skipped per death. Returning
            // false stops the original CreateTombStone from running.
            if (!Morte.SemLapide || __instance != Player.m_localPlayer) return true;
            Morte.SemLapide = false;
            __instance.Message(MessageHud.MessageType.Center, "Você caiu na corrida mítica: seus itens ficam com você, e você volta à entrada da dungeon.");
            return false;
        }
    }

    [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
    internal static class Game_FindSpawnPoint_MythPatch
    {
        /// <summary>
        /// Takes over the spawn search only while a run respawn is pending and the game is
        /// respawning after a death. Every call returns false, so the original never runs. __result
        /// stays false until the load wait has passed and the area is ready, then RenascerEm is
        /// cleared so later spawns use the normal point.
        /// </summary>
        private static bool Prefix(Game __instance, ref Vector3 point, ref bool usedLogoutPoint, float dt, ref bool __result)
        {
            if (!Morte.RenascerEm.HasValue || !__instance.m_respawnAfterDeath) return true;
            Vector3 alvo = Morte.RenascerEm.Value;
            __instance.m_respawnWait += dt;
            usedLogoutPoint = false;
            point = alvo;
            // Moving the reference position makes the zones around the entrance load, which
            // IsAreaReady below waits for.
            ZNet.instance.SetReferencePosition(alvo);
            if (__instance.m_respawnWait > __instance.m_respawnLoadDuration && ZNetScene.instance.IsAreaReady(alvo))
            {
                Morte.RenascerEm = null;
                __result = true;
            }
            else
            {
                __result = false;
            }
            return false;
        }
    }

    /// <summary>
    /// RPC names shared by every peer. Registrar binds server and client handlers alike on each
    /// peer, so a name must match on both sides.
    /// </summary>
    internal static class Rede
    {
        internal const string Ativar = "Myth_Ativar";
        internal const string ChefeMorreu = "Myth_ChefeMorreu";
        internal const string ChefeCriado = "Myth_ChefeCriado";
        internal const string Ola = "Myth_Ola";
        internal const string Admin = "Myth_Admin";
        internal const string EstiloRpc = "Myth_Estilo";
        internal const string Lista = "Myth_Corridas";
        internal const string Resposta = "Myth_Resposta";
        internal const string DaChave = "Myth_Chave";
        internal const string Premio = "Myth_Premio";
        internal const string Msg = "Myth_Msg";
        internal const string Refez = "Myth_Refez";
        internal const string Itens = "Myth_Itens";
        internal const string TrazChefe = "Myth_TrazChefe";

        /// <summary>
        /// Returns 0 when there is no routed RPC instance. Avisa treats a uid of 0 as "send
        /// nothing".
        /// </summary>
        internal static long Servidor
        {
            get
            {
                if (ZRoutedRpc.instance == null) return 0;
                return ZRoutedRpc.instance.GetServerPeerID();
            }
        }

        internal static bool SouServidor => ZNet.instance != null && ZNet.instance.IsServer();

        internal static long MeuId => ZRoutedRpc.instance == null ? 0 : ZRoutedRpc.instance.m_id;

        internal static void Registrar()
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            if (r == null) return;
            r.Register<ZPackage>(Ativar, Servidor_.AoAtivar);
            r.Register<ZDOID>(ChefeMorreu, Servidor_.AoChefeMorrer);
            r.Register<ZDOID, ZDOID>(ChefeCriado, Servidor_.AoChefeCriado);
            r.Register(Ola, Servidor_.AoOla);
            r.Register<string>(Admin, Servidor_.AoAdmin);
            r.Register<int>(EstiloRpc, Estilo.AoReceber);
            r.Register<ZPackage>(Lista, Cliente.AoReceberLista);
            r.Register<bool, string, int, int>(Resposta, Cliente.AoReceberResposta);
            r.Register<int, int, string>(DaChave, Cliente.AoReceberChave);
            r.Register<ZPackage>(Premio, Cliente.AoReceberPremio);
            r.Register<string>(Msg, Cliente.AoReceberMsg);
            r.Register<ZDOID>(Refez, Refazer.AoRefazer);
            r.Register<ZPackage>(Itens, Cliente.AoReceberItens);
            r.Register<ZDOID>(TrazChefe, Cliente.AoTrazerChefe);
        }

        // Identidade estável do jogador: quem entra de novo tem outro uid no mesmo mundo.
        internal static string IdDe(long uid, out string nome)
        {
            nome = "?";
            // The local peer is "local/" plus its profile name, or "host" when there is no
            // profile. A remote peer is its socket host name, "/", and its player name. An unknown
            // uid returns null.
            if (uid == MeuId)
            {
                nome = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : "host";
                return "local/" + nome;
            }
            ZNetPeer p = ZNet.instance != null ? ZNet.instance.GetPeer(uid) : null;
            if (p == null) return null;
            nome = p.m_playerName ?? "?";
            return (p.m_socket != null ? p.m_socket.GetHostName() : "?") + "/" + nome;
        }

        /// <summary>
        /// Reverse lookup: compares IdDe of the local peer (only while a local player exists) and
        /// of each ready peer, and returns 0 when nothing matches.
        /// </summary>
        internal static long UidDe(string id)
        {
            if (id == null || ZNet.instance == null) return 0;
            if (IdDe(MeuId, out _) == id && Player.m_localPlayer != null) return MeuId;
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
                if (p != null && p.IsReady() && IdDe(p.m_uid, out _) == id) return p.m_uid;
            return 0;
        }

        /// <summary>
        /// The local peer is always admin. A remote peer is admin only when its socket host name is
        /// on the admin list. If ListContainsId throws, the check falls back to a plain Contains.
        /// </summary>
        internal static bool EhAdmin(long uid)
        {
            ZNet n = ZNet.instance;
            if (n == null) return false;
            if (uid == MeuId) return true;
            ZNetPeer p = n.GetPeer(uid);
            string hostName = p != null && p.m_socket != null ? p.m_socket.GetHostName() : null;
            if (hostName == null) return false;
            try {
                return n.ListContainsId(n.m_adminList, hostName);
            } catch {
                return n.m_adminList != null && n.m_adminList.Contains(hostName);
            }
        }

        /// <summary>
        /// The write order is the wire format: generator, biome as int, level, center, size,
        /// entrance. Whoever reads an Ativar package must read in this order.
        /// </summary>
        internal static ZPackage PacoteAtivar(ZDOID gerador, Bioma b, int nivel, Vector3 centro, Vector3 tamanho, Vector3 entrada)
        {
            ZPackage p = new ZPackage();
            p.Write(gerador); p.Write((int)b); p.Write(nivel); p.Write(centro); p.Write(tamanho); p.Write(entrada);
            return p;
        }

        internal static void Avisa(long uid, string msg)
        {
            // A uid of 0 sends nothing, and a null message is sent as an empty string.
            if (uid != 0 && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, Msg, msg ?? "");
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_MythPatch
    {
        /// <summary>
        /// Runs at each game start, registering the RPCs on the new ZRoutedRpc instance and
        /// clearing client and style state from any earlier session.
        /// </summary>
        private static void Postfix()
        {
            Rede.Registrar();
            Cliente.Reset();
            Estilo.Reset();
        }
    }

    [HarmonyPatch(typeof(ZNet), "Update")]
    internal static class ZNet_Update_MythPatch
    {
        private static float _t;
        /// <summary>
        /// Server only. The timer is reset to 0 rather than reduced by 10, so leftover time is
        /// dropped and ticks come at least 10 seconds apart.
        /// </summary>
        private static void Postfix()
        {
            if (!Rede.SouServidor) return;
            _t += Time.deltaTime;
            if (_t < 10f) return;
            _t = 0;
            Servidor_.Tique();
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_MythPatch
    {
        /// <summary>
        /// Only the local player's spawn greets the server and reports its style.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(Rede.Servidor, Rede.Ola);
            Estilo.Informa(__instance, true);
        }
    }

    internal static class Refazer
    {
        private static readonly int HashJogador = "Player".GetStableHashCode();

        /// <summary>
        /// Deletion runs before Clear and Generate, so the newly generated content is never caught
        /// by the delete pass. Ownership is claimed before Clear and Generate. Returns the number
        /// of deleted objects, or 0 when the generator has no valid view.
        /// </summary>
        public static int Refaz(DungeonGenerator g, Vector3 centro, Vector3 tamanho)
        {
            if (g == null || g.m_nview == null || !g.m_nview.IsValid()) return 0;
            HashSet<int> daDungeon = PrefabsDaDungeon(g);
            int apagados = ApagaConteudo(centro, tamanho, daDungeon);
            g.m_nview.ClaimOwnership();
            g.Clear();
            int semente = Random.Range(-1073741824, 1073741823);
            g.Generate(semente, ZoneSystem.SpawnMode.Full);
            Plugin.Log.LogInfo($"[Miticas] dungeon {g.name} refeita: {apagados} objeto(s) antigos apagados, semente {semente}, {g.transform.childCount} sala(s).");
            return apagados;
        }

        /// <summary>
        /// Collects name hashes of every networked object that the rooms matching any of the
        /// generator's theme bits, or its door types, can contain. Each room prefab is loaded only
        /// long enough to list its ZNetViews, inactive ones included. Utils.GetPrefabName strips
        /// instance suffixes so the hashes match prefab hashes.
        /// </summary>
        internal static HashSet<int> PrefabsDaDungeon(DungeonGenerator g)
        {
            HashSet<int> hashes = new HashSet<int>();
            foreach (DungeonDB.RoomData sala in DungeonDB.GetRooms())
            {
                if ((sala.m_theme & g.m_themes) == 0) continue;
                sala.m_prefab.Load();
                GameObject prefab = sala.m_prefab.Asset;
                if (prefab != null)
                {
                    foreach (ZNetView v in prefab.GetComponentsInChildren<ZNetView>(true))
                        hashes.Add(Utils.GetPrefabName(v.gameObject.name).GetStableHashCode());
                }
                sala.m_prefab.Release();
            }
            if (g.m_doorTypes != null)
            {
                foreach (DungeonGenerator.DoorDef porta in g.m_doorTypes)
                {
                    if (porta != null && porta.m_prefab != null)
                        hashes.Add(Utils.GetPrefabName(porta.m_prefab.name).GetStableHashCode());
                }
            }
            return hashes;
        }

        private static int ApagaConteudo(Vector3 centro, Vector3 tamanho, HashSet<int> daDungeon)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) return 0;
            List<ZDO> perto = new List<ZDO>();
            List<ZDO> longe = new List<ZDO>();
            // Searches sectors around the center's zone, merges the near and far results, and then
            // filters them to the dungeon box with Area.Dentro.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centro), new SimulationDistance(2, 0, true), perto, longe);
            perto.AddRange(longe);
            int apagados = 0;
            long sessao = ZDOMan.GetSessionID();
            foreach (ZDO zdo in perto)
            {
                if (zdo == null || !Area.Dentro(zdo.GetPosition(), centro, tamanho) || !Apagar(zdo, daDungeon)) continue;
                ZNetView inst = ZNetScene.instance.FindInstance(zdo);
                // A loaded instance is claimed and destroyed through ZNetScene. An unloaded ZDO is
                // given this session as owner first, then destroyed through ZDOMan.
                if (inst != null)
                {
                    ZNetView nview = inst.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid()) nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(inst.gameObject);
                }
                else
                {
                    zdo.SetOwner(sessao);
                    ZDOMan.instance.DestroyZDO(zdo);
                }
                apagados++;
            }
            return apagados;
        }

        /// <summary>
        /// Always kept: players, unknown prefabs, tombstones, item drops and anything with a
        /// creator id. Other characters are deleted unless tamed, even if they are not in the
        /// dungeon set. Everything else is deleted only if its prefab hash came from the dungeon's
        /// rooms or doors.
        /// </summary>
        private static bool Apagar(ZDO z, HashSet<int> daDungeon)
        {
            int hash = z.GetPrefab();
            if (hash == HashJogador) return false;
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            if (prefab == null) return false;
            if (prefab.GetComponent<TombStone>() != null || prefab.GetComponent<ItemDrop>() != null) return false;
            if (z.GetLong(ZDOVars.s_creator, 0L) != 0L) return false;
            if (prefab.GetComponent<Character>() != null) return !z.GetBool(ZDOVars.s_tamed, false);
            return daDungeon.Contains(hash);
        }

        internal static void AoRefazer(long sender, ZDOID gerador)
        {
            // The sender has already regenerated, so it ignores its own broadcast.
            if (sender == Rede.MeuId || Plugin.Instance == null) return;
            Plugin.Instance.StartCoroutine(Recarrega(gerador));
        }

        /// <summary>
        /// Reloads only if this peer has the generator loaded. It polls every 0.5 seconds for up to
        /// 15 seconds for the room data hash to change, then clears and loads the rooms. After a
        /// timeout it reloads anyway with whatever data is present.
        /// </summary>
        private static IEnumerator Recarrega(ZDOID gerador)
        {
            DungeonGenerator g = null;
            foreach (DungeonGenerator d in UnityEngine.Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None))
            {
                if (d != null && d.m_nview != null && d.m_nview.IsValid() && d.m_nview.GetZDO().m_uid == gerador)
                {
                    g = d;
                    break;
                }
            }
            if (g == null) yield break;
            string antes = Assinatura(g);
            float fim = Time.time + 15f;
            while (Time.time < fim && g != null && Assinatura(g) == antes)
                yield return new WaitForSeconds(0.5f);
            if (g == null) yield break;
            g.Clear();
            g.Load();
            if (g.m_loadedRooms != null && g.m_loadedRooms.Length != 0) g.LoadRoomPrefabsAsync();
            Plugin.Log.LogInfo($"[Miticas] dungeon {g.name} recarregada com a estrutura nova ({g.m_loadedRooms?.Length ?? 0} sala(s)).");
        }

        /// <summary>
        /// The MD5 hash is only compared for change detection. A missing view or missing room data
        /// yields an empty string.
        /// </summary>
        private static string Assinatura(DungeonGenerator g)
        {
            if (g.m_nview == null || !g.m_nview.IsValid()) return "";
            byte[] dados;
            if (!g.m_nview.GetZDO().GetByteArray(ZDOVars.s_roomData, out dados) || dados == null) return "";
            using (MD5 md5 = MD5.Create())
                return Convert.ToBase64String(md5.ComputeHash(dados));
        }
    }

    /// <summary>
    /// Holds one run's data in public fields, with no behaviour. Gerador and Chefe are ZDOIDs, the
    /// same kind of id carried by the Ativar package and the ChefeCriado RPC.
    /// </summary>
    internal sealed class Corrida
    {
        public ZDOID Gerador;
        public Vector3 Pos;
        public Vector3 Tamanho;
        public Vector3 Entrada;
        public Bioma Bioma;
        public int Nivel;
        public string Dono;
        public string DonoNome;
        public ZDOID Chefe;
        public int DiaReset;
        public int DiaInicio;
    }
}
