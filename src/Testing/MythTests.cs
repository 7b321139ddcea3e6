/*
 * Integration tests for the mythic-run mod that run inside a live game session. Each test is a
 * coroutine that yields waits, so state published over the network has time to arrive: ZDO values,
 * the client's run list and keys handed back to the inventory. Several tests fake a run by adding
 * a CorridaInfo to Cliente.Corridas or a Corrida to Servidor_.Ativas, act on it, then remove it,
 * so these two static lists are the state the tests share with the mod. Helpers such as
 * LimpaCorridasEm, TiraChaves and LimpaReliquias clear leftovers first, so a test's counts reflect
 * only what it did. Tests that drive server handlers directly return early unless Rede.SouServidor
 * is true.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using HarmonyLib;
using DorsaRo.Chaves;
using DorsaRo.Compat;
using DorsaRo.Core;
using DorsaRo.Corridas;
using DorsaRo.Reliquias;
using UnityEngine;

namespace DorsaRo.Testing
{
    // Integração, rodando no jogo de verdade. Cada uma repara o que mexeu (chave de teste, destrói a
    // criatura que criou).
    internal static class MythTests
    {
        /// <summary>
        /// Group name passed as the first argument of every T.Registrar call below, so all these
        /// tests are registered together.
        /// </summary>
        private const string G = "miticas";

        /// <summary>
        /// Pairs each coroutine method with its description. Passing the method group does not
        /// start the coroutine here.
        /// </summary>
        internal static void Registrar()
        {
            T.Registrar(G, "patches do mod aplicados", Patches);
            T.Registrar(G, "chaves registradas e com nivel", ChavesOk);
            T.Registrar(G, "equipamento de reliquia nos quatro biomas", PoolOk);
            T.Registrar(G, "reliquia sobrevive a gravar e carregar", Persistencia);
            T.Registrar(G, "reliquia: poder no dano, armadura e atributos do Fenvelor", Poder);
            T.Registrar(G, "reliquia: infusao permanente soma dano", Infusao);
            T.Registrar(G, "reliquia e chave fora da venda do mercador", ForaDaVenda);
            T.Registrar(G, "corrida concluida: premio e chave +1", Conclusao);
            T.Registrar(G, "corrida abandonada: chave volta no mesmo nivel", Abandono);
            T.Registrar(G, "escalador: vida sobe na corrida e volta depois", EscaladorOk);
            T.Registrar(G, "ativacao pelo servidor: bioma pelo prefab, segunda chave, conclusao", Ativacao);
            T.Registrar(G, "melhoria na bancada preserva a reliquia", MelhoriaOk);
            T.Registrar(G, "chefe de verdade deixa a chave (chance 100% no teste)", DropDeChefe);
            T.Registrar(G, "chefe mitico da chave: criado, escalado e a morte conclui", ChefeProprio);
            T.Registrar(G, "reliquia equipada nao pesa no recalculo de atributos", Desempenho);
            T.Registrar(G, "morte na corrida: sem lapide e renasce na entrada", MorteNaCorrida);
            T.Registrar(G, "dentro da corrida todos ficam do mesmo lado (dvergr e buscador)", MesmoLado);
            T.Registrar(G, "chave refaz a mina de verdade: estrutura nova e conteudo renovado", RefazMina);
            T.Registrar(G, "chave refaz a caverna de gelo: chefe num ponto alcancavel", RefazCaverna);
            T.Registrar(G, "brilho da reliquia em arma de duas maos e armadura", Brilho);
            T.Registrar(G, "chefe do Fenvelor nao fica dentro da corrida", SemChefeDoFenvelor);
            T.Registrar(G, "comandos de teste: myth_kit e myth_armas", KitsDeTeste);
        }

        /// <summary>
        /// Equips a two-handed atgeir and a chest piece as relics and checks two results: an
        /// integer per equipped prefab published on the player's ZDO, and particle objects hung on
        /// the character's bones. The ZDO values are polled for up to 6 s before the comparisons.
        /// </summary>
        static IEnumerator Brilho()
        {
            var p = Eu;
            if (p == null) { T.Ok(false, "personagem ativo"); yield break; }

            var inv = p.GetInventory();
            var arma = inv.AddItem("AtgeirHimminAfl", 1, 1, 0, 0L, "", false); // duas mãos
            var peito = inv.AddItem("ArmorCarapaceChest", 1, 1, 0, 0L, "", false);
            if (arma == null || peito == null) { T.Ok(false, "itens na mochila"); yield break; }
            // The relic marks are written straight into m_customData instead of rolling a relic,
            // so the expected values are fixed: the weapon gets element Veneno with element damage
            // 10, and the chest gets biome Mistlands.
            arma.m_customData[Reliquia.KRelic] = "1";
            arma.m_customData[Reliquia.KElem] = ((int)Elemento.Veneno).ToString();
            arma.m_customData[Reliquia.KElemDano] = "10";
            peito.m_customData[Reliquia.KRelic] = "1";
            peito.m_customData[Reliquia.KBioma] = ((int)Bioma.Mistlands).ToString();       // nevoa

            p.EquipItem(arma);
            p.EquipItem(peito);

            var zdo = p.m_nview.GetZDO();
            // Each key is built from the prefab name's stable hash, a value any peer can compute
            // for itself. The expected values differ by piece: the weapon publishes its element
            // number, and the chest publishes Particulas.DoBioma of its biome.
            var kArma = "myth_vis_" + "AtgeirHimminAfl".GetStableHashCode();
            var kPeito = "myth_vis_" + "ArmorCarapaceChest".GetStableHashCode();
            // Publicado do dono para os outros: o teste espera pela rede.
            yield return T.EsperaAte(() => zdo.GetInt(kArma, -1) == (int)Elemento.Veneno
                                        && zdo.GetInt(kPeito, -1) == Particulas.DoBioma(Bioma.Mistlands),
                6f, "brilho publicado na rede");

            T.Igual((int)Elemento.Veneno, zdo.GetInt(kArma, -1), "atgeir de duas maos publica o elemento (veneno)");
            T.Igual(Particulas.DoBioma(Bioma.Mistlands), zdo.GetInt(kPeito, -1), "peitoral reliquia das Terras Nebulosas publica o brilho de nevoa");

            int penduradas = 0;
            // GetComponentsInChildren with true also returns inactive transforms, so hidden
            // particle objects are counted too. Matching is by the exact name MYTH_BrilhoReliquia.
            foreach (var t in p.GetComponentsInChildren<Transform>(true))
                if (t.name == "MYTH_BrilhoReliquia") penduradas++;
            T.Ok(penduradas > 0, "particulas penduradas nas pecas (" + penduradas + ")");
            int noTronco = 0;
            // Second pass over the same transforms. A particle counts here only when its direct
            // parent is named Spine1 or Spine2, so one attached to the mesh or to any other bone
            // does not.
            foreach (var t in p.GetComponentsInChildren<Transform>(true))
                if (t.name == "MYTH_BrilhoReliquia" && t.parent != null
                    && (t.parent.name == "Spine1" || t.parent.name == "Spine2")) noTronco++;
            T.Ok(noTronco >= 2, "brilho do peitoral preso aos ossos do tronco, nao a malha (" + noTronco + ")");

            p.UnequipItem(arma); p.UnequipItem(peito);
            yield return T.Espera(1.5f);
            inv.RemoveItem(arma); inv.RemoveItem(peito);
        }

        /// <summary>
        /// Returns a new list, so callers can remove these items from the inventory while they
        /// iterate the result.
        /// </summary>
        private static List<ItemDrop.ItemData> ReliquiasComigo(Player p)
        {
            var r = new List<ItemDrop.ItemData>();
            foreach (var it in p.GetInventory().GetAllItems()) if (Reliquia.Eh(it)) r.Add(it);
            return r;
        }
        /// <summary>
        /// Scans every ItemDrop in the scene and keeps the relics less than 6 m from perto. A drop
        /// that rolled farther away is neither counted nor cleaned.
        /// </summary>
        private static List<ItemDrop> ReliquiasNoChao(Vector3 perto)
        {
            var r = new List<ItemDrop>();
            foreach (var it in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (it != null && Reliquia.Eh(it.m_itemData) && Vector3.Distance(it.transform.position, perto) < 6f) r.Add(it);
            return r;
        }
        /// <summary>
        /// The kit test calls this before and after each admin command, so each count only sees
        /// what that command produced.
        /// </summary>
        private static void LimpaReliquias(Player p)
        {
            foreach (var it in ReliquiasComigo(p)) p.GetInventory().RemoveItem(it);
            foreach (var it in ReliquiasNoChao(p.transform.position))
                ZNetScene.instance.Destroy(it.gameObject);
        }

        /// <summary>
        /// Calls the server's admin handler in-process as this player, which is why it needs the
        /// host. The first command asks for a Montanha armor kit at level 3 and the second for a
        /// Mistlands weapon set at level 2. Results are read after fixed waits, not polled.
        /// </summary>
        static IEnumerator KitsDeTeste()
        {
            var p = Eu;
            if (p == null || !Rede.SouServidor) { T.Ok(false, "precisa ser host"); yield break; }
            LimpaReliquias(p); yield return T.Espera(0.5f);

            Servidor_.AoAdmin(Rede.MeuId, "kit montanha 3");
            yield return T.Espera(1.0f);
            var pecas = ReliquiasComigo(p);
            // Counts relics whose type is Helmet, Chest, Legs or Shoulder. Shoulder is the type
            // the message calls the cape.
            int armaduras = 0; foreach (var it in pecas)
            {
                var t = it.m_shared.m_itemType;
                if (t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest
                    || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder) armaduras++;
            }
            // Two conditions: at least seven armor-type pieces, and no relic of any other type.
            // For example, nine relics that are all armor pass, but nine relics that include one
            // sword fail the equality, because armaduras is then eight.
            T.Ok(armaduras >= 7 && armaduras == pecas.Count, "myth_kit montanha: " + armaduras + " peca(s) de armadura e capa, nada alem disso");
            // TrueForAll on an empty list is true, so this check alone would pass with no relics.
            // The previous check's minimum of seven covers that case.
            T.Ok(pecas.TrueForAll(it => Reliquia.Nivel(it) == 3 && Reliquia.BiomaDe(it) == Bioma.Montanha),
                "todas reliquia da Montanha no nivel +3");
            LimpaReliquias(p);
            yield return T.Espera(0.5f);

            // Arma pode cair no chão: conta também as que estão perto.
            Servidor_.AoAdmin(Rede.MeuId, "armas mistlands 2");
            yield return T.Espera(1.5f);
            var armas = ReliquiasComigo(p);
            foreach (var it in ReliquiasNoChao(p.transform.position)) armas.Add(it.m_itemData);
            int nArmas = 0, nEl = 0;
            var elementos = new HashSet<Elemento>();
            foreach (var it in armas)
            {
                // A weapon adds to the element set only when it carries an element other than
                // Nenhum. Every item, weapon or not, must also not be an armor type.
                if (it.IsWeapon() && Reliquia.ElementoDe(it) != Elemento.Nenhum) { nArmas++; elementos.Add(Reliquia.ElementoDe(it)); }
                var t0 = it.m_shared.m_itemType;
                T.Ok(t0 != ItemDrop.ItemData.ItemType.Helmet && t0 != ItemDrop.ItemData.ItemType.Chest
                    && t0 != ItemDrop.ItemData.ItemType.Legs && t0 != ItemDrop.ItemData.ItemType.Shoulder,
                    it.m_dropPrefab?.name + " nao e armadura");
            }
            nEl = elementos.Count;
            T.Ok(armas.Count >= 10, "myth_armas mistlands: " + armas.Count + " item(ns)");
            // The HashSet drops repeats. Ten swords that all carry fire would give nEl = 1 and
            // fail the minimum of eight distinct elements.
            T.Ok(nEl >= 8, "as armas vieram com os oito elementos em rodizio (" + nEl + ")");
            LimpaReliquias(p);
        }

        /// <summary>
        /// A Dverger created inside a client run and tagged as a Fenvelor boss has to be removed.
        /// The test also checks that the mod has prefixes on both DungeonKeeper methods.
        /// </summary>
        static IEnumerator SemChefeDoFenvelor()
        {
            var p = Eu;
            if (p == null) { T.Ok(false, "personagem ativo"); yield break; }
            // The test point is 25 m ahead. LimpaCorridasEm first drops any run already covering
            // it, so only this test's run applies there.
            var pos = p.transform.position + p.transform.forward * 25f;
            LimpaCorridasEm(pos);

            var info = new CorridaInfo
            {
                Gerador = new ZDOID(1L, 999994u), Pos = pos, Bioma = Bioma.Mistlands, Nivel = 3, Dono = "teste"
            };
            Cliente.Corridas.Add(info);
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab("Dverger"), pos, Quaternion.identity);
            var chefe = go.GetComponent<Character>();
            // The "mmo_dboss" key is what marks this creature as a Fenvelor boss. Without it, the
            // Dverger would just be an ordinary creature.
            chefe.m_nview.GetZDO().Set("mmo_dboss", 5);   // pertence ao Fenvelor
            // The ZDO id is kept before waiting because the Character is destroyed when the
            // removal works. The wait and the check then ask ZDOMan whether that id still exists.
            var depois = chefe.m_nview.GetZDO().m_uid;
            yield return T.EsperaAte(() => ZDOMan.instance.GetZDO(depois) == null, 6f, "chefe do Fenvelor removido");
            T.Ok(ZDOMan.instance.GetZDO(depois) == null, "o chefe de dungeon do Fenvelor sai de dentro da corrida");
            Cliente.Corridas.Remove(info);
            // Os dois prefixos de DungeonKeeper: um no servidor (Handle), outro no cliente (OnSpawnRequest).
            var keeper = Fenvelor.Tipo("ValheimMMO.Dungeons.DungeonKeeper");
            var handle = AccessTools.Method(keeper, "Handle");
            // The ternary keeps Harmony.GetPatchInfo from being called with null. A method that
            // exists but carries no patches also yields null patch info and fails.
            var pHandle = handle != null ? Harmony.GetPatchInfo(handle) : null;
            // A prefix only counts when its Harmony owner id is this mod's. A method missing on
            // the Fenvelor side gives a null patch info and fails the check.
            T.Ok(pHandle != null && pHandle.Prefixes.Any(x => x.owner == Plugin.PluginId),
                 "o guardiao do Fenvelor (servidor) pula dungeon em corrida");
            var onSpawn = AccessTools.Method(keeper, "OnSpawnRequest");
            var pOn = onSpawn != null ? Harmony.GetPatchInfo(onSpawn) : null;
            T.Ok(pOn != null && pOn.Prefixes.Any(x => x.owner == Plugin.PluginId),
                 "o pedido de chefe do Fenvelor (cliente) e barrado em corrida");
        }

        /// <summary>
        /// Shows that a Seeker and a Dverger, enemies by default, become allies inside a Mistlands
        /// run, that the Dverger turns hostile to the player, and that leaving the run restores the
        /// Dverger's faction. The first IsEnemy check is a precondition: if the two were already
        /// allies, the later check would prove nothing.
        /// </summary>
        static IEnumerator MesmoLado()
        {
            var p = Eu;
            if (p == null) { T.Ok(false, "personagem ativo"); yield break; }
            var pos = p.transform.position + p.transform.forward * 30f;
            LimpaCorridasEm(pos);

            var buscador = Object.Instantiate(ZNetScene.instance.GetPrefab("Seeker"), pos, Quaternion.identity).GetComponent<Character>();
            var dvergr = Object.Instantiate(ZNetScene.instance.GetPrefab("Dverger"), pos + Vector3.right * 3f, Quaternion.identity).GetComponent<Character>();
            // Factions are read right after spawning, before any run exists at pos, so they are
            // the prefabs' own values and the target of the restore check.
            var origBuscador = buscador.m_faction;
            var origDvergr = dvergr.m_faction;
            T.Ok(BaseAI.IsEnemy(buscador, dvergr), "fora de corrida, buscador (" + origBuscador + ") e dvergr (" + origDvergr + ") sao inimigos -- o problema existe");

            var info = new CorridaInfo
            {
                Gerador = new ZDOID(1L, 999995u), Pos = pos, Bioma = Bioma.Mistlands, Nivel = 2, Dono = "teste",
            };
            Cliente.Corridas.Add(info);

            var alvo = ChefeMitico.Faccao(Bioma.Mistlands);
            // The Unity null comparisons keep the condition from reading a creature destroyed
            // during the wait. Afterwards, a missing creature fails the test instead of being
            // read.
            yield return T.EsperaAte(() => buscador != null && dvergr != null
                && buscador.m_faction == alvo && dvergr.m_faction == alvo, 5f, "faccao da corrida aplicada");
            if (buscador == null || dvergr == null) { T.Ok(false, "criaturas vivas"); yield break; }

            T.Ok(!BaseAI.IsEnemy(buscador, dvergr), "dentro da corrida os dois ficam do mesmo lado (" + alvo + ")");
            // Checking the Dverger against the player shows that the run faction is hostile to
            // players, not merely shared with the Seeker.
            T.Ok(BaseAI.IsEnemy(dvergr, p), "e o dvergr vira inimigo do jogador, como chefe");

            Cliente.Corridas.Remove(info);
            // The wait also ends if the Dverger is destroyed, and the faction comparison then runs
            // only for a living one. The Seeker's restore is not checked.
            yield return T.EsperaAte(() => dvergr == null || dvergr.m_faction == origDvergr, 5f, "faccao original de volta");
            if (dvergr != null) T.Igual(origDvergr, dvergr.m_faction, "fim da corrida: o dvergr volta a faccao dele");

            if (buscador != null) ZNetScene.instance.Destroy(buscador.gameObject);
            if (dvergr != null)   ZNetScene.instance.Destroy(dvergr.gameObject);
        }

        /// <summary>
        /// Calls Morte.AoMorrer directly instead of killing the player, then runs the two game
        /// paths it affects. CreateTombStone must leave the inventory alone, and FindSpawnPoint
        /// must return the run's entrance. A second call outside any run must leave Morte's flags
        /// unset.
        /// </summary>
        static IEnumerator MorteNaCorrida()
        {
            var p = Eu;
            if (p == null || Game.instance == null) { T.Ok(false, "personagem ativo"); yield break; }

            var inv = p.GetInventory();
            var item = inv.AddItem("Wood", 7, 1, 0, 0L, "", false); // só para provar que não sumiu
            // The count includes the wood stack just added. With 12 stacks before, there must
            // still be 12 after CreateTombStone.
            var itensAntes = inv.GetAllItems().Count;

            var pos = p.transform.position;
            LimpaCorridasEm(pos);
            // The entrance is 3 m from pos along the world forward axis, so a respawn at pos
            // itself would fail the distance check.
            var entrada = pos + Vector3.forward * 3f;
            var info = new CorridaInfo
            {
                Gerador = new ZDOID(1L, 999996u), Pos = pos, Entrada = entrada,
                Bioma = Bioma.Mistlands, Nivel = 2, Dono = "teste"
            };
            Cliente.Corridas.Add(info);

            try
            {
                Morte.AoMorrer(p);
                T.Ok(Morte.SemLapide, "morte dentro da corrida: marcada para nao criar lapide");
                p.CreateTombStone();
                T.Igual(itensAntes, inv.GetAllItems().Count, "a mochila continua com tudo (nenhuma lapide criada)");

                // FindSpawnPoint runs with m_respawnAfterDeath forced true. Both game fields are
                // saved first and written back straight after, so the session's respawn settings
                // are left as they were.
                bool renasce = Game.instance.m_respawnAfterDeath;
                float espera = Game.instance.m_respawnWait;
                Game.instance.m_respawnAfterDeath = true;
                bool achou = Game.instance.FindSpawnPoint(out var onde, out _, 999f);
                Game.instance.m_respawnAfterDeath = renasce;
                Game.instance.m_respawnWait = espera;

                T.Ok(achou, "o jogo aceita o ponto de renascer");
                // A tolerance of 0.01 m means the point returned must be the entrance itself.
                T.Perto(0f, Vector3.Distance(onde, entrada), 0.01f, "renasce no comeco da dungeon, nao na cama");
                // After FindSpawnPoint has used the redirect, RenascerEm must be empty again, so a
                // later death respawns at the usual place.
                T.Ok(!Morte.RenascerEm.HasValue, "o desvio vale uma vez so");
            }
            finally
            {
                // This cleanup runs even when a check throws. It removes the fake run, resets both
                // static Morte fields and takes out the wood stack, so none of them leaks into the
                // check below or into later tests.
                Cliente.Corridas.Remove(info);
                Morte.SemLapide = false; Morte.RenascerEm = null;
                if (item != null) inv.RemoveItem(item);
            }

            // Fora de corrida não marca nem desvia: a lapide é normal.
            Morte.AoMorrer(p);
            // The flags were cleared in finally just before, so any value here comes from this
            // second call, made with the fake run already removed.
            T.Ok(!Morte.SemLapide && !Morte.RenascerEm.HasValue, "fora de corrida a morte e a do jogo");
            yield break;
        }

        /// <summary>
        /// Fingerprints the generator's stored room list by hashing the bytes of ZDOVars.s_roomData
        /// and encoding the digest in Base64. Equal room data gives equal strings. With no room
        /// data it returns an empty string, so two such reads compare equal.
        /// </summary>
        static string Assinatura(DungeonGenerator g)
        {
            g.m_nview.GetZDO().GetByteArray(ZDOVars.s_roomData, out var dados);
            if (dados == null) return "";
            return System.Convert.ToBase64String(MD5.Create().ComputeHash(dados));
        }

        /// <summary>
        /// Lists the ids of ZDOs inside the box given by centro and tam whose prefab hash is in
        /// prefabs. FindSectorObjects fills two lists for the sectors around centro's zone, and
        /// both are merged so an object is found whichever list it lands in.
        /// </summary>
        static List<ZDOID> ConteudoDe(Vector3 centro, Vector3 tam, HashSet<int> prefabs)
        {
            var perto = new List<ZDO>();
            var longe = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centro), new SimulationDistance(2, 0, true), perto, longe);
            perto.AddRange(longe);
            var r = new List<ZDOID>();
            foreach (var z in perto)
                if (z != null && Area.Dentro(z.GetPosition(), centro, tam) && prefabs.Contains(z.GetPrefab()))
                    r.Add(z.m_uid);
            return r;
        }

        /// <summary>
        /// Reproduces a workbench upgrade by hand: between Melhoria.Comecar and Melhoria.Terminar,
        /// the relic is removed and a quality-2 item of the same prefab is added at the same grid
        /// position. The new item must carry the relic marks and the level, and an item added after
        /// Terminar must stay ordinary.
        /// </summary>
        static IEnumerator MelhoriaOk()
        {
            var p = Eu;
            if (p == null) { T.Ok(false, "personagem ativo"); yield break; }
            var inv = p.GetInventory();
            var spec = Reliquia.Sorteia(Bioma.Montanha, 5, Categoria.Nenhuma);
            // The test-only mark lets the new item be recognised as carrying this relic's data.
            spec.Dados["myth_teste"] = "melhoria";
            var original = Reliquia.Materializa(p, spec);
            T.Ok(original != null, "reliquia criada");
            if (original == null) yield break;
            var pos = original.m_gridPos;
            var prefab = original.m_dropPrefab.name;

            // Replica a troca da bancada: entre Melhoria.Comecar/Terminar, remove o item e reinsere
            // com qualidade 2 na mesma posição.
            Melhoria.Comecar(original);
            inv.RemoveItem(original);
            var novo = inv.AddItem(prefab, 1, 2, 0, 0L, "", pos, false, false, true);
            // Terminar closes the window, so the item added further down must not pick up any
            // marks.
            Melhoria.Terminar();

            T.Ok(novo != null, "item melhorado criado");
            if (novo == null) yield break;
            T.Igual(2, novo.m_quality, "qualidade subiu para 2");
            T.Ok(Reliquia.Eh(novo) && novo.m_customData.TryGetValue("myth_teste", out var v) && v == "melhoria",
                 "as marcas da reliquia vieram para o item novo");
            T.Igual(5, Reliquia.Nivel(novo), "nivel da reliquia preservado");

            // Added after Terminar, with a different AddItem overload and quality 1. If this were
            // a relic, marks would be reaching items outside the upgrade.
            var comum = inv.AddItem(prefab, 1, 1, 0, 0L, "", false, false);
            T.Ok(comum != null && !Reliquia.Eh(comum), "item comum criado depois continua comum");
            inv.RemoveItem(novo);
            if (comum != null) inv.RemoveItem(comum);
        }

        /// <summary>
        /// Spawns Eikthyr, makes the key drop certain, kills the boss with one hit, and looks for a
        /// key dropped within 15 m of the spawn point in the next 8 s. The original chance and save
        /// flag are put back in finally.
        /// </summary>
        static IEnumerator DropDeChefe()
        {
            var p = Eu;
            if (p == null) { T.Ok(false, "personagem ativo"); yield break; }
            var eik = ZNetScene.instance?.GetPrefab("Eikthyr");
            if (eik == null) { T.Ok(false, "prefab Eikthyr"); yield break; }

            var chanceAntes = Cfg.KeyDropChance.Value;
            // Sem isto, Cfg.KeyDropChance.Value = 1f gravaria o arquivo de configuração do usuário.
            var salvaAntes = Plugin.Instance.Config.SaveOnConfigSet;
            Plugin.Instance.Config.SaveOnConfigSet = false;
            Cfg.KeyDropChance.Value = 1f;
            try
            {
                var pos = p.transform.position + p.transform.forward * 6f;
                var go = Object.Instantiate(eik, pos, Quaternion.identity);
                var chefe = go.GetComponent<Character>();
                yield return T.Espera(1f); // Awake do bicho
                T.Ok(chefe != null && chefe.IsBoss(), "Eikthyr e chefe (m_boss)");
                // This early exit is inside the try, so the finally block still restores the
                // config.
                if (chefe == null) yield break;

                var hit = new HitData();
                // 1e10 is far above any creature's health, so this single Damage call kills the
                // boss.
                hit.m_damage.m_damage = 1e10f;
                hit.m_point = chefe.transform.position;
                chefe.Damage(hit);

                ItemDrop achada = null;
                // The condition stores the key it finds in the captured achada, so the checks
                // after the wait can read it. Distance is measured from the spawn point, not from
                // where the boss died.
                yield return T.EsperaAte(() =>
                {
                    foreach (var it in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                        if (Chaves.Chaves.EhChave(it.m_itemData, out _) && Vector3.Distance(it.transform.position, pos) < 15f)
                        { achada = it; return true; }
                    return false;
                }, 8f, "chave no chao perto do chefe");
                T.Ok(achada != null, "o chefe deixou uma Chave Mitica");
                if (achada != null)
                {
                    T.Igual(Cfg.KeyDropLevel.Value, Chaves.Chaves.Nivel(achada.m_itemData), "a chave cai no nivel configurado");
                    ZNetScene.instance.Destroy(achada.gameObject);
                }
            }
            finally
            {
                // The order matters. The chance is restored while SaveOnConfigSet is still false,
                // so putting back the old value does not write the file either. Only then is the
                // save flag restored.
                Cfg.KeyDropChance.Value = chanceAntes;
                Plugin.Instance.Config.SaveOnConfigSet = salvaAntes;
            }
        }

        /// <summary>
        /// Times Fenvelor's ItemBonuses.For on a relic helmet through reflection. One warm-up call
        /// is followed by 5000 timed calls that must take under 100 ms in total, about 20 µs per
        /// call on average. A missing method fails the test before any timing.
        /// </summary>
        static IEnumerator Desempenho()
        {
            var m = AccessTools.Method(Fenvelor.Tipo("ValheimMMO.Progression.ItemBonuses"),
                         "For", new[] { typeof(ItemDrop.ItemData) });
            if (m == null) { T.Ok(false, "ItemBonuses.For do Fenvelor"); yield break; }

            var re = Cria("HelmetCarapace");
            re.m_customData[Reliquia.KRelic] = "1";
            re.m_customData[Reliquia.KMult] = "1.2";
            re.m_customData[Reliquia.KAttr] = "3:2";
            var peca = new object[] { re };
            // The warm-up call sits outside the stopwatch, so one-time costs such as JIT
            // compilation are not counted.
            m.Invoke(null, peca); // aquece
            var w = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < 5000; i++) m.Invoke(null, peca);
            w.Stop();
            T.Ok(w.ElapsedMilliseconds < 100, "5000 recalculos numa reliquia em " + w.ElapsedMilliseconds + " ms (limite 100)");
            yield break;
        }

        // Primeiro prefab com gerador de dungeon cujo tema pertence ao bioma pedido.
        static int PrefabDeGerador(Bioma b)
        {
            // Walks the registered prefabs in their stored order and returns the stable name hash
            // of the first one whose DungeonGenerator has themes that Biomas.DoTema maps to b. The
            // generator search includes inactive children. It returns 0 when none match, and the
            // caller treats 0 as not found.
            foreach (var go in ZNetScene.instance.m_prefabs)
            {
                var gen = go != null ? go.GetComponentInChildren<DungeonGenerator>(true) : null;
                if (gen != null && Biomas.DoTema(gen.m_themes, out var tema) && tema == b)
                    return go.name.GetStableHashCode();
            }
            return 0;
        }

        /// <summary>
        /// Calls the server's activation handler with crafted packets against a generator ZDO made
        /// for the test. It covers a key of the wrong biome, a valid key, and a second key on a
        /// dungeon already running, then concludes the run. TiraChaves empties the keys before each
        /// step that waits for one, so a NivelDaChave above zero means a key was just returned.
        /// </summary>
        static IEnumerator Ativacao()
        {
            var p = Eu;
            if (p == null || !Rede.SouServidor || ZDOMan.instance == null)
            { T.Ok(false, "precisa ser host"); yield break; }
            TiraChaves(Eu);

            int gerPrefab = PrefabDeGerador(Bioma.Mistlands);
            T.Ok(gerPrefab != 0, "achei um prefab de gerador de mina infestada");
            if (gerPrefab == 0) yield break;

            // The ZDO is offset 4000 m on x and z from the player, far from the runs other tests
            // create at or near the player's position. It is made persistent.
            var pos = p.transform.position + new Vector3(4000f, 0f, 4000f);
            var gen = ZDOMan.instance.CreateNewZDO(pos, gerPrefab);
            gen.SetPrefab(gerPrefab);
            gen.Persistent = true;
            // The packet names biome Cinzas for a generator whose theme is Mistlands. The server
            // must refuse it and hand the level-5 key back.
            Servidor_.AoAtivar(Rede.MeuId, Rede.PacoteAtivar(gen.m_uid, Bioma.Cinzas, 5, pos, Vector3.zero, Vector3.zero));
            yield return T.EsperaAte(() => NivelDaChave(Eu, Bioma.Cinzas) > 0, 5f, "chave recusada de volta");
            T.Igual(5, NivelDaChave(Eu, Bioma.Cinzas), "chave de outro bioma recusada pelo servidor e devolvida no mesmo nivel");
            T.Ok(!Servidor_.Ativas.Exists(r => r.Gerador == gen.m_uid), "sem corrida depois da recusa");

            TiraChaves(Eu);
            Servidor_.AoAtivar(Rede.MeuId, Rede.PacoteAtivar(gen.m_uid, Bioma.Mistlands, 3, pos, Vector3.zero, Vector3.zero));
            // Checked with no wait, so AoAtivar must add the run before returning. The client's
            // view is then polled for up to 3 s.
            T.Ok(Servidor_.Ativas.Exists(r => r.Gerador == gen.m_uid && r.Nivel == 3), "corrida Mistlands +3 ativa sem chefe do Fenvelor");
            yield return T.EsperaAte(() => Cliente.Em(pos) != null, 3f, "cliente sabe da corrida");
            T.Ok(Cliente.Em(pos)?.Nivel == 3, "o cliente recebeu a lista com o nivel certo");

            // Same generator, now with level 8. The run already exists, so the key must come back
            // at level 8.
            Servidor_.AoAtivar(Rede.MeuId, Rede.PacoteAtivar(gen.m_uid, Bioma.Mistlands, 8, pos, Vector3.zero, Vector3.zero));
            yield return T.EsperaAte(() => NivelDaChave(Eu, Bioma.Mistlands) > 0, 5f, "segunda chave de volta");
            T.Igual(8, NivelDaChave(Eu, Bioma.Mistlands), "segunda chave na mesma dungeon e recusada");

            TiraChaves(Eu);
            // Concludes the run found by its generator id. The level-3 run returns a Mistlands key
            // at 3 + 1 = 4 and drops off the client list.
            Servidor_.Conclui(Servidor_.Ativas.Find(r => r.Gerador == gen.m_uid));
            yield return T.EsperaAte(() => NivelDaChave(Eu, Bioma.Mistlands) > 0, 5f, "chave +1");
            T.Igual(4, NivelDaChave(Eu, Bioma.Mistlands), "chefe morto: chave volta +4");
            T.Ok(Cliente.Em(pos) == null, "a corrida sumiu da lista do cliente");
            TiraChaves(Eu);
            ZDOMan.instance.DestroyZDO(gen);
        }

        /// <summary>
        /// Builds a level-4 Mistlands run on the server by hand, spawns its boss with
        /// ChefeMitico.Cria and reports it with AoChefeCriado. It then checks that the boss is a
        /// real boss with the expected name and scaled health, and that killing it concludes the
        /// run.
        /// </summary>
        static IEnumerator ChefeProprio()
        {
            var p = Eu;
            if (p == null || !Rede.SouServidor) { T.Ok(false, "precisa ser host"); yield break; }
            TiraChaves(Eu);
            var gen = new ZDOID(1L, 999997u);
            var pos = p.transform.position;
            LimpaCorridasEm(pos);
            // Chefe starts as ZDOID.None, so the equality check further down shows that
            // AoChefeCriado wrote the id into this same object in Servidor_.Ativas.
            var corrida = new Corrida
            {
                Gerador = gen, Pos = pos, Bioma = Bioma.Mistlands, Nivel = 4, Dono = Rede.IdDe(Rede.MeuId, out var nome), DonoNome = nome,
                Chefe = ZDOID.None, DiaInicio = Dia.Hoje()
            };
            Servidor_.Ativas.Add(corrida);
            // Spawned 7 m ahead of the player and given the run's generator id, which the server
            // then uses to match the boss to this run.
            var chefeId = ChefeMitico.Cria(Bioma.Mistlands, 4, pos + p.transform.forward * 7f, gen, 1);
            T.Ok(chefeId != ZDOID.None, "chefe mitico criado (" + ChefeMitico.Prefab(Bioma.Mistlands) + ")");
            if (chefeId == ZDOID.None) yield break;
            Servidor_.AoChefeCriado(Rede.MeuId, gen, chefeId);
            T.Igual(chefeId, corrida.Chefe, "o servidor registrou o chefe da corrida");

            var go = ZNetScene.instance.FindInstance(chefeId);
            var chefe = go != null ? go.GetComponent<Character>() : null;
            T.Ok(chefe != null && chefe.IsBoss(), "e chefe de verdade (barra de chefe)");
            if (chefe == null) yield break;
            T.Ok(chefe.m_name.Contains("Chefe Mítico"), "nome proprio: " + chefe.m_name);
            // Expected maximum health is the biome's base health times Escala.Vida(4), within 1
            // point.
            T.Perto(ChefeMitico.VidaBase(Bioma.Mistlands) * Escala.Vida(4), chefe.GetMaxHealth(), 1.0f,
                    "vida = base do bioma x escala do nivel +4");

            var hit = new HitData();
            hit.m_damage.m_damage = 1e10f;
            hit.m_point = chefe.transform.position;
            chefe.Damage(hit);
            // The death must reach the server, conclude the run and return a Mistlands key at 4 +
            // 1 = 5 within 8 s.
            yield return T.EsperaAte(() => NivelDaChave(Eu, Bioma.Mistlands) > 0, 8f, "chave +1 depois da morte do chefe");
            T.Igual(5, NivelDaChave(Eu, Bioma.Mistlands), "matar o chefe mitico conclui: chave volta +5");
            T.Ok(!Servidor_.Ativas.Contains(corrida), "corrida concluida");
            TiraChaves(Eu);
        }

        /// <summary>
        /// Expression-bodied, so it reads Player.m_localPlayer on every access. After a respawn it
        /// refers to the current player, and the waits in RefazDungeon rely on that.
        /// </summary>
        private static Player Eu => Player.m_localPlayer;


        static IEnumerator Patches()
        {
            // Names in Plugin.PatchesComFalha are joined with " | " into the message, so a failure
            // lists every refused patch.
            T.Ok(Plugin.PatchesComFalha.Count == 0, "nenhum patch recusado: " + string.Join(" | ", Plugin.PatchesComFalha));
            yield break;
        }

        static IEnumerator ChavesOk()
        {
            // With ObjectDB.instance null, the ?. yields null and every biome fails.
            foreach (var b in Biomas.Todos)
                T.Ok(ObjectDB.instance?.GetItemPrefab(Biomas.Prefab(b)) != null, "prefab " + Biomas.Prefab(b) + " no ObjectDB");

            var p = Eu;
            if (p == null) { T.Ok(false, "personagem ativo"); yield break; }
            var item = p.GetInventory().AddItem(Biomas.Prefab(Bioma.Mistlands), 1, 1, 0, 0L, "", false);
            T.Ok(item != null, "chave entra na mochila");
            if (item == null) yield break;
            // Writes level 7 and reads it back from the same item. EhChave must then recognise the
            // item and report its biome through the out parameter.
            Chaves.Chaves.DefineNivel(item, 7);
            T.Igual(7, Chaves.Chaves.Nivel(item), "nivel gravado na chave");
            T.Ok(Chaves.Chaves.EhChave(item, out var bioma) && bioma == Bioma.Mistlands, "chave reconhecida com o bioma certo");
            p.GetInventory().RemoveItem(item);
        }

        // Cada bioma tem de ter itens na lista. Lista o que há na saída.
        static IEnumerator PoolOk()
        {
            // For every biome, the pool must be non-empty, and each entry must be an armor piece,
            // a shield, or a weapon with positive total damage at quality 1.
            foreach (var b in Biomas.Todos)
            {
                var pool = Pool.Do(b);
                T.Ok(pool.Count > 0, Biomas.Nome(b) + ": " + pool.Count + " item(ns) na lista");
                foreach (var prefab in pool)
                {
                    var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;
                    var t = item.m_shared.m_itemType;
                    T.Ok(t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest
                        || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder
                        || t == ItemDrop.ItemData.ItemType.Shield || (item.IsWeapon() && item.GetDamage(1, 0f).GetTotalDamage() > 0f),
                        prefab + " e arma com dano, armadura ou escudo (" + t + ")");
                }
                T.Nota(Biomas.Nome(b) + ": " + string.Join(", ", pool));
            }
            yield break;
        }

        /// <summary>
        /// Returns the first inventory item whose custom data holds marca with exactly valor, or
        /// null. Items with no custom-data dictionary are skipped.
        /// </summary>
        static ItemDrop.ItemData Achar(Player p, string marca, string valor)
        {
            foreach (var it in p.GetInventory().GetAllItems())
                if (it.m_customData != null && it.m_customData.TryGetValue(marca, out var v) && v == valor) return it;
            return null;
        }

        /// <summary>
        /// Rolls a level-9 Mistlands relic and saves the player into a ZPackage, then loads it back
        /// into the same player. It finds the relic again by its test mark and checks level,
        /// multiplier and quality.
        /// </summary>
        static IEnumerator Persistencia()
        {
            var p = Eu;
            if (p == null) { T.Ok(false, "personagem ativo"); yield break; }

            var spec = Reliquia.Sorteia(Bioma.Mistlands, 9, Categoria.Nenhuma);
            T.Ok(spec != null, "sorteio de reliquia");
            if (spec == null) yield break;
            spec.Dados["myth_teste"] = "persist"; // marca própria do teste
            var criada = Reliquia.Materializa(p, spec);
            T.Ok(criada != null && Reliquia.Eh(criada), "reliquia criada na mochila");

            var pkg = new ZPackage();
            p.Save(pkg);
            // Rewinds the package after Save, so Load reads from its start.
            pkg.SetPos(0);
            p.m_knownStations.Clear();
            p.Load(pkg);

            // Looked up by the mark rather than through criada, so the check holds whatever item
            // objects Load rebuilds.
            var depois = Achar(p, "myth_teste", "persist");
            T.Ok(depois != null, "reliquia continua na mochila depois de gravar e carregar");
            if (depois != null)
            {
                T.Igual(9, Reliquia.Nivel(depois), "nivel preservado");
                T.Perto(Escala.MultReliquia(9), Reliquia.Mult(depois), 0.001f, "multiplicador preservado");
                T.Igual(1, depois.m_quality, "nasce na qualidade 1 (pode ser melhorada)");
                p.GetInventory().RemoveItem(depois);
            }
        }

        /// <summary>
        /// Builds a free-standing item for direct checks: a clone of the prefab's item data at
        /// quality 1, with m_dropPrefab set to the source and its own new custom-data dictionary
        /// for the test's marks. The item is not added to any inventory.
        /// </summary>
        private static ItemDrop.ItemData Cria(string prefab)
        {
            var src = ObjectDB.instance.GetItemPrefab(prefab);
            var it = src.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = src; it.m_quality = 1; it.m_customData = new Dictionary<string, string>();
            return it;
        }

        static IEnumerator Poder()
        {
            // Two clones of the same sword: one marked as a relic with multiplier 1.4 and
            // attribute "0:2", the other left plain as the baseline.
            var ref1 = Cria("SwordMistwalker");
            var normal = Cria("SwordMistwalker");
            ref1.m_customData[Reliquia.KRelic] = "1";
            ref1.m_customData[Reliquia.KMult] = "1.4";
            ref1.m_customData[Reliquia.KAttr] = "0:2"; // +2 de Vitalidade
            float baseD = normal.GetDamage().GetTotalDamage();
            float b = ref1.GetDamage().GetTotalDamage();
            // For a baseline total of 100, the relic must give between 139.5 and 140.5.
            T.Perto(baseD * 1.4f, b, 0.5f, "dano da reliquia x1,4 (" + baseD.ToString("0") + " -> " + b.ToString("0") + ")");

            var ref2 = Cria("HelmetCarapace");
            var carapaca = Cria("HelmetCarapace");
            ref2.m_customData[Reliquia.KRelic] = "1";
            ref2.m_customData[Reliquia.KMult] = "1.4";
            T.Perto(carapaca.GetArmor() * 1.4f, ref2.GetArmor(), 0.05f, "armadura da reliquia x1,4");

            // Index 0 of the Fenvelor bonus array is Vitality. The "0:2" attribute must add at
            // least 2 there and to the total.
            int[] antes = T.BonusDoFenvelor(normal);
            int[] depois = T.BonusDoFenvelor(ref1);
            // Sums all entries of both arrays. The total must also rise by 2 or more, so the extra
            // Vitality cannot be offset by a loss elsewhere.
            int totalAntes = 0, totalDepois = 0;
            foreach (var v in antes) totalAntes += v;
            foreach (var v in depois) totalDepois += v;
            T.Ok(depois[0] >= antes[0] + 2, "+2 de Vitalidade extra somado ao bonus do Fenvelor (" + antes[0] + " -> " + depois[0] + ")");
            T.Ok(totalDepois >= totalAntes + 2, "bonus total de atributos sobe (" + totalAntes + " -> " + totalDepois + ")");
            yield break;
        }

        /// <summary>
        /// Calls the patch's Aplica directly on empty HitData with element damage 10 and null as
        /// the last argument. The expected values fix the combo factors: index 1 gives 2.0 (fire 10
        /// becomes 20) and index 0 gives 1.3 (lightning 10 becomes 13). Each result must land in
        /// its element's damage field.
        /// </summary>
        static IEnumerator Infusao()
        {
            var h = new HitData();
            Attack_ModifyDamage_ReliquiaPatch.Aplica(h, Elemento.Fogo, 10f, 1, null);
            T.Perto(20f, h.m_damage.m_fire, 0.01f, "fogo 10 x combo 2,0 = 20");
            var h2 = new HitData();
            Attack_ModifyDamage_ReliquiaPatch.Aplica(h2, Elemento.Raio, 10f, 0, null);
            T.Perto(13f, h2.m_damage.m_lightning, 0.01f, "raio 10 x combo 1,3 = 13");
            yield break;
        }

        static IEnumerator ForaDaVenda()
        {
            var espada = Cria("SwordMistwalker");
            espada.m_customData[Reliquia.KRelic] = "1";
            // Both items come from Cria and sit in no inventory. For each, T.MercadorVende must
            // return false.
            T.Ok(!T.MercadorVende(espada), "reliquia nao aparece para vender");
            T.Ok(!T.MercadorVende(Cria(Biomas.Prefab(Bioma.Cinzas))), "chave nao aparece para vender");
            yield break;
        }

        /// <summary>
        /// Returns the highest level among the player's keys of biome b, or 0 when there are none.
        /// For example, keys of that biome at 3 and 8 give 8. The waits treat a value above 0 as a
        /// key having come back.
        /// </summary>
        static int NivelDaChave(Player p, Bioma b)
        {
            int n = 0;
            foreach (var it in p.GetInventory().GetAllItems())
                if (Chaves.Chaves.EhChave(it, out var f) && f == b) n = Mathf.Max(n, Chaves.Chaves.Nivel(it));
            return n;
        }

        /// <summary>
        /// Removes server and client runs whose area contains pos, so a run left at the same spot
        /// by an earlier round cannot change this test's outcome. The server list is saved with
        /// Grava only when something was removed.
        /// </summary>
        static void LimpaCorridasEm(Vector3 pos)
        {
            int n = Servidor_.Ativas.RemoveAll(r => Area.Dentro(pos, r.Pos));
            n += Cliente.Corridas.RemoveAll(c => Area.Dentro(pos, c.Pos));
            if (n > 0) { Servidor_.Grava(); T.Nota(n + " corrida(s) de rodada anterior removida(s) do ponto de teste"); }
        }

        static void TiraChaves(Player p)
        {
            // Iterates a copy of the inventory list, so removing keys does not change the sequence
            // being enumerated.
            foreach (var it in new List<ItemDrop.ItemData>(p.GetInventory().GetAllItems()))
                if (Chaves.Chaves.EhChave(it, out _)) p.GetInventory().RemoveItem(it);
        }

        /// <summary>
        /// Builds a server-side run at the player's position with biome Norte, a fixed generator
        /// id, the local player as owner and no boss, starting today. Callers add it to
        /// Servidor_.Ativas themselves.
        /// </summary>
        static Corrida CorridaFalsa(Player p, int nivel)
        {
            var dono = Rede.IdDe(Rede.MeuId, out var nome);
            return new Corrida
            {
                Gerador = new ZDOID(1L, 999999u), Pos = p.transform.position, Bioma = Bioma.Norte, Nivel = nivel,
                Dono = dono, DonoNome = nome, Chefe = ZDOID.None, DiaReset = 0, DiaInicio = Dia.Hoje()
            };
        }

        /// <summary>
        /// Concludes a level-6 fake run directly. For a lone player it expects a Norte key at 6 + 1
        /// = 7, more relics than before, and the run gone from the server list. Relics already held
        /// are counted first, so earlier items do not affect the check.
        /// </summary>
        static IEnumerator Conclusao()
        {
            var p = Eu;
            if (p == null || !Rede.SouServidor) { T.Ok(false, "precisa ser host (servidor local)"); yield break; }
            TiraChaves(Eu);
            int reliquiasAntes = 0;
            foreach (var it in p.GetInventory().GetAllItems())
                if (Reliquia.Eh(it)) reliquiasAntes++;

            var corrida = CorridaFalsa(p, 6);
            Servidor_.Ativas.Add(corrida);
            Servidor_.Conclui(corrida);
            yield return T.EsperaAte(() => NivelDaChave(Eu, Bioma.Norte) > 0, 5f, "chave de volta");
            T.Igual(7, NivelDaChave(Eu, Bioma.Norte), "a chave voltou um nivel acima (+6 -> +7)");
            int reliquiasDepois = 0;
            foreach (var it in p.GetInventory().GetAllItems()) if (Reliquia.Eh(it)) reliquiasDepois++;
            T.Ok(reliquiasDepois > reliquiasAntes, "sozinho na corrida, a reliquia garantida veio para mim");
            T.Ok(!Servidor_.Ativas.Contains(corrida), "corrida saiu da lista");
            TiraChaves(Eu);
        }

        static IEnumerator Abandono()
        {
            var p = Eu;
            if (p == null || !Rede.SouServidor) { T.Ok(false, "precisa ser host (servidor local)"); yield break; }
            TiraChaves(Eu);
            var corrida = CorridaFalsa(p, 4);
            Servidor_.Ativas.Add(corrida);
            // Abandoning must return the key at the run's own level, 4, with no +1.
            Servidor_.Abandona(corrida, "teste");
            yield return T.EsperaAte(() => NivelDaChave(Eu, Bioma.Norte) > 0, 5f, "chave de volta");
            T.Igual(4, NivelDaChave(Eu, Bioma.Norte), "a chave voltou no MESMO nivel");
            TiraChaves(Eu);
        }

        // Só no cliente: não depende do servidor aceitar nada
        static IEnumerator EscaladorOk()
        {
            var p = Eu;
            if (p == null) { T.Ok(false, "personagem ativo"); yield break; }
            var esq = ZNetScene.instance?.GetPrefab("Skeleton");
            if (esq == null) { T.Ok(false, "prefab Skeleton"); yield break; }

            var pos = p.transform.position + p.transform.forward * 4f;
            LimpaCorridasEm(pos);
            var go = Object.Instantiate(esq, pos, Quaternion.identity);
            var c = go.GetComponent<Character>();
            yield return T.Espera(1f);
            // Read one second after spawning, before any run exists at pos, as the unscaled
            // baseline.
            var original = c.GetMaxHealth();

            var info = new CorridaInfo { Gerador = new ZDOID(1L, 999998u), Pos = pos, Bioma = Bioma.Montanha, Nivel = 5, Dono = "teste" };
            Cliente.Corridas.Add(info);
            // Scaling is observed through the creature's ZDO value Escalador.ZNivel reaching the
            // run level 5. The health check runs only if the skeleton still exists.
            yield return T.EsperaAte(() => c != null && c.m_nview.GetZDO().GetInt(Escalador.ZNivel, 0) == 5, 6f, "escala aplicada");
            if (c != null) T.Perto(original * Escala.Vida(5), c.GetMaxHealth(), 1f, "vida x" + Escala.Vida(5).ToString("0.00") + " dentro da corrida");

            Cliente.Corridas.Remove(info);
            // Removing the run must set ZNivel back to 0 and return max health to the baseline.
            yield return T.EsperaAte(() => c != null && c.m_nview.GetZDO().GetInt(Escalador.ZNivel, 0) == 0, 6f, "escala desfeita");
            if (c != null) T.Perto(original, c.GetMaxHealth(), 1f, "vida volta ao normal quando a corrida acaba");
            if (c != null) ZNetScene.instance.Destroy(c.gameObject);
        }

        static IEnumerator RefazMina()
        {
            return RefazDungeon("DvergrTown", Bioma.Mistlands, "mina");
        }

        static IEnumerator RefazCaverna()
        {
            return RefazDungeon("MountainCave", Bioma.Montanha, "caverna");
        }

        /// <summary>
        /// Teleports to the nearest location whose prefab name contains local and waits for a
        /// mythic dungeon of that biome with the player at its entrance. It then rebuilds the
        /// dungeon with Refazer.Refaz and checks that the room list and tracked objects were
        /// replaced. Finally, the respawn point and the boss spawn point must both lie inside the
        /// dungeon's box.
        /// </summary>
        static IEnumerator RefazDungeon(string local, Bioma bioma, string nome)
        {
            // Waits up to 30 s for a settled player: no pending _RequestRespawn invoke, alive, and
            // not mid-teleport.
            yield return T.EsperaAte(() => Game.instance != null && !Game.instance.IsInvoking("_RequestRespawn")
                                       && Eu != null && !Eu.IsDead() && !Eu.IsTeleporting(), 30f, "personagem vivo e parado");
            var p = Eu;
            if (p == null || ZoneSystem.instance == null) { T.Ok(false, "personagem ativo"); yield break; }

            Vector3? alvo = null;
            var melhor = float.MaxValue;
            // The nearest match wins. With matches 800 m and 300 m away, alvo ends at the 300 m
            // one. Entries with no location or no prefab name are skipped.
            foreach (var li in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (li.m_location == null || li.m_location.m_prefabName == null) continue;
                if (!li.m_location.m_prefabName.Contains(local)) continue;
                var d = Vector3.Distance(li.m_position, p.transform.position);
                if (d < melhor) { melhor = d; alvo = li.m_position; }
            }
            T.Ok(alvo.HasValue, nome + " (" + local + ") no mundo de teste");
            if (!alvo.HasValue) yield break;

            p.SetGodMode(true);
            bool foi = false;
            // Once TeleportTo returns true, the || short-circuit skips the call on every later
            // poll, and the condition stays true.
            yield return T.EsperaAte(() =>
                foi = foi || (Eu != null && Eu.TeleportTo(alvo.Value + Vector3.up * 1.5f, Eu.transform.rotation, true)),
                15f, "teleporte aceito");

            DungeonGenerator g = null;
            yield return T.EsperaAte(() =>
            {
                foreach (var d in Cliente.Dungeons(Eu.transform.position))
                    if (d.NaEntrada && d.Mitica && d.Bioma == bioma) { g = d.Gen; return true; }
                return false;
            }, 60f, nome + " carregada, jogador na entrada");
            // God mode, turned on for the teleport and the load, is switched off as soon as the
            // dungeon wait ends, whether a dungeon was found or not.
            Eu?.SetGodMode(false);
            if (g == null) yield break;

            // Deixa o Awake dos prefabs carregados terminar antes de contar
            yield return T.Espera(3f);
            // This box is reused for both content lists, the entrance and the boss point below.
            Area.CaixaDe(g, out var centro, out var tam);

            string assinaturaAntes = Assinatura(g);
            var conteudoAntes = ConteudoDe(centro, tam, Refazer.PrefabsDaDungeon(g));
            T.Ok(conteudoAntes.Count > 0, "mina com conteudo antes (" + conteudoAntes.Count + " objeto(s))");

            // Refaz returns how many objects it deleted. The 2 s wait gives the new rooms and
            // content time to appear.
            int apagados = Refazer.Refaz(g, centro, tam);
            yield return T.Espera(2f);

            T.Ok(Assinatura(g) != assinaturaAntes, "a lista de salas mudou (estrutura nova)");
            T.Ok(g.transform.childCount > 0, "salas novas na cena (" + g.transform.childCount + ")");
            // The deleted count may exceed the earlier list, which was limited to the dungeon's
            // prefabs inside the box.
            T.Ok(apagados >= conteudoAntes.Count, "conteudo antigo apagado (" + apagados + ")");

            int aindaVivos = 0;
            foreach (var uid in conteudoAntes)
                if (ZDOMan.instance.GetZDO(uid) != null) aindaVivos++;
            T.Igual(0, aindaVivos, "nenhum objeto antigo da mina sobrou");

            // The prefab set is read again from g after the rebuild, and the same box is searched.
            var novo = ConteudoDe(centro, tam, Refazer.PrefabsDaDungeon(g));
            T.Ok(novo.Count > 0, "conteudo novo criado (" + novo.Count + " objeto(s): spawners, baus, portas)");

            var entrada = Cliente.EntradaDe(centro, tam, Eu.transform.position);
            T.Ok(Area.Dentro(entrada, centro, tam), "comeco da dungeon (renascimento) achado pela porta, DENTRO da mina: " + entrada.ToString("F1"));
            // The ray starts 1 m above the entrance and is 4 m long, so ground must lie within 3 m
            // below the point.
            T.Ok(Physics.Raycast(entrada + Vector3.up, Vector3.down, 4f), "ha chao sob o ponto de renascimento");

            var chefe = ChefeMitico.PontoDeNascer(centro, tam, entrada);
            T.Ok(Area.Dentro(chefe, centro, tam), "o chefe nasceria dentro da " + nome + " (" + chefe.ToString("F0")
                + ", a " + Vector3.Distance(chefe, entrada).ToString("0") + " m da entrada)");
            // The distance from the boss point to the nearest CreatureSpawner inside the box. With
            // no spawner there it stays float.MaxValue, which fails the under-3 m check.
            var maisPerto = float.MaxValue;
            foreach (var s in Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None))
                if (s != null && Area.Dentro(s.transform.position, centro, tam))
                    maisPerto = Mathf.Min(maisPerto, Vector3.Distance(s.transform.position, chefe));
            T.Ok(maisPerto < 3f, "o chefe nasce num ponto de spawn de monstro da propria dungeon (a "
                + maisPerto.ToString("0.0") + " m de um), alcancavel");
        }
    }
}
