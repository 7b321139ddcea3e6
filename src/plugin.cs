/*
 * Entry point loaded by BepInEx. Awake stores the static Instance and Log, binds Cfg before any
 * patch is applied, then patches each Harmony-annotated class separately so a single failure does
 * not stop the rest. After patching it registers the test suites. OnDestroy removes every patch
 * registered under PluginId.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace DorsaRo
{
    /// <summary>Dungeons miticas: chave de bioma que cai de chefe, corrida escalada por nivel e reliquias de recompensa.</summary>
    [BepInPlugin(PluginId, PluginName, PluginVersion)]
    // Soft dependency: carrega antes se o jogador tiver o mod; sem ele, o modo funciona sozinho.
    [BepInDependency(Compat.Fenvelor.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    // Soft dependency: carrega antes do Adagas Cruzadas quando ele esta instalado.
    [BepInDependency("com.mayhem.adagascruzadas", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, which is what lets UnpatchAll remove exactly these patches.
        /// </summary>
        public const string PluginId = "com.fenvelor.miticas";
        public const string PluginName = "DorsaRo";
        public const string PluginVersion = "0.1.3";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Plugin Instance;

        private Harmony _harmony;

        /// <summary>
        /// One "Type: message" entry per class that failed to patch; it is cleared at the start of
        /// every patch run.
        /// </summary>
        internal static readonly List<string> PatchesComFalha = new List<string>();

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Config must be bound before patching, so that patch code reading Cfg fields finds
            // them set.
            Cfg.Bind(Config);

            _harmony = new Harmony(PluginId);
            PatchIsolated();
            Testing.MythTests.Registrar();
            Testing.DuoTests.Registrar();
            Testing.SorteioTests.Registrar();

            Log.LogInfo(string.Format("{0} v{1} carregado.", PluginName, PluginVersion));
        }

        private void PatchIsolated()
        {
            int ok = 0;
            PatchesComFalha.Clear();
            foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // Classes without a HarmonyPatch attribute are skipped; true also takes inherited
                // attributes into account.
                if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                // Patches every method in the class; an exception is recorded and the loop moves
                // on to the next class.
                try { _harmony.CreateClassProcessor(t).Patch(); ok++; }
                catch (Exception e)
                {
                    PatchesComFalha.Add(t.FullName + ": " + e.Message);
                    Log.LogError("Falha ao aplicar patch " + t.FullName + ": " + e.Message);
                }
            }
            // For example, "Patches aplicados: 5 classes, 1 com falha."
            Log.LogInfo(string.Format("Patches aplicados: {0} classes", ok)
                + (PatchesComFalha.Count > 0 ? string.Format(", {0} com falha.", PatchesComFalha.Count) : "."));
        }

        private void OnDestroy()
        {
            // The null-conditional covers the case where Awake never created the Harmony instance.
            _harmony?.UnpatchAll(PluginId);
        }
    }
}
