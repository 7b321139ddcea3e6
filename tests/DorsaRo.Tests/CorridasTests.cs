using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorsaRo.Core;
using DorsaRo.Corridas;
using DorsaRo.Reliquias;
using UnityEngine;
using Xunit;

namespace DorsaRo.Tests
{
    [Collection("Jogo")]
    public class CorridasTests
    {
        private readonly Jogo _jogo;
        public CorridasTests(Jogo jogo) { _jogo = jogo; }

        static Player Eu => Player.m_localPlayer;
        static Inventory Inv => Eu.GetInventory();
        static List<string> Hud => MessageHud.instance.m_messages;
        static string Arquivo => Path.Combine(SaveSystem.GetWorldsSaveRootPath(FileHelpers.FileSource.Local), ZNet.instance.GetWorldName() + ".dorsaro.txt");
        static Vector3 Entrada(string local) => ZoneSystem.instance.m_locationInstances.Values.First(l => l.m_location.m_prefabName == local).m_position + Vector3.up * 1.5f;
        static DungeonGenerator Dg(string local) => Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None).First(g => g.name.StartsWith("DG_" + local));
        static ItemDrop.ItemData Chave(Bioma b) => Inv.GetAllItems().LastOrDefault(i => Chaves.Chaves.EhChave(i, out Bioma x) && x == b);
        static Character Obj(ZDOID id) => ZNetScene.instance.FindInstance(id)?.GetComponent<Character>();

        static void Vai(Vector3 p) { Eu.TeleportTo(p, Quaternion.identity, true); GameHost.Frames(1.5f); }

        static HitData Golpe(float dano, Character de = null)
        {
            var h = new HitData();
            h.m_damage.m_damage = dano;
            h.SetAttacker(de);
            return h;
        }

        ItemDrop.ItemData NovaChave(string bioma, int nivel)
        {
            _jogo.Digita($"myth_chave {bioma} {nivel}", 0.2f);
            Biomas.Parse(bioma, out Bioma b);
            return Chave(b);
        }

        /// <summary>Uma chave usada do inventario; devolve o que o HUD mostrou.</summary>
        static string Usa(ItemDrop.ItemData chave, float segundos = 0.2f)
        {
            int n0 = Hud.Count;
            Eu.UseItem(Inv, chave, true);
            GameHost.Frames(segundos);
            return string.Join("\n", Hud.Skip(n0));
        }

        /// <summary>Corrida como o jogador a comeca: chave do admin, usada na entrada de DvergrTown.</summary>
        Corrida Comeca(int nivel)
        {
            ItemDrop.ItemData chave = NovaChave("mistlands", nivel);
            Vai(Entrada("DvergrTown"));
            Usa(chave, 3f);
            ZDOID gen = Dg("DvergrTown").m_nview.GetZDO().m_uid;
            return Servidor_.Ativas.Single(r => r.Gerador == gen);
        }

