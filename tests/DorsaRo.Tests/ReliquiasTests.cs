/*
 * Tests relic behaviour on real inventory items: stat scaling by multiplier, elemental damage,
 * vampirism and the suppression of on-hit effects, tooltip and hover names, workbench upgrades
 * that keep the marks, the equipped glow and the ids it writes to the player's ZDO, and the combat
 * style sent to the server. Items are created with Item and removed with Tira in finally blocks,
 * so the shared player ends each test holding what it started with.
 */
using System.Linq;
using DorsaRo.Core;
using DorsaRo.Reliquias;
using UnityEngine;
using Xunit;

namespace DorsaRo.Tests
{
    [Collection("Jogo")]
    public class ReliquiasTests
    {
        private static Player P => Player.m_localPlayer;

        // Um item do jogo no inventario, com as marcas de reliquia (chave, valor, ...).
        private static ItemDrop.ItemData Item(string prefab, params string[] marcas)
        {
            // Unlike the cloning helper in FenvelorTests, this one adds the item to the player's
            // inventory.
            ItemDrop.ItemData it = P.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "");
            // The relic marker is set only when at least one mark is given.
            if (marcas.Length > 0) it.m_customData[Reliquia.KRelic] = "1";
            // Marks are read in key/value pairs, and a trailing key with no value is ignored.
            for (int i = 0; i + 1 < marcas.Length; i += 2) it.m_customData[marcas[i]] = marcas[i + 1];
            return it;
        }

        private static void Tira(params ItemDrop.ItemData[] itens)
        {
            // Each item is unequipped before it is removed, so no equipped slot points at a
            // removed item.
            foreach (ItemDrop.ItemData it in itens) { P.UnequipItem(it); P.GetInventory().RemoveItem(it); }
        }

        // Poder da reliquia no dano, armadura, bloqueio e eitr; infusao no golpe corpo a corpo.
        [Fact]
        public void PoderDaReliquia()
        {
            Player p = P;
            var espada = Item("SwordSilver", Reliquia.KMult, "1.4", Reliquia.KElem, "0", Reliquia.KElemDano, "10");
            var elmo = Item("HelmetDrake", Reliquia.KMult, "1.4");
            var escudo = Item("ShieldSilver", Reliquia.KMult, "1.4");
            var cajado = Item("StaffFireball", Reliquia.KEitr, "0.25");
            var comum = Item("SwordSilver");
            var cajadoComum = Item("StaffFireball");
            Assert.Equal(comum.GetDamage().GetTotalDamage() * 1.4f, espada.GetDamage().GetTotalDamage(), 3);
            // A base armor of 16 scaled by 1.4 gives 22.4.
            Assert.Equal(16f * 1.4f, elmo.GetArmor(), 3);
            Assert.Equal(35f * 1.4f, escudo.GetBlockPower(0f), 3);
            // KEitr 0.25 cuts the eitr cost from 30 to 22.5, and the plain staff still costs 30.
            Assert.Equal(30f * 0.75f, cajado.m_shared.m_attack.GetAttackEitr(p, cajado), 3);
            Assert.Equal(30f, cajadoComum.m_shared.m_attack.GetAttackEitr(p, cajadoComum), 3);

            Character alvo = Object.Instantiate(ZNetScene.instance.GetPrefab("SeekerBrute"), p.transform.position + Vector3.forward * 2f, Quaternion.identity).GetComponent<Character>();
            var efeitos = ObjectDB.instance.m_StatusEffects.Where(s => s != null && (s.name == "AC_SE_Slowed" || s.name == "AC_SE_Bleed")).ToList();
            ObjectDB.instance.m_StatusEffects.RemoveAll(efeitos.Contains);
            try
            {
                p.EquipItem(espada);
                Assert.True(p.StartAttack(alvo, 1));
                Assert.Equal(70f, alvo.m_lastHit.m_damage.m_slash, 3);
                Assert.Equal(20f, alvo.m_lastHit.m_damage.m_fire, 3);
                // Health falls by 70 + 20 = 90 from 2000.
                Assert.Equal(2000f - 90f, alvo.GetHealth(), 3);

                // Setting the multiplier back to 1 makes the later hits deal their base 50, which
                // is the 70 above divided by 1.4.
                espada.m_customData[Reliquia.KMult] = "1";
                espada.m_customData[Reliquia.KElem] = ((int)Elemento.Vampirismo).ToString();
                p.SetHealth(50f);
                p.StartAttack(alvo, 0);
                // Vampirism heals 15 % of 50, which is 7.5, so health goes from 50 to 57.5.
                Assert.Equal(50f + 50f * 0.15f, p.GetHealth(), 3);
                foreach (Elemento e in new[] { Elemento.Lentidao, Elemento.Sangramento })
                {
                    espada.m_customData[Reliquia.KElem] = ((int)e).ToString();
                    for (int i = 0; i < 6; i++)
                    {
                        p.StartAttack(alvo, i % 3);
                        // With the effects missing from ObjectDB, the hit must carry no
                        // status-effect hash and no extra damage.
                        Assert.Equal(0, alvo.m_lastHit.m_statusEffectHash);
                        Assert.Equal(50f, alvo.m_lastHit.m_damage.GetTotalDamage(), 3);
                    }
                }
            }
            finally
            {
                ObjectDB.instance.m_StatusEffects.AddRange(efeitos);
                // Health is refilled because the player was left at a low value.
                p.SetHealth(p.GetMaxHealth());
                ZNetScene.instance.Destroy(alvo.gameObject);
                Tira(espada, elmo, escudo, cajado, comum, cajadoComum);
            }
        }

