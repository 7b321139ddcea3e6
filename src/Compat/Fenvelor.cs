/*
 * Reflection bridge to another BepInEx plugin identified by Guid. Plugin presence is checked once
 * through the Chainloader. Types are resolved by full name and cached, and every lookup returns
 * null when the plugin is absent. On top of that it reads a price-table config entry, checks once
 * per frame whether item bonuses are enabled, and calls a gold-granting method. Ouro.Entrega uses
 * that method first, then Coins items in the inventory, then a coin stack on the ground.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using DorsaRo.Corridas;
using UnityEngine;

namespace DorsaRo.Compat
{
    // Ponte reflexiva para o mod principal. Tudo depende de tipos internos do
    // valheimmmo; sem o mod presente, tudo aqui sai inerte.
    internal static class Fenvelor
    {
        public const string Guid = "com.meldara.valheimmmo";

        private static readonly Dictionary<string, Type> _tipos = new Dictionary<string, Type>();
        /// <summary>
        /// Null until first read; afterwards the cached answer is returned, so the check happens
        /// only once.
        /// </summary>
        private static bool? _presente;

        public static bool Presente
        {
            get
            {
                if (_presente.HasValue)
                {
                    return _presente.Value;
                }

                _presente = Chainloader.PluginInfos.ContainsKey(Guid);
                return _presente.Value;
            }
        }

        public static Type Tipo(string nome)
        {
            if (!Presente)
            {
                return null;
            }

            if (!_tipos.TryGetValue(nome, out Type tipo))
            {
                // A failed lookup caches null too, so the same name is never searched again.
                tipo = AccessTools.TypeByName(nome); // nomes ja qualificados pelo namespace
                _tipos[nome] = tipo;
            }

            return tipo;
        }

        public static string TabelaDePrecos()
        {
            try
            {
                // A null type or missing field yields a null campo, and the method returns null.
                FieldInfo campo = AccessTools.Field(
                    Tipo("ValheimMMO.Config.ModConfig"), "MerchantPriceTable");
                object entrada = campo?.GetValue(null);
                // Any other field type makes the cast give null instead of throwing.
                return (entrada as BepInEx.Configuration.ConfigEntry<string>)?.Value;
            }
            catch
            {
                return null; // formato de versao futura: cai no default
            }
        }

        // --- atributos: bonus de itens do MMO ligados? (cache por quadro) ----
        private static int _quadro = -1;
        /// <summary>
        /// _quadro holds the frame of the last check; within the same frame the cached result is
        /// returned without reflection.
        /// </summary>
        private static bool _temAtributos;

        private static PropertyInfo _enabled;
        private static bool _enabledProcurado;

        public static bool TemAtributos()
        {
            if (!Presente)
            {
                return false;
            }

            if (Time.frameCount == _quadro)
            {
                return _temAtributos;
            }

            _quadro = Time.frameCount;
            try
            {
                if (!_enabledProcurado)
                {
                    _enabled = AccessTools.Property(
                        Tipo("ValheimMMO.Progression.ItemBonuses"), "Enabled");
                    // The lookup is marked done even if the property was not found, so a missing
                    // property is not searched for every frame.
                    _enabledProcurado = true;
                }

                // Any reflection or cast failure counts as bonuses off for this frame.
                _temAtributos = _enabled != null && (bool)_enabled.GetValue(null);
            }
            catch
            {
                _temAtributos = false;
            }

            return _temAtributos;
        }

        // --- ouro: pelo sistema do MMO quando houver ---------------------------
        // Se falhar, o aviso vai para o log e o chamador entrega moedas na mochila.
        private static MethodInfo _daOuro;
        public static readonly string[] NomesAtributos =
        {
            "Vitalidade", "Resistência", "Espírito", "Condicionamento",
        };

        public static bool DaOuro(Player p, int quanto, string msg)
        {
            try
            {
                // Unlike the property above, a failed lookup leaves _daOuro null, so the search is
                // repeated on each call.
                if (_daOuro == null)
                {
                    _daOuro = AccessTools.Method(
                        Tipo("ValheimMMO.Progression.KillXpNetwork"), "GiveGoldPublic");
                }

                if (_daOuro == null)
                {
                    return false;
                }

                _daOuro.Invoke(null, new object[] { p, quanto, msg });
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Fenvelor] entrega de ouro falhou (" + e.Message
                    + "); usando moedas na mochila.");
                return false;
            }
        }
    }

    internal static class Ouro
    {
        /// <summary>Entrega ouro a um jogador: sistema do MMO quando houver, senao moedas
        /// na mochila, senao no chao.</summary>
        public static void Entrega(Player p, int quanto, string msg)
        {
            // Zero or negative amounts and a null player do nothing, with no message shown.
            if (p == null || quanto <= 0)
            {
                return;
            }

            if (Fenvelor.DaOuro(p, quanto, msg))
            {
                return;
            }

            Inventory inv = p.GetInventory();
            int restante = quanto;
            // Adds coins in chunks of at most 999 and measures what was actually gained. For 2500
            // coins: 999, 999, then 502, leaving 0.
            while (restante > 0)
            {
                int antes = inv.CountItems("$item_coins");
                inv.AddItem("Coins", Mathf.Min(restante, 999), 1, 0, 0L, "", false, false);
                int ganho = inv.CountItems("$item_coins") - antes;
                // No gain means the inventory took nothing, so the loop stops instead of spinning
                // forever.
                if (ganho <= 0)
                {
                    break;
                }

                restante -= ganho;
            }

            if (restante > 0)
            {
                GameObject prefab = ObjectDB.instance?.GetItemPrefab("Coins");
                if (prefab != null)
                {
                    ItemDrop drop = UnityEngine.Object.Instantiate(prefab,
                        p.transform.position + Vector3.up, Quaternion.identity
                    ).GetComponent<ItemDrop>();
                    // Whatever did not fit goes into one ground stack, e.g. 700 left becomes a
                    // single drop of 700.
                    drop.m_itemData.m_stack = restante;
                    drop.Save();
                }
            }

            // The message is shown after any fallback; the MMO path returns before reaching it.
            p.Message(MessageHud.MessageType.TopLeft, msg);
        }
    }
}