        /// <summary>O admin, dentro da corrida, a encerra; devolve o nivel da chave que voltou (e a tira), sem deixar o chefe.</summary>
        int Encerra(Corrida r)
        {
            Vai(r.Entrada);
            _jogo.Digita("myth_encerrar", 0.2f);
            ItemDrop.ItemData chave = Chave(r.Bioma);
            Inv.RemoveItem(chave);
            ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(r.Chefe));
            Vai(Game.instance.m_spawnPoint);
            return Chaves.Chaves.Nivel(chave);
        }

        static void Limpa(List<ItemDrop.ItemData> antes)
        {
            foreach (ItemDrop.ItemData it in Inv.GetAllItems().Except(antes).ToList()) Inv.RemoveItem(it);
        }

        /// <summary>Um cliente remoto (o mod do outro lado) manda um RPC roteado ao servidor.</summary>
        static void Envia(ZNetPeer de, string metodo, params object[] args)
        {
            var d = new ZRoutedRpc.RoutedRPCData { m_msgID = de.m_uid + 1, m_senderPeerID = de.m_uid, m_targetPeerID = ZRoutedRpc.instance.m_id, m_methodHash = metodo.GetStableHashCode() };
            ZPackage.Serialize(args, d.m_parameters);
            var pkg = new ZPackage();
            d.Serialize(pkg);
            ((MemorySocket)de.m_socket).Receive(ZRpc.Pack("RoutedRPC", pkg));
            GameHost.Frames(0.2f);
        }

        static List<object[]> Recebeu(ZNetPeer p, string metodo, params System.Type[] tipos) =>
            ((MemorySocket)p.m_socket).Sent.Select(s => ZRoutedRpc.TryReadRouted(s, out var d) && d.m_methodHash == metodo.GetStableHashCode()
                ? ZPackage.Deserialize(tipos, new ZPackage(d.m_parameters.GetArray())) : null).Where(x => x != null).ToList();

        /// <summary>Um jogador remoto ativa a caverna da Montanha e sai do jogo antes de o chefe nascer.</summary>
        static Corrida RemotoAtivaESai(long uid, string nome)
        {
            DungeonGenerator g = Dg("MountainCave");
            Area.CaixaDe(g, out Vector3 centro, out Vector3 tam);
            ZNetPeer peer = ZNet.instance.AddRemotePeer(uid, nome, "10.0.0.7", Entrada("MountainCave"));
            Envia(peer, "Myth_Ativar", Rede.PacoteAtivar(g.m_nview.GetZDO().m_uid, Bioma.Montanha, 2, centro, tam, Vector3.zero));
            Assert.True((bool)Recebeu(peer, "Myth_Resposta", typeof(bool)).Single()[0]);
            peer.m_socket.Close();
            GameHost.Frames(0.2f);
            Assert.Null(ZNet.instance.GetPeer(uid));
            return Servidor_.Ativas.Single(r => r.Dono == "10.0.0.7/" + nome);
        }

        /// <summary>O mesmo jogador volta (outro uid) e diz ola: recebe as chaves pendentes.</summary>
        static List<object[]> Volta(long uid, string nome)
        {
            ZNetPeer peer = ZNet.instance.AddRemotePeer(uid, nome, "10.0.0.7", Vector3.zero);
            Envia(peer, "Myth_Ola");
            ZNet.instance.Disconnect(peer);
            return Recebeu(peer, "Myth_Chave", typeof(int), typeof(int), typeof(string));
        }

        // J13: a chave das Terras Nebulosas na entrada de DvergrTown refaz a mina e acorda o chefe; as recusas devolvem a chave.
        [Fact]
        public void ChaveNaEntradaComecaCorrida()
        {
            var antes = Inv.GetAllItems().ToList();
            DungeonGenerator g = Dg("DvergrTown");
            ZDO gz = g.m_nview.GetZDO();
            Area.CaixaDe(g, out Vector3 centro, out Vector3 tam);
            byte[] salas = gz.GetByteArray(ZDOVars.s_roomData);
            var velhos = ZDOMan.instance.GetAllZDOs().Where(z => z != gz && Area.Dentro(z.GetPosition(), centro, tam)).Select(z => z.m_uid).ToList();
            Assert.NotEmpty(velhos);

            ItemDrop.ItemData montanha = NovaChave("montanha", 2), chave = NovaChave("mistlands", 3);
            Vai(Game.instance.m_spawnPoint);
            Assert.Contains("Use a chave na entrada de uma dungeon das Terras Nebulosas", Usa(chave));
            Vai(Entrada("Crypt"));
            Assert.Contains("Este tipo de dungeon não tem versão mítica.", Usa(chave));
            Vai(Entrada("DvergrTown"));
            Assert.Contains("Esta chave é da Montanha. Esta dungeon é da Terras Nebulosas.", Usa(montanha));
            Assert.Equal(2, Chaves.Chaves.Nivel(Chave(Bioma.Montanha)));
            Assert.Equal(3, Chaves.Chaves.Nivel(Chave(Bioma.Mistlands)));

            // coisas de jogador la dentro: uma tocha construida e um item largado
            Vector3 chegada = g.transform.position + new Vector3(2f, 0f, 38f);
            ZNetView tocha = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_groundtorch"), chegada, Quaternion.identity).GetComponent<ZNetView>();
            tocha.GetZDO().Set(ZDOVars.s_creator, Eu.GetPlayerID());
            ItemDrop largado = ItemDrop.DropItem(Inv.AddItem("Wood", 3, 1, 0, 0L, ""), 3, chegada, Quaternion.identity);

            Eu.UseItem(Inv, chave, true);
            Assert.DoesNotContain(chave, Inv.GetAllItems());
            GameHost.Frames(3f);
            Assert.NotNull(Cliente.Em(centro));
            Assert.False(salas.SequenceEqual(gz.GetByteArray(ZDOVars.s_roomData)));
            Assert.All(velhos, id => Assert.Null(ZDOMan.instance.GetZDO(id)));
            Assert.True(tocha.IsValid() && largado.m_nview.IsValid());
            Character chefe = Character.GetAllCharacters().Single(c => ChefeMitico.Eh(c) && Area.Dentro(c.transform.position, centro, tam));
            Assert.Contains(Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None), s =>
                Mathf.Abs(s.transform.position.x - chefe.transform.position.x) + Mathf.Abs(s.transform.position.z - chefe.transform.position.z) < 0.01f);
            Assert.Equal(ChefeMitico.VidaBase(Bioma.Mistlands) * Escala.Vida(3), chefe.GetMaxHealth(), 1);
            Corrida r = Servidor_.Ativas.Single(x => x.Gerador == gz.m_uid);
            Assert.Equal(chefe.m_nview.GetZDO().m_uid, r.Chefe);

            ItemDrop.ItemData outra = NovaChave("mistlands", 2);
            Assert.Contains("Esta dungeon já está numa corrida mítica.", Usa(outra));
            Assert.Equal(2, Chaves.Chaves.Nivel(Chave(Bioma.Mistlands)));

            Assert.Equal(3, Encerra(r));
            ZNetScene.instance.Destroy(tocha.gameObject);
            ZNetScene.instance.Destroy(largado.gameObject);
            Limpa(antes);
        }
    }
}