        // Nome e linhas da reliquia no tooltip do inventario e no hover do item no chao; nada na bancada.
        [Fact]
        public void NomeETooltip()
        {
            // Sorteia rolls a Mistlands relic at level 5, and Materializa turns it into an item
            // held by the player.
            ItemDrop.ItemData rel = Reliquia.Materializa(P, Reliquia.Sorteia(Bioma.Mistlands, 5));
            ItemDrop solta = ItemDrop.DropItem(rel, 1, P.transform.position + Vector3.forward, Quaternion.identity);
            try
            {
                InventoryGrid grade = Object.FindFirstObjectByType<InventoryGrid>();
                // Hovering fills the grid's tooltip topic and text for this item.
                grade.OnHover(rel);
                Assert.Contains(Reliquia.Nome(rel), grade.m_tooltip.m_topic);
                Assert.EndsWith(Reliquia.Tooltip(rel), grade.m_tooltip.m_text);
                Assert.Contains("Não pode ser vendida", grade.m_tooltip.m_text);
                // The dropped copy must show the relic name when hovered in the world.
                Assert.Contains(Reliquia.Nome(rel), solta.GetHoverName());
                Assert.DoesNotContain("Relíquia", ItemDrop.ItemData.GetTooltip(rel, 2, true, 0f));
            }
            finally { ZNetScene.instance.Destroy(solta.gameObject); Tira(rel); }
        }

        // A melhoria na bancada guarda as marcas no nivel 2; um item comum feito depois fica comum.
        [Fact]
        public void MelhoriaNaBancada()
        {
            ItemDrop.ItemData rel = Item("SwordSilver", Reliquia.KNivel, "7", Reliquia.KMult, "1.3");
            // The slot is saved because the upgrade puts a new item object in the same place.
            Vector2i onde = rel.m_gridPos;
            InventoryGui gui = InventoryGui.instance;
            // Setting m_craftUpgradeItem makes DoCrafting upgrade this item rather than craft a
            // new one.
            gui.m_craftUpgradeItem = rel;
            gui.DoCrafting(P);
            ItemDrop.ItemData nova = P.GetInventory().GetItemAt(onde.x, onde.y);
            // The second DoCrafting crafts a fresh sword, and clearing the recipe afterwards keeps
            // GUI state from reaching later tests.
            gui.m_craftRecipe = ObjectDB.instance.GetItemPrefab("SwordSilver").GetComponent<ItemDrop>();
            gui.DoCrafting(P);
            gui.m_craftRecipe = null;
            ItemDrop.ItemData comum = P.GetInventory().GetAllItems().Find(i => i != nova && i.m_dropPrefab.name == "SwordSilver");
            try
            {
                Assert.NotSame(rel, nova);
                Assert.Equal(2, nova.m_quality);
                // All the marks, level and multiplier included, carry over unchanged.
                Assert.Equal(rel.m_customData, nova.m_customData);
                Assert.Empty(comum.m_customData);
            }
            finally { Tira(nova, comum); }
        }

