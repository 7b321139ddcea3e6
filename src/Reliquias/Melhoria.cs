using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DorsaRo.Reliquias
{
    // Melhorar uma reliquia na bancada: o craft gera outro item do mesmo prefab, mas sem
    // os dados da reliquia. Aqui o resultado da melhoria herda essas marcas.
    internal static class Melhoria
    {
        private static string _prefab;
        private static Dictionary<string, string> _marcas;

        // Prefixo de DoCrafting: os itens do craft ainda estao nos slots.
        internal static void Comecar(ItemDrop.ItemData antigo)
        {
            // State from an earlier craft is dropped first so a plain craft never inherits it.
            _prefab = null;
            _marcas = null;
            if (!Reliquia.Eh(antigo) || antigo.m_dropPrefab == null) return;
            _prefab = antigo.m_dropPrefab.name;
            // Copy taken now, because the old item leaves the slots during the craft.
            _marcas = new Dictionary<string, string>(antigo.m_customData);
        }

        internal static void Terminar() { _prefab = null; _marcas = null; }

        // Postfix do AddItem do Inventory: so casa o item com o nome esperado, e marca
        // apenas o primeiro criado.
        internal static void AoCriar(string nome, ItemDrop.ItemData novo)
        {
            // Items with another prefab name added during the craft are left untouched.
            if (_marcas == null || novo == null || nome != _prefab) return;
            novo.m_customData ??= new Dictionary<string, string>();
            foreach (var kv in _marcas) novo.m_customData[kv.Key] = kv.Value;
            Plugin.Log.LogInfo($"[Reliquias] melhoria na bancada: marcas da reliquia preservadas em {nome} q{novo.m_quality}.");
            // Clearing here keeps a second item of the same name from receiving the marks.
            Terminar();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    internal static class InventoryGui_DoCrafting_MelhoriaPatch
    {
        static void Prefix(InventoryGui __instance) => Melhoria.Comecar(__instance.m_craftUpgradeItem);
        /// <summary>
        /// The finalizer runs even if DoCrafting throws, so marks never leak into a later AddItem.
        /// </summary>
        static void Finalizer() => Melhoria.Terminar();
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
        new System.Type[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
    internal static class Inventory_AddItem_MelhoriaPatch
    {
        static void Postfix(string name, ItemDrop.ItemData __result) => Melhoria.AoCriar(name, __result);
    }
}
