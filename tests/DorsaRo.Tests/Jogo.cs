using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

namespace DorsaRo.Tests
{
    /// <summary>O jogo de pe uma vez: o loader carrega o plug-in e o jogo sobe um servidor local com um jogador.</summary>
    public sealed class Jogo
    {
        public string Pasta { get; } = Path.Combine(Path.GetTempPath(), "dorsaro-testes-" + Guid.NewGuid().ToString("N"));
        public string ArquivoCfg => Path.Combine(Paths.ConfigPath, Plugin.PluginId + ".cfg");

        public Jogo()
        {
            Paths.ConfigPath = Path.Combine(Pasta, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // Um valor ja no arquivo antes do carregamento.
            File.WriteAllText(ArquivoCfg, "[3 - Escala]\nRunMaxDays = 6\n");
            BepInEx.Logging.Logger.EchoToConsole = false;
            // Os tres plug-ins de uma vez: o loader poe o Fenvelor antes do DorsaRo.
            Chainloader.LoadPlugins(new[] { typeof(Plugin).Assembly, typeof(Fenvelor.FenvelorPlugin).Assembly, typeof(AdagasCruzadas.AdagasPlugin).Assembly });
            GameHost.Start("Teste", Pasta);
        }

        /// <summary>Uma linha digitada no console do jogo, e o jogo roda um pouco.</summary>
        public void Digita(string linha, float segundos = 2f)
        {
            GameHost.Command(linha);
            GameHost.Frames(segundos);
        }

        public static bool NoLog(string trecho) => BepInEx.Logging.Logger.Lines.Any(l => l.Contains(trecho));
    }

    [CollectionDefinition("Jogo")]
    public sealed class JogoCollection : ICollectionFixture<Jogo> { }
}
