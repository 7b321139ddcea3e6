/*
 * Hooks the two ways the game attaches equipment visuals and passes each created object, with its
 * item hash, to VisualReliquia.Monta. AttachItem covers joint-mounted weapons, shields and
 * helmets. AttachArmor covers every armor piece it creates.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DorsaRo.Reliquias
{
    // Arma, escudo ou capacete pendurados num joint. As armaduras vêm pelo AttachArmor,
    // no VisEquipment_AttachArmor_ReliquiaPatch.
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    internal static class VisEquipment_AttachItem_ReliquiaPatch
    {
        private static void Postfix(VisEquipment __instance, GameObject __result, int itemHash, Transform joint)
        {
            if (__result == null || joint == null) { return; }
            // The helmet counts as armor. Since it is not chest, legs or shoulders, Monta puts it
            // on the mesh at half intensity (0.5).
            bool elmo = joint == __instance.m_helmet;
            // No joint do capacete, só capacetes.
            if (elmo)
            {
                ItemDrop.ItemData item = ObjectDB.instance?.GetItemPrefab(itemHash)?.GetComponent<ItemDrop>()?.m_itemData;
                // Any other item hung on the helmet joint gets no effect.
                if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Helmet) { return; }
            }
            VisualReliquia.Monta(__instance, __result, itemHash, elmo);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
    internal static class VisEquipment_AttachArmor_ReliquiaPatch
    {
        private static void Postfix(VisEquipment __instance, List<GameObject> __result, int itemHash)
        {
            if (__result == null) { return; }
            foreach (GameObject peca in __result)
            {
                VisualReliquia.Monta(__instance, peca, itemHash, true);
            }
        }
    }
}
