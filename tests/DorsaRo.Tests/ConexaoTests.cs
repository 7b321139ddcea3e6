/*
 * Tests the version handshake and config sync between server and client over in-memory socket
 * pairs. On the server side a bare ZRpc plays the client, registering handlers for Error and
 * DorsaRo_Config before the server connects. On the client side a second ZNet is created as a
 * client session and a bare ZRpc plays the server, sending a crafted config package. The second
 * test keeps the global ZNet, ZDOMan and ZRoutedRpc instances and restores the server ZNet at the
 * end.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace DorsaRo.Tests
{
    [Collection("Jogo")]
    public class ConexaoTests
    {
        private readonly Jogo _jogo;
        public ConexaoTests(Jogo jogo) { _jogo = jogo; }

        /// <summary>
        /// Builds a PeerInfo package with uid, player name, position, the game's own version, so
        /// only the mod version can differ, and an empty string.
        /// </summary>
        private static ZPackage InfoDoPar(long uid)
        {
            var p = new ZPackage();
            p.Write(uid); p.Write("Visitante"); p.Write(Vector3.zero); p.Write(ZNet.m_version); p.Write("");
            return p;
        }

        // No servidor: cliente sem o mod ou com outra versao e recusado; o certo recebe a config sem a secao de rede.
        [Theory]
        [InlineData(null, 901L, (int)ZNet.ConnectionStatus.ErrorVersion)]
        [InlineData("0.0.1", 902L, (int)ZNet.ConnectionStatus.ErrorVersion)]
        [InlineData("0.1.3", 903L, -1)]
        public void ServidorConfereVersaoEEnviaConfig(string versao, long uid, int erroEsperado)
        {
            // The server ZNet gets one end of the pair; the test drives the other end by hand
            // through a ZRpc.
            MemorySocket.Pair("servidor", "cliente", out MemorySocket doServidor, out MemorySocket doCliente);
            var cliente = new ZRpc(doCliente);
            // -1 stands for no Error RPC received; the matching case expects exactly that and a
            // config package instead.
            int erro = -1;
            ZPackage cfg = null;
            cliente.Register<int>("Error", (r, e) => erro = e);
            cliente.Register<ZPackage>("DorsaRo_Config", (r, p) => cfg = p);
            ZNet.instance.Connect(doServidor);
            // A null version sends no DorsaRo_Version at all, as a client without the mod would.
            if (versao != null) cliente.Invoke("DorsaRo_Version", versao);
            cliente.Invoke("PeerInfo", InfoDoPar(uid));
            GameHost.Frames(0.3f);
            // The client end is pumped once to run the registered handlers on what the server
            // sent, then closed so the server drops the connection.
            cliente.Update();
            doCliente.Close();
            GameHost.Frames(0.3f);

            Assert.Equal(erroEsperado, erro);
            Assert.Equal(erroEsperado < 0, cfg != null);
            if (cfg == null) return;
            var secoes = new HashSet<string>();
            // The package is a count followed by section, key and value strings per entry; only
            // the sections are kept.
            int n = cfg.ReadInt();
            for (int i = 0; i < n; i++) { secoes.Add(cfg.ReadString()); cfg.ReadString(); cfg.ReadString(); }
            Assert.Contains("2 - Chaves", secoes);
            // The network section must be left out of what the server sends.
            Assert.DoesNotContain("9 - Rede", secoes);
        }

        // No cliente: a config do servidor vale so em memoria, chave desconhecida e pulada, valor ruim avisa e o resto vale;
        // no fim da sessao os valores locais voltam.
        [Fact]
        public void ClienteAplicaConfigDoServidorEDevolveNoFim()
        {
            ZNet servidor = ZNet.instance;
            ZDOMan zdos = ZDOMan.instance;
            ZRoutedRpc rotas = ZRoutedRpc.instance;
            string arquivo = File.ReadAllText(_jogo.ArquivoCfg);
            float chance = Cfg.KeyDropChance.Value, vida = Cfg.HpPerLevel.Value, dano = Cfg.DamagePerLevel.Value;

            // The flag is cleared only while the component is added, so the new ZNet is created as
            // a client session, then set back for the rest of the suite.
            ZNet.m_startAsServer = false;
            GameObject sessao = new GameObject("SessaoCliente");
            sessao.AddComponent<ZNet>();
            ZNet.m_startAsServer = true;
            // The saved ZDOMan and ZRoutedRpc are put back as the current instances after the
            // client ZNet is added.
            ZDOMan.instance = zdos;
            ZRoutedRpc.instance = rotas;
            try
            {
                MemorySocket.Pair("cliente", "servidor", out MemorySocket doCliente, out MemorySocket doServidor);
                var srv = new ZRpc(doServidor);
                string versao = null;
                srv.Register<string>("DorsaRo_Version", (r, v) => versao = v);
                ZNet.instance.Connect(doCliente);
                srv.Update();
                // Connecting as client must send the mod version to the server.
                Assert.Equal(Plugin.PluginVersion, versao);

                var pkg = new ZPackage();
                // One valid value, one unknown key, one unparsable float, a second valid value and
                // a network-section entry; below, 0.9 and 0.5 apply, HpPerLevel stays as it was
                // with a log line, and VersionCheck stays true.
                var linhas = new[] { ("2 - Chaves", "DropChance", "0.9"), ("2 - Chaves", "NaoExiste", "1"),
                    ("3 - Escala", "HpPerLevel", "abc"), ("3 - Escala", "DamagePerLevel", "0.5"), ("9 - Rede", "VersionCheck", "false") };
                pkg.Write(linhas.Length);
                foreach (var (s, k, v) in linhas) { pkg.Write(s); pkg.Write(k); pkg.Write(v); }
                srv.Invoke("DorsaRo_Config", pkg);
                EngineLoop.Step(0.1f);

                Assert.Equal(0.9f, Cfg.KeyDropChance.Value);
                Assert.Equal(0.5f, Cfg.DamagePerLevel.Value);
                Assert.Equal(vida, Cfg.HpPerLevel.Value);
                Assert.True(Cfg.VersionCheck.Value);
                Assert.True(Jogo.NoLog("[Config] 3 - Escala/HpPerLevel"));
                // The server values live only in memory: the config file text must be unchanged.
                Assert.Equal(arquivo, File.ReadAllText(_jogo.ArquivoCfg));
            }
            finally
            {
                // Destroying the client session ends it; after that the config values must be back
                // to the local ones.
                Object.Destroy(sessao);
                ZNet.instance = servidor;
            }
            Assert.Equal(chance, Cfg.KeyDropChance.Value);
            Assert.Equal(dano, Cfg.DamagePerLevel.Value);
        }
    }
}
