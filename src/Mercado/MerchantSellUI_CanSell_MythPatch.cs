using HarmonyLib;
using UnityEngine;

namespace DorsaRo.Mercado
{
    // Reliquia e chave não se vendem: o CanSell da janela de venda do outro mod,
    // quando ele existe, passa a recusá-las.
    [HarmonyPatch]
    internal static class MerchantSellUI_CanSell_MythPatch
    {
        internal static System.Reflection.MethodBase Alvo()
        {
            System.Type t = Compat.Fenvelor.Tipo("ValheimMMO.Merchant.MerchantSellUI");
            return t == null ? null : AccessTools.Method(t, "CanSell");
        }

        /// <summary>
        /// Harmony skips this patch when the other mod's type or method is not found.
        /// </summary>
        private static bool Prepare() { return Alvo() != null; }
        private static System.Reflection.MethodBase TargetMethod() { return Alvo(); }

        private static void Postfix(ItemDrop.ItemData item, ref bool __result)
        {
            // Only narrows the answer: an item already refused stays refused, and a relic or key
            // is never made sellable.
            if (!__result) { return; }
            if (Reliquias.Reliquia.Eh(item) || Chaves.Chaves.EhChave(item, out _))
            {
                __result = false;
            }
        }
    }
}
