using System;
using System.Collections.Generic;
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

        /// <summary>Um cliente remoto (o mod do outro lado) manda um RPC roteado ao servidor.</summary>
        public static void Envia(ZNetPeer de, string metodo, params object[] args)
        {
            var d = new ZRoutedRpc.RoutedRPCData { m_msgID = de.m_uid + 1, m_senderPeerID = de.m_uid, m_targetPeerID = ZRoutedRpc.instance.m_id, m_methodHash = metodo.GetStableHashCode() };
            ZPackage.Serialize(args, d.m_parameters);
            var pkg = new ZPackage();
            d.Serialize(pkg);
            ((MemorySocket)de.m_socket).Receive(ZRpc.Pack("RoutedRPC", pkg));
            GameHost.Frames(0.2f);
        }

        public static List<object[]> Recebeu(ZNetPeer p, string metodo, params System.Type[] tipos) =>
            ((MemorySocket)p.m_socket).Sent.Select(s => ZRoutedRpc.TryReadRouted(s, out var d) && d.m_methodHash == metodo.GetStableHashCode()
                ? ZPackage.Deserialize(tipos, new ZPackage(d.m_parameters.GetArray())) : null).Where(x => x != null).ToList();
    }

    [CollectionDefinition("Jogo")]
    public sealed class JogoCollection : ICollectionFixture<Jogo> { }
}
