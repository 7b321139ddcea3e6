/*
 * Checks, through the shared game fixture, that the plugin loaded: the loader lists it, no patch
 * class failed, every patch class whose Prepare allows it owns a prefix, postfix or finalizer
 * under the plugin id, and the config file and loaded values hold the expected sections and
 * defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace DorsaRo.Tests
{
    [Collection("Jogo")]
    public class CargaTests
    {
        private readonly Jogo _jogo;
        public CargaTests(Jogo jogo) { _jogo = jogo; }

        // O loader acha o Plugin, o Harmony aplica cada classe de patch e a config vai para o arquivo.
        [Fact]
        public void PluginCarregaComPatchesEConfig()
        {
            Assert.True(BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Plugin.PluginId));
            Assert.Empty(Plugin.PatchesComFalha);
            // Collects the declaring types of all Harmony patches owned by the plugin id, across
            // prefixes, postfixes and finalizers, so each patch class can be matched by its type.
            var donos = Harmony.GetAllPatchedMethods()
                .SelectMany(m => Harmony.GetPatchInfo(m).Prefixes.Concat(Harmony.GetPatchInfo(m).Postfixes).Concat(Harmony.GetPatchInfo(m).Finalizers))
                .Where(p => p.owner == Plugin.PluginId).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            foreach (Type t in typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0))
            {
                MethodInfo prepare = t.GetMethod("Prepare", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                // Harmony skips a class whose static Prepare returns false, so such a class is not
                // required to own a patch.
                if (prepare != null && !(bool)prepare.Invoke(null, null)) continue;
                Assert.Contains(t, donos);
            }
            string cfg = File.ReadAllText(_jogo.ArquivoCfg);
            Assert.Contains("[2 - Chaves]", cfg);
            Assert.Contains("DropChance = 0.25", cfg);
            Assert.Contains("[9 - Rede]", cfg);
            Assert.Equal(6, Cfg.RunMaxDays.Value);
            Assert.True(Jogo.NoLog("DorsaRo v0.1.3 carregado."));
        }
    }
}
