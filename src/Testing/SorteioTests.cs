/*
 * In-game test coroutines for the "miticas" group, which exist only after Registrar hands them to
 * T. They check Pool's prefab categories, how Reliquia.EscolheItens weighs categories and follows
 * the player's style, Estilo.Calcula over the skill list, and the eitr economy of a relic staff.
 * The sampling tests draw thousands of items and compare frequencies against the configured
 * weights with a tolerance. The tests that touch the local player change skill levels or the
 * inventory, and restore them in finally blocks.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using DorsaRo.Core;
using DorsaRo.Reliquias;
using UnityEngine;

namespace DorsaRo.Testing
{
    // Testes do sorteio de itens, do estilo e da economia do cajado reliquia.
    internal static class SorteioTests
    {
        private const string G = "miticas";

        internal static void Registrar()
        {
            T.Registrar(G, "sorteio: categoria de cada item da lista", Categorias);
            T.Registrar(G, "sorteio: pesos por categoria, nao por quantidade de itens", Pesos);
            T.Registrar(G, "sorteio: estilo puxa cajado e armadura de mago", EstiloPuxa);
            T.Registrar(G, "sorteio: maior habilidade de combate define o estilo", EstiloDoJogador);
            T.Registrar(G, "cajado reliquia: sem infusao, gasta menos eitr", CajadoEitr);
        }

        private static Player Eu => Player.m_localPlayer;

        /// <summary>
        /// Only Pool lookups, with no waiting, so the coroutine ends on its first step.
        /// </summary>
        private static IEnumerator Categorias()
        {
            T.Igual(Categoria.Corpo, Pool.Categoria("SwordMistwalker"), "espada = corpo a corpo");
            T.Igual(Categoria.Corpo, Pool.Categoria("KnifeSkollAndHati"), "faca = corpo a corpo");
            T.Igual(Categoria.Distancia, Pool.Categoria("BowSpineSnap"), "arco = distancia");
            T.Igual(Categoria.Distancia, Pool.Categoria("CrossbowArbalest"), "besta = distancia");
            T.Igual(Categoria.Cajado, Pool.Categoria("StaffFireball"), "cajado = cajado");
            T.Igual(Categoria.Escudo, Pool.Categoria("ShieldCarapace"), "escudo = escudo");
            T.Igual(Categoria.Capa, Pool.Categoria("CapeFeather"), "capa = capa");
            T.Igual(Categoria.Armadura, Pool.Categoria("HelmetMage"), "capuz de mago = armadura");
            T.Igual(Categoria.Nenhuma, Pool.Categoria("NaoExisteNoJogo"), "prefab inexistente = nenhuma");
            T.Ok(Pool.EhDeMago("ArmorMageChest"), "tunica de mago e armadura de mago");
            T.Ok(!Pool.EhDeMago("ArmorCarapaceChest"), "peitoral de carapaca nao e de mago");
            yield break;
        }

        // Sorteia `n` achados e conta pela categoria.
        private static Dictionary<Categoria, int> Amostra(Bioma b, Categoria estilo, int n,
            out int armaduraMago, out int armaduras)
        {
            // Each draw asks EscolheItens for a list for this biome and style, then picks an entry
            // uniformly. Category frequencies therefore reflect how that list is built. Armor
            // draws are counted twice: once in total, and once more when the armor is a mage
            // piece.
            var cont = new Dictionary<Categoria, int>();
            armaduraMago = 0;
            armaduras = 0;
            for (int i = 0; i < n; i++)
            {
                var lista = Reliquia.EscolheItens(b, estilo);
                string prefab = lista[Random.Range(0, lista.Count)];
                Categoria c = Pool.Categoria(prefab);
                // The first hit of a category stores 1; later hits add 1.
                cont[c] = cont.TryGetValue(c, out int v) ? v + 1 : 1;
                if (c == Categoria.Armadura)
                {
                    armaduras++;
                    if (Pool.EhDeMago(prefab)) armaduraMago++;
                }
            }
            return cont;
        }

        /// <summary>
        /// A category never drawn counts as 0. Example: 1000 of 4000 draws gives 0.25.
        /// </summary>
        private static float Parte(Dictionary<Categoria, int> d, Categoria c, int n)
            => (d.TryGetValue(c, out int v) ? v : 0) / (float)n;

        private static IEnumerator Pesos()
        {
            var pesos = Reliquia.Pesos();
            float total = 0f;
            foreach (float w in pesos.Values) total += w;
            T.Ok(total > 0f, "pesos lidos da config (" + Cfg.CategoryWeights.Value + ")");
            // With no usable weights, the failed Ok above is the result, and the sampling is
            // skipped.
            if (total <= 0f) yield break;

            // No Norte, com estilo Nenhuma: a parte de cada categoria segue o seu peso.
            var cont = Amostra(Bioma.Norte, Categoria.Nenhuma, 4000, out _, out _);
            foreach (Categoria c in new[] {
                Categoria.Corpo, Categoria.Distancia, Categoria.Cajado,
                Categoria.Armadura, Categoria.Escudo, Categoria.Capa })
            {
                // The expected share is weight / total. With Corpo at 3 out of a total of 10,
                // about 0.30 is expected, within 0.04.
                float esperado = (pesos.TryGetValue(c, out float w) ? w : 0f) / total;
                T.Perto(esperado, Parte(cont, c, 4000), 0.04f, $"Norte: {c} sai na proporcao do peso");
            }
            yield break;
        }

        private static IEnumerator EstiloPuxa()
        {
            float chance = Mathf.Clamp01(Cfg.StyleChance.Value);
            var pesos = Reliquia.Pesos();
            float total = 0f;
            foreach (float w in pesos.Values) total += w;
            // Zero when there are no weights or no staff weight.
            float pCajado = total > 0f && pesos.TryGetValue(Categoria.Cajado, out float pw) ? pw / total : 0f;

            // Estilo mago na Mistlands: cajado sai em torno de chance + (1-chance) * p(cajado),
            // armadura de mago quase sempre.
            var m = Amostra(Bioma.Mistlands, Categoria.Cajado, 4000, out int mago, out int armMago);
            // With chance 0.4 and pCajado 0.2, the expected share is 0.4 + 0.6 * 0.2 = 0.52.
            T.Perto(chance + (1f - chance) * pCajado, Parte(m, Categoria.Cajado, 4000), 0.04f,
                "mago: cajado vem pela chance do estilo + o sorteio livre");
            // armMago > 0 requires at least one armor draw before the mage fraction is judged.
            // More than 65% of armors must be mage pieces.
            T.Ok(armMago > 0 && mago / (float)armMago > 0.65f,
                $"mago: armadura puxa a de mago ({mago}/{armMago})");

            // Estilo guerreiro: cajado no maximo pelo sorteio livre.
            var g = Amostra(Bioma.Mistlands, Categoria.Corpo, 4000, out int magoG, out int armG);
            // Without the mage style, staffs may appear only at about their free-draw weight, with
            // 0.03 slack.
            T.Ok(Parte(g, Categoria.Cajado, 4000) < pCajado + 0.03f, "guerreiro: cajado so pelo sorteio livre");
            T.Ok(armG > 0 && magoG / (float)armG < 0.35f, $"guerreiro: armadura puxa a comum ({magoG}/{armG})");

            // Montanha nao tem cajado: nem o estilo de mago inventa um.
            var mt = Amostra(Bioma.Montanha, Categoria.Cajado, 500, out _, out _);
            // Fewer draws suffice here, because a single staff fails the case.
            T.Igual(0, mt.TryGetValue(Categoria.Cajado, out int cj) ? cj : 0,
                "Montanha: nenhum cajado mesmo para o mago");
            yield break;
        }

        private static IEnumerator EstiloDoJogador()
        {
            Player p = Eu;
            if (p == null) { T.Ok(false, "personagem ativo"); yield break; }
            Skills sk = p.GetSkills();

            // Guarda o estado e zera; depois monta a situacao de cada caso.
            var nivel = new Dictionary<Skills.SkillType, float>();
            // Snapshot of every skill's level, keyed by type, so the finally block can restore
            // them.
            foreach (Skills.Skill s in sk.GetSkillList()) nivel[s.m_info.m_skill] = s.m_level;
            try
            {
                foreach (Skills.Skill s in sk.GetSkillList()) s.m_level = 0f;
                T.Igual(Categoria.Nenhuma, Estilo.Calcula(p), "tudo zerado: sem estilo");

                // A habilidade de combate maior manda no estilo.
                sk.GetSkill(Skills.SkillType.Swords).m_level = 20f;         // espada (corpo a corpo)
                sk.GetSkill(Skills.SkillType.ElementalMagic).m_level = 35f; // cajado (mago)
                sk.GetSkill(Skills.SkillType.Pickaxes).m_level = 90f;       // picareta (nao e de combate)
                T.Igual(Categoria.Cajado, Estilo.Calcula(p), "magia elemental maior: estilo cajado");
                // 40 > 35, so crossbows take over from elemental magic.
                sk.GetSkill(Skills.SkillType.Crossbows).m_level = 40f;      // besta (distancia) sobe mais
                T.Igual(Categoria.Distancia, Estilo.Calcula(p), "besta maior: estilo distancia");
            }
            finally
            {
                // Skills missing from the snapshot, such as any that GetSkill created during the
                // test, are reset to 0 rather than left at the test values.
                foreach (Skills.Skill s in sk.GetSkillList())
                    if (nivel.TryGetValue(s.m_info.m_skill, out float v)) s.m_level = v; else s.m_level = 0f;
            }
            yield break;
        }

        private static IEnumerator CajadoEitr()
        {
            Player p = Eu;
            if (p == null) { T.Ok(false, "personagem ativo"); yield break; }
            // Pedimos um cajado a mao.
            var s = Reliquia.Cria(Bioma.Mistlands, 10, "StaffFireball", 3);
            T.Ok(s != null, "reliquia de cajado criada");
            if (s == null) yield break;
            T.Ok(!s.Dados.ContainsKey(Reliquia.KElem), "cajado sem infusao elemental");
            // A missing economy key reads as "0", so a staff without the key fails the comparison.
            T.Perto(Escala.EconomiaEitr(10), Txt.F(s.Dados.TryGetValue(Reliquia.KEitr, out string e) ? e : "0", 0f),
                0.001f, "economia de eitr pelo nivel");

            // A relic staff and a plain staff are both put in the player's inventory to compare
            // their eitr costs.
            ItemDrop.ItemData rel = Reliquia.Materializa(p, s);
            ItemDrop.ItemData comum = p.GetInventory().AddItem("StaffFireball", 1, 1, 0, 0, "", false, false);
            try
            {
                T.Ok(rel != null && comum != null, "cajados na mochila");
                if (rel == null || comum == null) yield break;
                // The plain staff's Attack is used for both calls, so only the weapon argument
                // differs, and that argument is what the GetAttackEitr postfix reads. Cost 20 with
                // economy 0.2 should give 16.
                Attack ataque = comum.m_shared.m_attack;
                float antes = ataque.GetAttackEitr(p, comum);
                float depois = ataque.GetAttackEitr(p, rel);
                T.Ok(antes > 0f, $"cajado comum gasta eitr ({antes:0.0})");
                T.Perto(antes * (1f - Escala.EconomiaEitr(10)), depois, 0.01f, $"reliquia gasta menos ({depois:0.0})");
                T.Ok(Reliquia.Tooltip(rel).Contains("Economia de eitr"), "tooltip mostra a economia");

                // A economia de eitr fica limitada ao teto.
                var alto = Reliquia.Cria(Bioma.Mistlands, 50, "StaffFireball", -2);
                // At level 50 the economy must sit at StaffEitrMax, clamped to 0..1.
                T.Perto(Mathf.Clamp01(Cfg.StaffEitrMax.Value),
                    Txt.F(alto.Dados[Reliquia.KEitr], 0f), 0.001f, "economia para no teto");
                // Espada nao recebe economia.
                var espada = Reliquia.Cria(Bioma.Mistlands, 10, "SwordMistwalker", 3);
                T.Ok(espada.Dados.ContainsKey(Reliquia.KElem) && !espada.Dados.ContainsKey(Reliquia.KEitr),
                    "espada segue com infusao e sem economia");
            }
            finally
            {
                // Both staffs are removed even when a failed check ends the coroutine early.
                if (rel != null) p.GetInventory().RemoveItem(rel);
                if (comum != null) p.GetInventory().RemoveItem(comum);
            }
            yield break;
        }
    }
}