        // O brilho da reliquia equipada: id no ZDO do jogador, particulas na peca e nos ossos do peito, e a limpeza.
        [Fact]
        public void BrilhoDaReliquia()
        {
            Player p = P;
            var arma = Item("THSwordGold", Reliquia.KElem, ((int)Elemento.Gelo).ToString());
            var peito = Item("ArmorWolfChest", Reliquia.KBioma, ((int)Bioma.Cinzas).ToString());
            ZDO zdo = p.m_nview.GetZDO();
            // The error count is saved so the cleanup can be checked for new errors.
            int erros = EngineLoop.Errors.Count;
            try
            {
                p.EquipItem(arma);
                p.EquipItem(peito);
                GameHost.Frames(0.1f);
                // Each equipped relic writes an id to the player ZDO under "myth_vis_" plus its
                // prefab's stable hash, and −1 means no entry.
                Assert.Equal((int)Elemento.Gelo, zdo.GetInt("myth_vis_" + "THSwordGold".GetStableHashCode(), -1));
                Assert.Equal(Particulas.DoBioma(Bioma.Cinzas), zdo.GetInt("myth_vis_" + "ArmorWolfChest".GetStableHashCode(), -1));
                var brilhos = p.GetComponentsInChildren<Transform>(true).Where(t => t.name == "MYTH_BrilhoReliquia").Select(t => t.parent.name).ToList();
                // Sorting ordinally makes the check independent of the order the transforms are
                // found in.
                Assert.Equal(new[] { "Spine1", "Spine2", "attach(Clone)" }, brilhos.OrderBy(n => n, System.StringComparer.Ordinal));
                Assert.Contains(p.GetComponentsInChildren<ParticleSystem>(), s => s.transform.parent.name == "MYTH_BrilhoReliquia");
                Tira(arma, peito);
                // Removing the items must also destroy every glow node.
                Assert.DoesNotContain(p.GetComponentsInChildren<Transform>(true), t => t.name == "MYTH_BrilhoReliquia");
                Assert.Equal(erros, EngineLoop.Errors.Count);
            }
            finally { Tira(arma, peito); }
        }

        // O estilo de combate chega ao servidor ao nascer e de novo quando uma subida de nivel o troca.
        [Fact]
        public void EstiloDeCombate()
        {
            // The local peer id is the key the server uses for this player's style.
            long eu = ZRoutedRpc.instance.m_id;
            Skills sk = P.GetSkills();
            sk.GetSkill(Skills.SkillType.Pickaxes).m_level = 60f;
            sk.GetSkill(Skills.SkillType.Swords).m_level = 20f;
            sk.GetSkill(Skills.SkillType.Bows).m_level = 10f;
            Player velho = P;
            // The damage kills the player, and six seconds of frames cover the respawn, which
            // produces a new Player object.
            velho.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 10000f } });
            GameHost.Frames(6f);
            Assert.NotSame(velho, P);
            Assert.Equal(Categoria.Corpo, Estilo.De(eu));
            sk = P.GetSkills();
            // Raising Bows changes the reported style to Distancia.
            sk.RaiseSkill(Skills.SkillType.Bows, 15f);
            Assert.Equal(Categoria.Distancia, Estilo.De(eu));
            foreach (Skills.Skill s in sk.GetSkillList()) s.m_level = 0f;
            // All levels are set to zero, then a Jump raise triggers another report with every
            // skill at 0, which gives Nenhuma.
            sk.RaiseSkill(Skills.SkillType.Jump, 1f);
            sk.GetSkill(Skills.SkillType.Jump).m_level = 0f;
            Assert.Equal(Categoria.Nenhuma, Estilo.De(eu));
        }
    }
}
