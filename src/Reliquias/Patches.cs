/*
 * Harmony patches that make a relic differ from a plain item of the same prefab, each reading the
 * relic's data through Reliquia. Damage, armor and block power are scaled by the relic multiplier,
 * and a staff's eitr cost shrinks by its stored economy. When Fenvelor's ItemBonuses type exists,
 * the rolled attributes are added to its result. Tooltips and hover text get the relic's colored
 * name and extra lines. In Attack.ModifyDamage, elemental infusion is added to the hit according
 * to the combo stage. The patches share no state; each one acts on its own call.
 */
using System;
using System.Reflection;
using HarmonyLib;
using DorsaRo.Compat;
using DorsaRo.Mercado;
using UnityEngine;

namespace DorsaRo.Reliquias
{
    // Multiplicador em HitData.DamageTypes.Modify: fisico e elemental sobem na mesma
    // proporcao.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), new[] { typeof(int), typeof(float) })]
    internal static class ItemData_GetDamage_ReliquiaPatch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            // The 1.0001 threshold leaves multipliers of 1 or below untouched, so plain items skip
            // the work. With m = 1.25, 40 slash and 10 fire become 50 and 12.5, because Modify
            // scales every damage type.
            float m = Reliquia.Mult(__instance);
            if (m > 1.0001f) __result.Modify(m);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), new[] { typeof(int), typeof(float) })]
    internal static class ItemData_GetArmor_ReliquiaPatch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            float m = Reliquia.Mult(__instance);
            // Armor 30 with m = 1.2 becomes 36.
            if (m > 1.0001f) __result *= m;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower), new[] { typeof(int), typeof(float) })]
    internal static class ItemData_GetBlockPower_ReliquiaPatch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            float m = Reliquia.Mult(__instance);
            // Block power scales the same way, so a relic shield blocks in proportion to its
            // damage and armor bonus.
            if (m > 1.0001f) __result *= m;
        }
    }

    // Economia de eitr do cajado reliquia: o custo cai pela economia gravada no cajado.
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), new[] { typeof(Character), typeof(ItemDrop.ItemData) })]
    internal static class Attack_GetAttackEitr_ReliquiaPatch
    {
        static void Postfix(ItemDrop.ItemData weapon, ref float __result)
        {
            float eco = Reliquia.EconomiaEitr(weapon);
            // An economy of zero or less, or an attack that costs no eitr, keeps the original
            // cost.
            if (eco <= 0f || __result <= 0f) return;
            // Economy 0.25 on a cost of 20 gives 15.
            __result *= 1f - eco;
        }
    }

    // Cada achado tem a propria combinacao de atributos (a que o sorteio escolheu):
    // soma no resultado do Fenvelor.
    // Sem o Fenvelor, Prepare desliga este patch.
    [HarmonyPatch]
    internal static class ItemBonuses_For_ReliquiaPatch
    {
        /// <summary>
        /// The method is resolved by reflection on each call. It is null when the Fenvelor type or
        /// this exact overload is absent.
        /// </summary>
        static MethodBase Alvo()
            => AccessTools.Method(Fenvelor.Tipo("ValheimMMO.Progression.ItemBonuses"), "For",
                new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(float) });
        /// <summary>
        /// When Prepare returns false, Harmony skips the patch, so TargetMethod is never asked for
        /// a missing target.
        /// </summary>
        static bool Prepare() => Alvo() != null;
        static MethodBase TargetMethod() => Alvo();

        static void Postfix(ItemDrop.ItemData item, ref int[] __result)
        {
            // Attributes are added only for relics, and only while Fenvelor reports attributes.
            // Keys outside the array are dropped. Example: a result of {2,0,1,0} with the
            // attribute {0:3} becomes {5,0,1,0}.
            if (__result == null || !Reliquia.Eh(item) || !Fenvelor.TemAtributos()) return;
            foreach (var kv in Reliquia.Atributos(item))
                if (kv.Key >= 0 && kv.Key < __result.Length) __result[kv.Key] += kv.Value;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class ItemData_GetTooltip_ReliquiaPatch
    {
        // When the crafting flag is set, the relic lines are not appended.
        static void Postfix(ItemDrop.ItemData item, bool crafting, ref string __result)
        {
            if (crafting || !Reliquia.Eh(item)) return;
            __result += Reliquia.Tooltip(item);
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
    internal static class InventoryGrid_CreateItemTooltip_ReliquiaPatch
    {
        /// <summary>
        /// Returning false replaces the original tooltip builder for relics. A non-relic or a null
        /// tooltip falls back to the original.
        /// </summary>
        static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
        {
            if (!Reliquia.Eh(item) || tooltip == null) return true;
            tooltip.Set("<color=#E8B04B>" + Reliquia.Nome(item) + "</color>",
                item.GetTooltip(-1), __instance.m_tooltipAnchor, Vector2.zero);
            return false;
        }
    }

    // Sem esta segunda peca, so o tooltip do inventario troca de nome; o hover fora do
    // grid le GetHoverName do prefab.
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverName))]
    internal static class ItemDrop_GetHoverName_ReliquiaPatch
    {
        static void Postfix(ItemDrop __instance, ref string __result)
        {
            // The whole vanilla hover name is replaced by the relic's colored name. A missing drop
            // passes null to Reliquia.Eh.
            if (Reliquia.Eh(__instance?.m_itemData))
                __result = "<color=#E8B04B>" + Reliquia.Nome(__instance.m_itemData) + "</color>";
        }
    }

    // Infusao elemental, no ponto em que o Attack ja sabe o estagio do combo.
    [HarmonyPatch(typeof(Attack), "ModifyDamage")]
    internal static class Attack_ModifyDamage_ReliquiaPatch
    {
        /// <summary>
        /// The triple-underscore parameters are Attack's private fields, injected by Harmony. Only
        /// player attacks get infusion. Any exception is logged as a warning, so the hit still goes
        /// through.
        /// </summary>
        static void Postfix(HitData hitData, int ___m_currentAttackCainLevel, ItemDrop.ItemData ___m_weapon, Humanoid ___m_character)
        {
            try
            {
                if (hitData == null || !(___m_character is Player)) return;
                Elemento e = Reliquia.ElementoDe(___m_weapon);
                if (e == Elemento.Nenhum) return;
                Aplica(hitData, e, Reliquia.DanoElemental(___m_weapon),
                    Mathf.Clamp(___m_currentAttackCainLevel, 0, Combo.Length - 1), ___m_character);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Reliquias] infusao: {ex.Message}"); }
        }

        // Multiplicadores sobre a conta unica do Modify (estagios 1 →2 →3).
        private static readonly float[] Combo = { 1.3f, 2f, 1.5f };

        /// <summary>
        /// The combo stage is clamped again here because the method is internal and can be called
        /// with any stage. Example: Fogo with dano 10 at stage 1 uses m = 2 and adds 20 fire.
        /// Lentidao and Sangramento add no damage and only try to apply a status effect.
        /// </summary>
        internal static void Aplica(HitData hit, Elemento e, float dano, int combo, Character atacante)
        {
            float m = Combo[Mathf.Clamp(combo, 0, Combo.Length - 1)];
            switch (e)
            {
                case Elemento.Fogo: hit.m_damage.m_fire += dano * m; break;
                case Elemento.Gelo: hit.m_damage.m_frost += dano * m; break;
                case Elemento.Raio: hit.m_damage.m_lightning += dano * m; break;
                case Elemento.Espirito: hit.m_damage.m_spirit += dano * m; break;
                case Elemento.Veneno: hit.m_damage.m_poison += dano * m; break;
                case Elemento.Lentidao: Status(hit, "AC_SE_Slowed"); break;
                case Elemento.Sangramento: Status(hit, "AC_SE_Bleed"); break;
                case Elemento.Vampirismo:
                    if (atacante != null)
                    {
                        // Vampirismo heals 15% of the hit's total damage, doubled on the last
                        // stage. A total of 100 at stage 2 heals 30.
                        float d = hit.m_damage.GetTotalDamage();
                        if (combo == Combo.Length - 1) d *= 2f;
                        atacante.Heal(d * 0.15f, true);
                    }
                    break;
            }
        }

        private static void Status(HitData hit, string nome)
        {
            // A status effect already on the hit is kept. A new one applies only when Random.value
            // is below 0.5, so about half the time.
            if (hit.m_statusEffectHash != 0 || UnityEngine.Random.value >= 0.5f) return;
            StatusEffect se = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect(nome.GetStableHashCode())
                : null;
            // If ObjectDB is missing or the name's stable hash finds no effect, the hit stays
            // unchanged.
            if (se != null) hit.m_statusEffectHash = se.NameHash();
        }
    }
}
