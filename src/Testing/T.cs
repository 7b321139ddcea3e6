/*
 * Forwards test registration and assertions to Fenvelor's test harness type, found by reflection.
 * Each call looks up the harness method by name and exact parameter types, then invokes it
 * statically. BonusDoFenvelor and MercadorVende let tests reach Fenvelor's bonus calculation and
 * the merchant patch's target in the same way.
 */
using System;
using System.Collections;
using HarmonyLib;
using DorsaRo.Compat;
using DorsaRo.Mercado;
using DorsaRo.Reliquias;
using UnityEngine;

namespace DorsaRo.Testing
{
    // Casos que rodam no jogo, registrados na harness do Fenvelor quando ela esta
    // instalada (detectada por reflection). Sem ela, os casos sao ignorados.
    internal static class T
    {
        private static Type _tipo;
        /// <summary>
        /// Only a found type is cached. A null result repeats the lookup on the next access.
        /// </summary>
        private static Type Tipo => _tipo ?? (_tipo = Fenvelor.Tipo("ValheimMMO.Testing.MmoTest"));
        public static bool Disponivel => Tipo != null;

        /// <summary>
        /// The method is looked up on every call. When it is not found, ?. skips the Invoke and
        /// null is returned.
        /// </summary>
        private static object Chama(string nome, Type[] tipos, params object[] args)
            => AccessTools.Method(Tipo, nome, tipos)?.Invoke(null, args);

        public static void Registrar(string grupo, string nome, Func<IEnumerator> caso)
        {
            if (Tipo == null) return;
            // The harness expects its own nested Caso delegate type, so the Func is rebound to
            // Caso with the same target and method. Caso must have a compatible signature.
            Type delegado = AccessTools.Inner(Tipo, "Caso");
            var d = Delegate.CreateDelegate(delegado, caso.Target, caso.Method);
            Chama("Registrar", new[] { typeof(string), typeof(string), delegado }, grupo, nome, d);
        }

        public static void Iniciar(string filtro)
            => Chama("Iniciar", new[] { typeof(string), typeof(bool) }, filtro, false);

        public static void Ok(bool c, string o) => Chama("Ok", new[] { typeof(bool), typeof(string) }, c, o);
        public static void Nota(string t) => Chama("Nota", new[] { typeof(string) }, t);
        public static void Igual(object e, object o, string oq)
            => Chama("Igual", new[] { typeof(object), typeof(object), typeof(string) }, e, o, oq);
        public static void Perto(float e, float o, float tol, string oq)
            => Chama("Perto", new[] { typeof(float), typeof(float), typeof(float), typeof(string) }, e, o, tol, oq);
        public static IEnumerator Espera(float s) => (IEnumerator)Chama("Espera", new[] { typeof(float) }, s);
        public static IEnumerator EsperaAte(Func<bool> c, float lim, string oq)
            => (IEnumerator)Chama("EsperaAte", new[] { typeof(Func<bool>), typeof(float), typeof(string) }, c, lim, oq);

        /// <summary>
        /// This uses the one-argument For overload. A missing type or method yields a zeroed array
        /// of four.
        /// </summary>
        public static int[] BonusDoFenvelor(ItemDrop.ItemData item)
            => (int[])AccessTools.Method(Fenvelor.Tipo("ValheimMMO.Progression.ItemBonuses"),
                    "For", new[] { typeof(ItemDrop.ItemData) })?.Invoke(null, new object[] { item })
               ?? new int[4];

        public static bool MercadorVende(ItemDrop.ItemData item)
        {
            // False when the merchant patch has no target.
            var alvoPatch = MerchantSellUI_CanSell_MythPatch.Alvo() as System.Reflection.MethodInfo;
            return alvoPatch != null && (bool)alvoPatch.Invoke(null, new object[] { item });
        }
    }
}
