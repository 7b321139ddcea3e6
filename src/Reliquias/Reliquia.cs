/*
 * Turns a biome's configured item pool into relic specifications and reads them back from items.
 * Sorteia asks EscolheItens for a weighted slice of Pool.Do, picks one prefab, and Cria fills a
 * Spec with custom-data entries for level, biome, power factor, attributes, and either eitr saving
 * or an element. A Spec can be written to and read from a ZPackage. Materializa then turns it into
 * a real item in the player's inventory, or dropped at their feet, through Aplica. The getters and
 * Tooltip parse those same keys back from any held item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using DorsaRo.Compat;
using DorsaRo.Core;
using UnityEngine;

namespace DorsaRo.Reliquias
{
    /// <summary>
    /// Relíquias Míticas: guardam seu bônus permanente em custom data, para qualquer cálculo
    /// só ler o item segurado — e inventário, baú, queda e rede já carregam sozinhos.
    /// </summary>
    internal static class Reliquia
    {
        public const string KRelic = "myth_relic";         // "1" quando for relíquia
        public const string KNivel = "myth_nivel";
        public const string KBioma = "myth_bioma";         // 0..3
        public const string KMult  = "myth_mult";          // fator de poder (>= 1)
        public const string KAttr  = "myth_attr";          // "0:2,3:4" -> atributo:pontos
        public const string KElem  = "myth_elem";          // Elemento; -1 = nenhum
        public const string KElemDano = "myth_elem_dano";  // dano/golpe OU valor do efeito
        public const string KEitr  = "myth_eitr";          // cajado: fração de economia de eitr (0–1)

        /// <summary>
        /// Only the key's presence marks a relic. Mult, ElementoDe and EconomiaEitr check it, but
        /// Nivel, BiomaDe, DanoElemental and Atributos read their keys directly.
        /// </summary>
        public static bool Eh(ItemDrop.ItemData item) =>
            item?.m_customData != null && item.m_customData.ContainsKey(KRelic);

        /// <summary>
        /// Gives null for a null item, missing custom data or a missing key. Parsing and defaults
        /// are left to Txt.
        /// </summary>
        static string Get(ItemDrop.ItemData item, string k) =>
            item?.m_customData != null && item.m_customData.TryGetValue(k, out var v) ? v : null;

        public static int Nivel(ItemDrop.ItemData item) => Txt.I(Get(item, KNivel));
        /// <summary>
        /// The clamp maps any stored value onto the four biomes. A stored 7 reads as 3, and -2
        /// reads as 0.
        /// </summary>
        public static Bioma BiomaDe(ItemDrop.ItemData item) => (Bioma)Mathf.Clamp(Txt.I(Get(item, KBioma)), 0, 3);

        public static float Mult(ItemDrop.ItemData item)
        {
            if (!Eh(item)) return 1f;
            // A stored factor below 1, such as 0.8, reads as 1, so a relic never weakens its item.
            return Mathf.Max(1f, Txt.F(Get(item, KMult), 1f));
        }

        public static Elemento ElementoDe(ItemDrop.ItemData item)
        {
            if (!Eh(item)) return Elemento.Nenhum;
            // A missing key falls back to -1. There is no range check before the cast.
            return (Elemento)Txt.I(Get(item, KElem), -1);
        }

        public static float DanoElemental(ItemDrop.ItemData item) => Txt.F(Get(item, KElemDano));
        /// <summary>
        /// A stored 1.4 reads as 1. Non-relics always give 0.
        /// </summary>
        public static float EconomiaEitr(ItemDrop.ItemData item) =>
            Eh(item) ? Mathf.Clamp01(Txt.F(Get(item, KEitr))) : 0f;

        public static Dictionary<int, int> Atributos(ItemDrop.ItemData item)
        {
            var d = new Dictionary<int, int>();
            var s = Get(item, KAttr);
            if (string.IsNullOrEmpty(s)) return d;
            // For example, "0:2,3:4,0:1" gives {0:3, 3:4}. Repeated attributes add up, and pairs
            // without exactly one colon are skipped.
            foreach (var par in s.Split(','))
            {
                var kv = par.Split(':');
                if (kv.Length != 2) continue;
                int att = Txt.I(kv[0], -1), val = Txt.I(kv[1]);
                // Negative attribute indexes and non-positive points are dropped.
                if (att >= 0 && val > 0) d[att] = (d.TryGetValue(att, out var o) ? o : 0) + val;
            }
            return d;
        }

        /// <summary>"Cabo Reforçado do Pico do Banto" — epíteto do bioma.</summary>
        public static string Nome(ItemDrop.ItemData item) =>
            (Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name)
            + " " + Biomas.Epiteto(BiomaDe(item));

        /// <summary>
        /// Sorteia uma relíquia para o bioma: o bioma manda a LISTA, a classe do baú puxa a
        /// CATEGORIA.
        /// </summary>
        /// <param name="estilo">A classe do baú que vai entregar — Nenhuma zera os vieses.</param>
        public static Spec Sorteia(Bioma b, int nivel, Categoria estilo = Categoria.Nenhuma)
        {
            var itens = EscolheItens(b, estilo);
            // Callers must handle the null that Sorteia returns when the biome has no valid items.
            if (itens == null || itens.Count == 0)
            {
                Plugin.Log.LogWarning($"[Reliquias] lista de reliquias da {Biomas.Nome(b)} vazia (config Itens*).");
                return null;
            }
            // The pick is uniform within the list that EscolheItens chose. The int Range upper
            // bound is exclusive.
            return Cria(b, nivel, itens[UnityEngine.Random.Range(0, itens.Count)]);
        }

        /// <summary>
        /// A lista de itens em jogo: primeiro a classe (armadura / escudo / capa / corpo / arma),
        /// depois a escola dentro da armadura — os vieses de baú da config. Nada é excluído: cada
        /// fatia simplesmente pesa mais.
        /// </summary>
        internal static List<string> EscolheItens(Bioma b, Categoria estilo)
        {
            var lista = Pool.Do(b);
            if (lista.Count == 0) return lista;

            var porCat = new Dictionary<Categoria, List<string>>();
            foreach (var it in lista)
            {
                // Items in category Nenhuma stay out of porCat. They can still be returned when
                // the code falls back to the whole list.
                var c = Pool.Categoria(it);
                if (c == Categoria.Nenhuma) continue;
                if (!porCat.TryGetValue(c, out var l)) porCat[c] = l = new List<string>();
                l.Add(it);
            }
            if (porCat.Count == 0) return lista;

            // The same chance is rolled twice, independently: once for the class and once for the
            // armor school.
            float viesItem = Mathf.Clamp01(Cfg.StyleChance.Value);

            // 1) a CLASSE do baú vence com a chance da config; senão, sorteio pelos pesos.
            Categoria cat;
            // The chest's class only wins when this biome has items in it. With StyleChance 0.6,
            // it wins in about 60% of draws.
            if (estilo != Categoria.Nenhuma && porCat.ContainsKey(estilo)
                && UnityEngine.Random.value < viesItem)
                cat = estilo;
            else
                cat = SorteiaCategoria(porCat);

            // nenhuma categoria saiu: vale a lista toda
            if (cat == Categoria.Nenhuma) return lista;
            // SorteiaCategoria only returns keys of porCat or Nenhuma, so this lookup always finds
            // a list.
            var itens = porCat[cat];

            // 2) na armadura, a ESCOLA: baú de cajado puxa peça de mago, os demais a que não é.
            // Se a escola não estiver na lista, fica a classe toda.
            if (cat == Categoria.Armadura && estilo != Categoria.Nenhuma
                && UnityEngine.Random.value < viesItem)
            {
                // Only staff chests favour mage pieces. Every other style, including armor chests,
                // favours non-mage pieces.
                bool mago = estilo == Categoria.Cajado;
                var escola = itens.FindAll(p => Pool.EhDeMago(p) == mago);
                // If no piece fits the school, the whole class is kept.
                if (escola.Count > 0) itens = escola;
            }
            return itens;
        }

        /// <summary>
        /// Sorteia a categoria pelos pesos da config; categoria sem peso não sai.
        /// </summary>
        static Categoria SorteiaCategoria(Dictionary<Categoria, List<string>> porCat)
        {
            // The weights are parsed again on every draw, so config changes apply at once.
            var pesos = Pesos();

            float total = 0f;
            // Only categories present in this biome add to the total. Weights for absent
            // categories are ignored.
            foreach (var c in porCat.Keys)
                total += pesos.TryGetValue(c, out var p) ? p : 0f;

            // Each entry here is one item, so the draw is fair per item and not per category. With
            // 3 armor pieces and 1 shield, armor comes out 75% of the time.
            if (total <= 0f)   // tudo zerado na config: sorteio justo, nenhuma classe some
            {
                var todos = new List<Categoria>();
                foreach (var kv in porCat)
                    foreach (var _ in kv.Value) todos.Add(kv.Key);
                return todos[UnityEngine.Random.Range(0, todos.Count)];
            }

            // This is a roulette draw. With Armadura=2 and Escudo=1 the total is 3. If r is 2.5,
            // armor is skipped because 2.5 ≥ 2, r becomes 0.5, and 0.5 < 1 picks Escudo.
            float r = UnityEngine.Random.value * total;
            foreach (var c in porCat.Keys)
            {
                float p = pesos.TryGetValue(c, out var v) ? v : 0f;
                if (p <= 0f) continue;
                if (r < p) return c;
                r -= p;
            }
            // Random.value can be exactly 1, which makes r equal total and lets the loop run past
            // the end. This loop then returns the first category with a positive weight.
            foreach (var c in porCat.Keys)
                if (pesos.TryGetValue(c, out var p) && p > 0f) return c;
            return Categoria.Nenhuma;
        }

        internal static Dictionary<Categoria, float> Pesos()
        {
            var pesos = new Dictionary<Categoria, float>();
            // The expected format is "Armadura=3,Escudo=1". Names are case-insensitive. Malformed
            // pairs, unknown names and Nenhuma are skipped, negative weights become 0, and a
            // repeated name keeps its last value. A null config yields no weights, which leads to
            // the per-item fair draw.
            foreach (var par in (Cfg.CategoryWeights.Value ?? "").Split(','))
            {
                var kv = par.Split('=');
                if (kv.Length == 2 && Enum.TryParse<Categoria>(kv[0].Trim(), true, out var cat)
                    && cat != Categoria.Nenhuma)
                    pesos[cat] = Mathf.Max(0f, Txt.F(kv[1].Trim()));
            }
            return pesos;
        }

        /// <summary>
        /// Monta a especificação de uma relíquia: só prefab e custom data, sem ItemData.
        /// </summary>
        public static Spec Cria(Bioma b, int nivel, string prefab, int elemento = -2)
        {
            var prefabItem = ObjectDB.instance?.GetItemPrefab(prefab);
            var drop = prefabItem?.GetComponent<ItemDrop>();
            // An unknown prefab, or one without an ItemDrop, gives null instead of a spec.
            if (drop == null) return null;
            // Only weapons can get an element further down.
            bool arma = drop.m_itemData.IsWeapon();

            var spec = new Spec { Prefab = prefab };
            spec.Dados[KRelic] = "1";
            spec.Dados[KNivel] = nivel.ToString(CultureInfo.InvariantCulture);
            spec.Dados[KBioma] = ((int)b).ToString(CultureInfo.InvariantCulture);
            spec.Dados[KMult] = Txt.Inv(Escala.MultReliquia(nivel));

            // The int Range upper bound is exclusive, hence the +1 that makes RelicAttrMax
            // inclusive. Min=1 and Max=3 give 1 to 3 points. If Max is below Min, for example
            // Min=2 and Max=1, the result is exactly 2. No points are given when
            // Fenvelor.TemAtributos is false.
            int n = Fenvelor.TemAtributos() ? UnityEngine.Random.Range(Mathf.Max(0, Cfg.RelicAttrMin.Value), Mathf.Max(Cfg.RelicAttrMin.Value, Cfg.RelicAttrMax.Value) + 1) : 0;
            var attrs = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                // Draws can repeat. Three points may end up as {2:2, 5:1}.
                int att = UnityEngine.Random.Range(0, Fenvelor.NomesAtributos.Length);
                attrs[att] = (attrs.TryGetValue(att, out var o) ? o : 0) + 1;
            }
            if (attrs.Count > 0)
            {
                // This writes "index:points" pairs joined by commas, the format Atributos parses.
                // The key is only written when at least one point was drawn.
                var sb = new StringBuilder();
                foreach (var kv in attrs)
                {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(kv.Key).Append(':').Append(kv.Value);
                }
                spec.Dados[KAttr] = sb.ToString();
            }

            // Staffs get eitr saving instead of an element. The early return means they never
            // carry both. A zero saving writes no key.
            if (Pool.EhCajado(drop.m_itemData))
            {
                float eitr = Escala.EconomiaEitr(nivel);
                if (eitr > 0f) spec.Dados[KEitr] = Txt.Inv(eitr);
                return spec;
            }

            // For elemento, -2 means roll with RelicElementChance, 0 or more forces an element,
            // and any other negative value means no element.
            if (arma && (elemento >= 0 || (elemento == -2 && UnityEngine.Random.value
                < Mathf.Clamp01(Cfg.RelicElementChance.Value))))
            {
                // A forced value is clamped into 0..7, one for each of the eight entries in
                // Elementos, and cast directly. A rolled one is picked from Elementos.
                var e = elemento >= 0 ? (Elemento)Mathf.Clamp(elemento, 0, Elementos.Length - 1)
                                      : Elementos[UnityEngine.Random.Range(0, Elementos.Length)];
                spec.Dados[KElem] = ((int)e).ToString(CultureInfo.InvariantCulture);
                spec.Dados[KElemDano] = Txt.Inv(Escala.Elemento(nivel));
            }
            return spec;
        }

        public static ItemDrop.ItemData Materializa(Player p, Spec s)
        {
            // Gives null for a missing player or spec, or a prefab the ObjectDB doesn't know.
            if (p == null || s == null)
                return null;
            var prefabItem = ObjectDB.instance?.GetItemPrefab(s.Prefab);
            if (prefabItem == null)
                return null;
            // The item is added at quality 1. A null result sends the code down the drop path.
            var item = p.GetInventory().AddItem(s.Prefab, 1, 1, 0, 0L, "", false, false);
            if (item != null)
            {
                Aplica(item, s);
                return item;
            }

            // A mochila está cheia: a recompensa cai aos pés em vez de sumir.
            Vector3 onde = p.transform.position + Vector3.up + p.transform.forward * 0.6f;
            // The drop is spawned one unit up and 0.6 units ahead of the player.
            var drop = UnityEngine.Object.Instantiate(prefabItem, onde, Quaternion.identity).GetComponent<ItemDrop>();
            if (drop == null)
                return null;
            Aplica(drop.m_itemData, s);
            // This matches the quality 1 that the inventory path uses.
            drop.m_itemData.m_quality = 1;
            // Save is only called when the dropped object has a valid network view.
            if (drop.m_nview != null && drop.m_nview.IsValid()) drop.Save();
            p.Message(MessageHud.MessageType.TopLeft, "Mochila cheia: a relíquia caiu aos seus pés.");
            return drop.m_itemData;
        }

        /// <summary>
        /// Keys from the spec overwrite matching ones, and other custom data is kept. Durability is
        /// then reset to its maximum.
        /// </summary>
        public static void Aplica(ItemDrop.ItemData item, Spec s)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            foreach (var kv in s.Dados) item.m_customData[kv.Key] = kv.Value;
            if (item.m_shared.m_useDurability) item.m_durability = item.GetMaxDurability();
        }

        /// <summary>
        /// The order of this array is what random element picks index into.
        /// </summary>
        static readonly Elemento[] Elementos = {
            Elemento.Fogo, Elemento.Gelo, Elemento.Raio, Elemento.Espirito,
            Elemento.Veneno, Elemento.Vampirismo, Elemento.Lentidao, Elemento.Sangramento,
        };

        /// <summary>
        /// Nenhum and any unlisted value give an empty string.
        /// </summary>
        public static string NomeElemento(Elemento e) => e switch
        {
            Elemento.Fogo => "Fogo", Elemento.Gelo => "Gelo", Elemento.Raio => "Raio",
            Elemento.Espirito => "Espírito", Elemento.Veneno => "Veneno",
            Elemento.Vampirismo => "Pacto Sanguíneo", Elemento.Lentidao => "Arruinado (lentidão)",
            Elemento.Sangramento => "Corta Sangue (sangramento)", _ => "",
        };

        /// <summary>
        /// The header and the merchant line are always shown. The other lines only appear when
        /// their data is present.
        /// </summary>
        public static string Tooltip(ItemDrop.ItemData item)
        {
            var sb = new StringBuilder();
            sb.Append($"\n\n<color=#E8B04B>Relíquia Mítica +{Nivel(item)}</color>  <color=#9AA0A6>{Biomas.Nome(BiomaDe(item))}</color>");

            float m = Mult(item);
            // The threshold hides "+0%". A factor of 1.25 shows +25%.
            if (m > 1.001f)
                sb.Append($"\n<color=#E8B04B>Poder da relíquia: +{Mathf.RoundToInt((m - 1f) * 100f)}%</color>"
                          + " <color=#9AA0A6>(dano, armadura e bloqueio)</color>");

            foreach (var kv in Atributos(item))
                if (kv.Key >= 0 && kv.Key < Fenvelor.NomesAtributos.Length)
                    sb.Append($"\n<color=#8FD18F>+{kv.Value} {Fenvelor.NomesAtributos[kv.Key]}</color>");

            var elem = ElementoDe(item);
            if (elem != Elemento.Nenhum)
            {
                // The three effect elements describe their effect. The rest show stored damage
                // rounded to a whole number.
                string efeito = elem switch
                {
                    Elemento.Vampirismo => "cura parte do dano causado",
                    Elemento.Lentidao => "chance de deixar o alvo lento",
                    Elemento.Sangramento => "chance de fazer o alvo sangrar",
                    _ => $"+{DanoElemental(item):0} de dano por golpe",
                };
                sb.Append($"\n<color=#FF8C3A>Infusão permanente: {NomeElemento(elem)}</color>"
                          + $" <color=#9AA0A6>({efeito})</color>");
            }

            float eitr = EconomiaEitr(item);
            // A saving of 0.35 shows -35%.
            if (eitr > 0.0001f)
                sb.Append($"\n<color=#7FB8FF>Economia de eitr: -{Mathf.RoundToInt(eitr * 100f)}%</color>"
                          + " <color=#9AA0A6>(custo de cada ataque)</color>");

            sb.Append("\n<color=#9AA0A6>Não pode ser vendida no mercador.</color>");
            return sb.ToString();
        }

        /// <summary>
        /// Prefab e custom data de uma relíquia, serializáveis num ZPackage.
        /// </summary>
        internal sealed class Spec
        {
            public string Prefab;
            public Dictionary<string, string> Dados = new Dictionary<string, string>();

            /// <summary>
            /// The wire order is prefab (null written as ""), pair count, then key and value for
            /// each pair. Le must read in exactly this order.
            /// </summary>
            public void Escreve(ZPackage pkg)
            {
                pkg.Write(Prefab ?? "");
                pkg.Write(Dados.Count);
                foreach (var kv in Dados) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            }

            public static Spec Le(ZPackage pkg)
            {
                var spec = new Spec { Prefab = pkg.ReadString() };
                int n = pkg.ReadInt();
                // If a key repeats in the package, its last value wins.
                for (int i = 0; i < n; i++) spec.Dados[pkg.ReadString()] = pkg.ReadString();
                return spec;
            }
        }
    }
}
