/*
 * Tests that run inside the shared game and check DorsaRo working next to the Fenvelor and Adagas
 * Cruzadas plug-ins. They cover the console test suite, the merchant's sell rule, dungeon bosses
 * skipped for run generators, relic attribute points feeding ItemBonuses.For, and status effects
 * applied on hit. Every test works on the one local player and on global state: log lines, the run
 * lists, ItemBonuses.Enabled, inventory and world objects. Each test puts that state back in a
 * finally block, because the next test in the collection sees whatever is left.
 */
using System.Collections.Generic;
using System.Linq;
using DorsaRo.Chaves;
using DorsaRo.Core;
using DorsaRo.Corridas;
using DorsaRo.Reliquias;
using UnityEngine;
using ValheimMMO.Dungeons;
using ValheimMMO.Merchant;
using ValheimMMO.Progression;
using Xunit;

namespace DorsaRo.Tests
{
    /// <summary>
    /// xUnit gives every class in the "Jogo" collection the same Jogo instance and runs their tests
    /// one after another, so the game starts once.
    /// </summary>
    [Collection("Jogo")]
    public class FenvelorTests
    {
        private readonly Jogo _jogo;
        public FenvelorTests(Jogo jogo) { _jogo = jogo; }

        private static Player Eu => Player.m_localPlayer;

        /// <summary>
        /// Clones the prefab's item data so that writing custom data never changes the prefab
        /// template. The item is not placed in any inventory, and a repeated key keeps its last
        /// value.
        /// </summary>
        private static ItemDrop.ItemData Item(string prefab, params (string k, string v)[] dados)
        {
            var it = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            foreach (var (k, v) in dados) it.m_customData[k] = v;
            return it;
        }

        /// <summary>
        /// Callers record Lines.Count before acting, so only output written after that point is
        /// inspected.
        /// </summary>
        private static List<string> LinhasDesde(int n) => BepInEx.Logging.Logger.Lines.Skip(n).ToList();

        private static void TiraReliquiasEChaves()
        {
            var inv = Eu.GetInventory();
            // ToList takes a snapshot first, because RemoveItem changes the inventory's list while
            // it is being enumerated.
            foreach (var it in inv.GetAllItems().ToList())
                if (Reliquia.Eh(it) || Chaves.Chaves.EhChave(it, out _)) inv.RemoveItem(it);
            // Relic drops lying in the world are destroyed too, but dropped keys are not checked
            // here.
            foreach (var d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (d != null && Reliquia.Eh(d.m_itemData)) ZNetScene.instance.Destroy(d.gameObject);
        }

        // myth_teste roda os casos de src/Testing pela harness; linhas [MMOTEST] e a contagem no fim.
        [Fact]
        public void MythTesteRodaASuiteNaHarness()
        {
            int n = BepInEx.Logging.Logger.Lines.Count;
            // The one-second wait gives the harness time to run both cases and write its lines.
            _jogo.Digita("myth_teste permanente", 1f);
            var linhas = LinhasDesde(n).Where(l => l.Contains("[MMOTEST]")).ToList();
            Assert.Contains(linhas, l => l.Contains("caso: miticas / reliquia: infusao permanente soma dano"));
            Assert.Contains(linhas, l => l.Contains("ok    fogo 10 x combo 2,0 = 20"));
            // The summary has to be the last [MMOTEST] line, and "2 ok" matches the two cases the
            // command ran.
            Assert.EndsWith("fim: 2 ok, 0 falha(s)", linhas.Last());
        }

        // O mercador do Fenvelor recusa reliquia e chave; o resto segue a regra dele.
        [Fact]
        public void MercadorNaoVendeReliquiaNemChave()
        {
            Assert.False(MerchantSellUI.CanSell(Item("SwordMistwalker", ("myth_relic", "1"))));
            Assert.False(MerchantSellUI.CanSell(Item(Biomas.Prefab(Bioma.Cinzas))));
            Assert.True(MerchantSellUI.CanSell(Item("SwordMistwalker")));
            // A plain CryptKey still sells, so only the biome key from Biomas.Prefab counts as a
            // key here.
            Assert.True(MerchantSellUI.CanSell(Item("CryptKey")));
        }

        // O guardiao do Fenvelor pula geradores em corrida mitica (servidor: Ativas; pedido: lista do cliente).
        [Fact]
        public void GuardiaoPulaDungeonEmCorrida()
        {
            // Unity delays Awake on an inactive object until it is activated, so the generator
            // wakes with its ZNetView, position and theme already set.
            DungeonGenerator Gerador(float x)
            {
                var go = new GameObject("GeradorTeste");
                go.SetActive(false);
                go.transform.position = new Vector3(x, 0f, 3000f);
                go.AddComponent<ZNetView>();
                go.AddComponent<DungeonGenerator>().m_themes = Room.Theme.Cave;
                go.SetActive(true);
                return go.GetComponent<DungeonGenerator>();
            }
            var livre = Gerador(3000f);
            var servidor = Gerador(3200f);
            var cliente = Gerador(3400f);
            // The server-side run and the client-side CorridaInfo are keyed by different
            // generators' ZDO uids, so each list is tested on its own.
            var corrida = new Corrida { Gerador = servidor.m_nview.GetZDO().m_uid, Pos = servidor.transform.position, Bioma = Bioma.Montanha, Nivel = 2, Dono = "teste", DiaInicio = Dia.Hoje() };
            var info = new CorridaInfo { Gerador = cliente.m_nview.GetZDO().m_uid, Pos = cliente.transform.position, Bioma = Bioma.Montanha, Nivel = 2, Dono = "teste" };
            Servidor_.Ativas.Add(corrida);
            Cliente.Corridas.Add(info);
            try
            {
                // 2.5 seconds of frames give the keeper time to handle all three generators.
                GameHost.Frames(2.5f);
                // The keeper stores the spawned boss's ZDOID on the generator's ZDO under
                // DungeonKeeper.ChefeDe.
                var chefe = ZDOMan.instance.GetZDO(livre.m_nview.GetZDO().GetZDOID(DungeonKeeper.ChefeDe));
                Assert.True(chefe != null && chefe.GetInt("mmo_dboss", 0) > 0);
                Assert.True(Vector3.Distance(chefe.GetPosition(), livre.transform.position) < 5f);
                // ZDOID.None on both run generators means no boss was linked to either of them.
                Assert.Equal(ZDOID.None, servidor.m_nview.GetZDO().GetZDOID(DungeonKeeper.ChefeDe));
                Assert.Equal(ZDOID.None, cliente.m_nview.GetZDO().GetZDOID(DungeonKeeper.ChefeDe));
                // The boss is destroyed here so that later tests do not meet it.
                ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(chefe.m_uid));
            }
            finally
            {
                Servidor_.Ativas.Remove(corrida);
                Cliente.Corridas.Remove(info);
                foreach (var g in new[] { livre, servidor, cliente }) ZNetScene.instance.Destroy(g.gameObject);
            }
        }

