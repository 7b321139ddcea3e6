// Stand-in for the Adagas Cruzadas mod (crossed daggers): the two status effects it adds to the item database.
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace AdagasCruzadas
{
    [BepInPlugin("com.mayhem.adagascruzadas", "Adagas Cruzadas", "1.0.0")]
    public class AdagasPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("com.mayhem.adagascruzadas").PatchAll(typeof(AdagasPlugin).Assembly);
            if (ObjectDB.instance != null) Efeitos.Adiciona(ObjectDB.instance);
        }
    }

    /// <summary>Slowed and Bleed join the game's status effects whenever the database is built or copied.</summary>
    [HarmonyPatch]
    internal static class Efeitos
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ObjectDB), "Awake");
            yield return AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB));
        }

        internal static void Postfix(ObjectDB __instance) => Adiciona(__instance);

        internal static void Adiciona(ObjectDB db)
        {
            foreach (var (nome, titulo) in new[] { ("AC_SE_Slowed", "Lento"), ("AC_SE_Bleed", "Sangrando") })
                if (db.GetStatusEffect(nome.GetStableHashCode()) == null)
                    db.m_StatusEffects.Add(new StatusEffect { name = nome, m_name = titulo });
        }
    }
}