        // Reliquia feita com os atributos do Fenvelor ligados traz RelicAttrMin..RelicAttrMax pontos, e For os soma.
        [Fact]
        public void ReliquiaTrazAtributosQueForSoma()
        {
            // The inventory is cleared first so that only relics from this kit are examined.
            TiraReliquiasEChaves();
            try
            {
                _jogo.Digita("myth_kit montanha 3", 1f);
                var reliquias = Eu.GetInventory().GetAllItems().Where(Reliquia.Eh).ToList();
                Assert.NotEmpty(reliquias);
                foreach (var r in reliquias)
                {
                    var attrs = Reliquia.Atributos(r);
                    // The attribute values are points, and their total must stay inside the
                    // configured range.
                    Assert.InRange(attrs.Values.Sum(), Cfg.RelicAttrMin.Value, Cfg.RelicAttrMax.Value);
                    int[] bonus = ItemBonuses.For(r);
                    // The bonus array has four slots indexed by attribute key, and an absent key
                    // must read 0. For example, {0:3, 2:1} gives [3, 0, 1, 0].
                    for (int i = 0; i < 4; i++) Assert.Equal(attrs.TryGetValue(i, out int v) ? v : 0, bonus[i]);
                }
                // An item without relic marks must give four zeros.
                Assert.Equal(new int[4], ItemBonuses.For(Item("HelmetDrake")));

                // Atributos do Fenvelor desligados: a reliquia nasce sem eles.
                TiraReliquiasEChaves();
                ItemBonuses.Enabled = false;
                GameHost.Frames(0.1f); // o DorsaRo le Enabled uma vez por quadro
                _jogo.Digita("myth_kit montanha 3", 1f);
                Assert.All(Eu.GetInventory().GetAllItems().Where(Reliquia.Eh), r => Assert.Empty(Reliquia.Atributos(r)));
            }
            finally
            {
                // Enabled is restored even when an assert fails, because the flag is shared by
                // every later test.
                ItemBonuses.Enabled = true;
                TiraReliquiasEChaves();
            }
        }

        // Lentidao e Sangramento: o golpe da reliquia poe o efeito do Adagas Cruzadas em cerca de metade dos golpes.
        [Fact]
        public void LentidaoESangramentoNoGolpe()
        {
            var p = Eu;
            // The weapon goes into the real inventory and is marked as a relic after it is added.
            var arma = p.GetInventory().AddItem("SwordMistwalker", 1, 1, 0, 0L, "");
            arma.m_customData["myth_relic"] = "1";
            p.EquipItem(arma);
            var alvo = Object.Instantiate(ZNetScene.instance.GetPrefab("Seeker"), p.transform.position + Vector3.forward * 2f, Quaternion.identity).GetComponent<Character>();
            try
            {
                foreach (var (e, nome) in new[] { (Elemento.Lentidao, "AC_SE_Slowed"), (Elemento.Sangramento, "AC_SE_Bleed") })
                {
                    // The element is stored as its integer value written as a string.
                    arma.m_customData["myth_elem"] = ((int)e).ToString();
                    int com = 0;
                    for (int i = 0; i < 40; i++)
                    {
                        // Health is refilled before every swing so the target survives all 40
                        // hits.
                        alvo.SetHealth(alvo.GetMaxHealth());
                        // i % 3 cycles through attack indices 0, 1 and 2.
                        Assert.True(p.StartAttack(alvo, i % 3));
                        if (alvo.m_lastHit.m_statusEffectHash == nome.GetStableHashCode()) com++;
                    }
                    // The range 1 to 39 only requires that some swings, but not all of them,
                    // carried the effect.
                    Assert.InRange(com, 1, 39);
                    // The effect must also be active on the target, not just named in the hit.
                    Assert.Contains(alvo.m_statusEffects, s => s.name == nome);
                }
            }
            finally
            {
                p.UnequipItem(arma);
                p.GetInventory().RemoveItem(arma);
                ZNetScene.instance.Destroy(alvo.gameObject);
            }
        }
    }
}
