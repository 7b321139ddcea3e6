/*
 * Drives mythic runs end to end in the loaded world: a key is made with the admin command, the
 * player is teleported to a dungeon entrance and uses it, and the test then reads the server's
 * active run list, the client's view, the spawned boss and the world's side file. Helpers wrap
 * teleporting with waiting frames, key creation and use, starting and ending a run, and a remote
 * peer that activates a run and leaves. Each test ends its runs with Encerra and removes added
 * items so the shared game is left as it was found.
 */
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
        /// <summary>
        /// Path of the per-world side file the asserts read; its lines start with a letter tag
        /// followed by tab-separated fields.
        /// </summary>
        static string Arquivo => Path.Combine(SaveSystem.GetWorldsSaveRootPath(FileHelpers.FileSource.Local), ZNet.instance.GetWorldName() + ".dorsaro.txt");
        /// <summary>
        /// Takes the first location instance with that prefab name and returns a point 1.5 m above
        /// it.
        /// </summary>
        static Vector3 Entrada(string local) => ZoneSystem.instance.m_locationInstances.Values.First(l => l.m_location.m_prefabName == local).m_position + Vector3.up * 1.5f;
        /// <summary>
        /// Dungeon generators are named DG_ plus the location; the first loaded match is used.
        /// </summary>
        static DungeonGenerator Dg(string local) => Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None).First(g => g.name.StartsWith("DG_" + local));
        /// <summary>
        /// Picks the last matching key in GetAllItems order, or null when none is held.
        /// </summary>
        static ItemDrop.ItemData Chave(Bioma b) => Inv.GetAllItems().LastOrDefault(i => Chaves.Chaves.EhChave(i, out Bioma x) && x == b);
        /// <summary>
        /// Null when the object is not loaded in the scene.
        /// </summary>
        static Character Obj(ZDOID id) => ZNetScene.instance.FindInstance(id)?.GetComponent<Character>();

        /// <summary>
        /// Waits 1.5 s of frames after teleporting so the next step sees the area around the new
        /// position.
        /// </summary>
        static void Vai(Vector3 p) { Eu.TeleportTo(p, Quaternion.identity, true); GameHost.Frames(1.5f); }

        /// <summary>
        /// A plain damage hit; with an attacker set, the run's scaling of damage dealt to the
        /// player can be checked.
        /// </summary>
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
            // The HUD count is taken first so the returned text holds only what this use produced.
            int antes = Hud.Count;
            Eu.UseItem(Inv, chave, true);
            GameHost.Frames(segundos);
            return string.Join("\n", Hud.Skip(antes));
        }

        /// <summary>Corrida como o jogador a comeca: chave do admin, usada na entrada de DvergrTown.</summary>
        Corrida Comeca(int nivel)
        {
            ItemDrop.ItemData chave = NovaChave("mistlands", nivel);
            Vai(Entrada("DvergrTown"));
            // The key is used with 3 s of frames so the dungeon is rebuilt and the boss spawned,
            // then the run is found by the generator's ZDO id.
            Usa(chave, 3f);
            ZDOID gen = Dg("DvergrTown").m_nview.GetZDO().m_uid;
            return Servidor_.Ativas.Single(r => r.Gerador == gen);
        }

        /// <summary>O admin, dentro da corrida, a encerra; devolve o nivel da chave que voltou (e a tira), sem deixar o chefe.</summary>
        int Encerra(Corrida r)
        {
            // The command only acts from inside the run, so the player goes to its entrance first.
            Vai(r.Entrada);
            _jogo.Digita("myth_encerrar", 0.2f);
            ItemDrop.ItemData chave = Chave(r.Bioma);
            Inv.RemoveItem(chave);
            // The boss is destroyed by hand, since ending the run does not remove it.
            ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(r.Chefe));
            Vai(Game.instance.m_spawnPoint);
            // The level is read after removal; the item object still holds its data.
            return Chaves.Chaves.Nivel(chave);
        }

        static void Limpa(List<ItemDrop.ItemData> antes)
        {
            foreach (ItemDrop.ItemData it in Inv.GetAllItems().Except(antes).ToList()) Inv.RemoveItem(it);
        }

        /// <summary>Um jogador remoto ativa a caverna da Montanha e sai do jogo antes de o chefe nascer.</summary>
        static Corrida RemotoAtivaESai(long uid, string nome)
        {
            DungeonGenerator g = Dg("MountainCave");
            Area.CaixaDe(g, out Vector3 centro, out Vector3 tam);
            ZNetPeer peer = ZNet.instance.AddRemotePeer(uid, nome, "10.0.0.7", Entrada("MountainCave"));
            // The remote activation carries the generator id, the biome, level 2, the dungeon box
            // and a zero vector, packed by Rede.PacoteAtivar.
            Jogo.Envia(peer, "Myth_Ativar", Rede.PacoteAtivar(g.m_nview.GetZDO().m_uid, Bioma.Montanha, 2, centro, tam, Vector3.zero));
            // The server must answer true before the socket is closed.
            Assert.True((bool)Jogo.Recebeu(peer, "Myth_Resposta", typeof(bool)).Single()[0]);
            // Closing the socket drops the peer, as GetPeer returning null confirms, so the run's
            // owner has no connection.
            peer.m_socket.Close();
            GameHost.Frames(0.2f);
            Assert.Null(ZNet.instance.GetPeer(uid));
            // Owner strings join host and player name with a slash; pending keys are later matched
            // by this string.
            return Servidor_.Ativas.Single(r => r.Dono == "10.0.0.7/" + nome);
        }

        /// <summary>O mesmo jogador volta (outro uid) e diz ola: recebe as chaves pendentes.</summary>
        static List<object[]> Volta(long uid, string nome)
        {
            // Same host and name but a new uid: the pending keys follow the owner string, not the
            // uid.
            ZNetPeer peer = ZNet.instance.AddRemotePeer(uid, nome, "10.0.0.7", Vector3.zero);
            Jogo.Envia(peer, "Myth_Ola");
            ZNet.instance.Disconnect(peer);
            return Jogo.Recebeu(peer, "Myth_Chave", typeof(int), typeof(int), typeof(string));
        }

        // A chave das Terras Nebulosas na entrada de DvergrTown refaz a mina e acorda o chefe; as recusas devolvem a chave.
        [Fact]
        public void ChaveNaEntradaComecaCorrida()
        {
            var antes = Inv.GetAllItems().ToList();
            DungeonGenerator g = Dg("DvergrTown");
            ZDO gz = g.m_nview.GetZDO();
            Area.CaixaDe(g, out Vector3 centro, out Vector3 tam);
            // Snapshots the room data and the ids of every other ZDO inside the dungeon box, to
            // show later that the dungeon was rebuilt and its old objects removed.
            byte[] salas = gz.GetByteArray(ZDOVars.s_roomData);
            var velhos = ZDOMan.instance.GetAllZDOs().Where(z => z != gz && Area.Dentro(z.GetPosition(), centro, tam)).Select(z => z.m_uid).ToList();
            Assert.NotEmpty(velhos);

            ItemDrop.ItemData montanha = NovaChave("montanha", 2), chave = NovaChave("mistlands", 3);
            // Refusals are tried in turn: away from any dungeon, at a dungeon kind with no mythic
            // version, then a key of the wrong biome at the right dungeon; each key must stay at
            // its level.
            Vai(Game.instance.m_spawnPoint);
            Assert.Contains("Use a chave na entrada de uma dungeon das Terras Nebulosas", Usa(chave));
            Vai(Entrada("Crypt"));
            Assert.Contains("Este tipo de dungeon não tem versão mítica.", Usa(chave));
            Vai(Entrada("DvergrTown"));
            Assert.Contains("Esta chave é da Montanha. Esta dungeon é da Terras Nebulosas.", Usa(montanha));
            Assert.Equal(2, Chaves.Chaves.Nivel(Chave(Bioma.Montanha)));
            Assert.Equal(3, Chaves.Chaves.Nivel(Chave(Bioma.Mistlands)));
            // alguem (remoto) la dentro: o servidor recusa e a chave, que ja tinha saido, volta
            ZNetPeer dentro = ZNet.instance.AddRemotePeer(7000, "Outra", "10.0.0.9", g.transform.position);
            Assert.Contains("Outra ainda está dentro da dungeon.", Usa(chave));
            ZNet.instance.Disconnect(dentro);
            // The refused key comes back as a new item object, so the old reference is gone and
            // the key is looked up again by biome.
            Assert.DoesNotContain(chave, Inv.GetAllItems());
            chave = Chave(Bioma.Mistlands);
            Assert.Equal(3, Chaves.Chaves.Nivel(chave));

            // coisas de jogador la dentro: uma tocha construida e um item largado
            Vector3 chegada = g.transform.position + new Vector3(2f, 0f, 38f);
            ZNetView tocha = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_groundtorch"), chegada, Quaternion.identity).GetComponent<ZNetView>();
            // Setting a creator marks the torch as a player build; it and the dropped wood must
            // survive the rebuild.
            tocha.GetZDO().Set(ZDOVars.s_creator, Eu.GetPlayerID());
            ItemDrop largado = ItemDrop.DropItem(Inv.AddItem("Wood", 3, 1, 0, 0L, ""), 3, chegada, Quaternion.identity);

            // The accepted key leaves the inventory at once, before the frames that let the run
            // start.
            Eu.UseItem(Inv, chave, true);
            Assert.DoesNotContain(chave, Inv.GetAllItems());
            GameHost.Frames(3f);
            Assert.NotNull(Cliente.Em(centro));
            // Changed room data and vanished old ZDOs show the dungeon was rebuilt, while the
            // torch and dropped item stay valid.
            Assert.False(salas.SequenceEqual(gz.GetByteArray(ZDOVars.s_roomData)));
            Assert.All(velhos, id => Assert.Null(ZDOMan.instance.GetZDO(id)));
            Assert.True(tocha.IsValid() && largado.m_nview.IsValid());
            Character chefe = Character.GetAllCharacters().Single(c => ChefeMitico.Eh(c) && Area.Dentro(c.transform.position, centro, tam));
            // The boss must stand on a creature spawner, matched by x and z within 0.01 m; height
            // is ignored.
            Assert.Contains(Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None), s =>
                Mathf.Abs(s.transform.position.x - chefe.transform.position.x) + Mathf.Abs(s.transform.position.z - chefe.transform.position.z) < 0.01f);
            // Boss max health is the biome base times the level-3 health factor, compared to one
            // decimal place.
            Assert.Equal(ChefeMitico.VidaBase(Bioma.Mistlands) * Escala.Vida(3), chefe.GetMaxHealth(), 1);
            Corrida r = Servidor_.Ativas.Single(x => x.Gerador == gz.m_uid);
            Assert.Equal(chefe.m_nview.GetZDO().m_uid, r.Chefe);

            ItemDrop.ItemData outra = NovaChave("mistlands", 2);
            // A second key at a dungeon already in a run is refused and returned, still at level
            // 2.
            Assert.Contains("Esta dungeon já está numa corrida mítica.", Usa(outra));
            Assert.Equal(2, Chaves.Chaves.Nivel(Chave(Bioma.Mistlands)));

            // Ending the run returns the key at its starting level 3; the torch and wood are then
            // removed.
            Assert.Equal(3, Encerra(r));
            ZNetScene.instance.Destroy(tocha.gameObject);
            ZNetScene.instance.Destroy(largado.gameObject);
            Limpa(antes);
        }

        // myth_aqui na entrada de DvergrTown lista as dungeons carregadas, com a distancia.
        [Fact]
        public void MythAquiListaAsDungeons()
        {
            Vai(Entrada("DvergrTown"));
            int antes = Console.instance.m_chatBuffer.Count;
            _jogo.Digita("myth_aqui", 0.1f);
            var linhas = Console.instance.m_chatBuffer.Skip(antes).ToList();
            // Each dungeon line starts with two spaces and the generator name; the entrance flag
            // and biome label tell a mythic dungeon from one without a mythic version.
            Assert.Contains(linhas, l => l.StartsWith("  DG_DvergrTown") && l.Contains("entrada=True") && l.Contains("Terras Nebulosas"));
            Assert.Contains(linhas, l => l.StartsWith("  DG_Crypt") && l.Contains("entrada=False") && l.Contains("sem mitica"));
            // Every loaded generator must be listed with its distance from the player rounded to
            // whole metres.
            foreach (DungeonGenerator g in Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None))
                Assert.Contains(linhas, l => l.StartsWith($"  {g.name} a {Vector3.Distance(Eu.transform.position, g.transform.position):0} m"));
            Vai(Game.instance.m_spawnPoint);
        }

        // myth_chefe dentro da corrida traz o chefe 6 m a frente; fora, a resposta do servidor.
        [Fact]
        public void MythChefeTrazOChefe()
        {
            int antes = Hud.Count;
            _jogo.Digita("myth_chefe", 0.2f);
            // Before any run, the command answers through the HUD that there is no run here.
            Assert.Contains("Nenhuma corrida mítica onde você está.", Hud.Skip(antes));
            Corrida r = Comeca(2);
            Vai(r.Entrada);
            _jogo.Digita("myth_chefe", 0.2f);
            // The expected spot is 6 m along the player's facing and 0.5 m up, matched within 0.01
            // m.
            Vector3 frente = Eu.transform.position + Eu.transform.forward * 6f + Vector3.up * 0.5f;
            Assert.True(Vector3.Distance(frente, Obj(r.Chefe).transform.position) < 0.01f);
            Encerra(r);
        }

        // myth_encerrar dentro da corrida: a chave volta no mesmo nivel, a corrida some do servidor e do cliente.
        [Fact]
        public void MythEncerrarDevolveAChave()
        {
            Corrida r = Comeca(4);
            Assert.Equal(4, Encerra(r));
            Assert.DoesNotContain(r, Servidor_.Ativas);
            // Cliente.Em returning null at the run position shows the client list dropped the run
            // too.
            Assert.Null(Cliente.Em(r.Pos));
            int antes = Console.instance.m_chatBuffer.Count;
            _jogo.Digita("myth_estado", 0.2f);
            // The state output counts the remaining runs and must no longer show the level-4 key.
            Assert.Contains($"[Míticas] {Servidor_.Ativas.Count} corrida(s) ativa(s)", string.Join("\n", Console.instance.m_chatBuffer.Skip(antes)));
            Assert.DoesNotContain("Terras Nebulosas +4", string.Join("\n", Console.instance.m_chatBuffer.Skip(antes)));
        }

        // Dentro da corrida os monstros escalam (vida, dano no jogador, faccao do chefe) e voltam ao fim; chefe do Fenvelor sai.
        [Fact]
        public void MonstrosEscalamNaCorrida()
        {
            Corrida r = Comeca(3);
            // Creatures are spawned 2 m beside the run entrance, inside the run.
            Character Cria(string nome) => Object.Instantiate(ZNetScene.instance.GetPrefab(nome), r.Entrada + Vector3.right * 2f, Quaternion.identity).GetComponent<Character>();
            Character seeker = Cria("Seeker"), dverger = Cria("Dverger"), fenvelor = Cria("Skeleton");
            // A Skeleton tagged with the mmo_dboss ZDO key must be gone after the wait.
            fenvelor.m_nview.GetZDO().Set("mmo_dboss", 1);
            // A 100 damage hit on the Seeker, then a second of frames: max health is 200 scaled
            // and current health 100 scaled, so scaling keeps the half-health ratio.
            seeker.Damage(Golpe(100f));
            GameHost.Frames(1f);
            Assert.Equal(200f * Escala.Vida(3), seeker.GetMaxHealth(), 1);
            Assert.Equal(100f * Escala.Vida(3), seeker.GetHealth(), 1);
            Assert.True(fenvelor == null);
            // Both spawned creatures must take the boss's faction while inside.
            Character.Faction faccao = Obj(r.Chefe).m_faction;
            Assert.Equal(faccao, seeker.m_faction);
            Assert.Equal(faccao, dverger.m_faction);
            float vida = Eu.GetHealth();
            Eu.Damage(Golpe(10f, seeker));
            // A 10 damage hit from the Seeker must cost the player 10 times the level-3 damage
            // factor, to two decimals.
            Assert.Equal(10f * Escala.Dano(3), vida - Eu.GetHealth(), 2);
            Eu.Heal(100f);

            Encerra(r);
            // After the run ends, 2.5 s of frames let scaling be undone: the Seeker is back to 200
            // max and 100 current, the Dverger to its own faction.
            GameHost.Frames(2.5f);
            Assert.Equal(200f, seeker.GetMaxHealth(), 1);
            Assert.Equal(100f, seeker.GetHealth(), 1);
            Assert.Equal(Character.Faction.Dverger, dverger.m_faction);
            ZNetScene.instance.Destroy(seeker.gameObject);
            ZNetScene.instance.Destroy(dverger.gameObject);
        }

        // Morte na corrida: sem lapide, itens ficam, renasce na entrada, uma vez; fora da corrida, a lapide do jogo.
        [Fact]
        public void MorteNaCorridaSemLapide()
        {
            // Existing tombstones are counted so only a new one is detected.
            int lapides = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Length;
            Corrida r = Comeca(2);
            Vai(r.Entrada);
            Inv.AddItem("Wood", 10, 1, 0, 0L, "");
            // A 1e6 hit kills; 5 s of frames cover the respawn.
            Eu.Damage(Golpe(1e6f));
            GameHost.Frames(5f);
            Assert.Equal(lapides, Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Length);
            Assert.Equal(10, Inv.CountItems("$item_wood"));
            // Inside the run the player keeps the 10 wood, leaves no tombstone and respawns
            // exactly at the run entrance.
            Assert.Equal(r.Entrada, Eu.transform.position);

            Encerra(r);
            // After the run ends the same death takes the game's normal path: a tombstone holding
            // the wood and respawn at the spawn point.
            Eu.Damage(Golpe(1e6f));
            GameHost.Frames(5f);
            TombStone lapide = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single(t => t.m_inventory.CountItems("$item_wood") == 10);
            Assert.Equal(0, Inv.CountItems("$item_wood"));
            Assert.Equal(Game.instance.m_spawnPoint, Eu.transform.position);
            ZNetScene.instance.Destroy(lapide.gameObject);
        }

        // O chefe mitico morre: ouro e reliquia para quem esta dentro, chave +1 para o dono, recorde no arquivo do mundo.
        [Fact]
        public void ChefeMortoConcluiACorrida()
        {
            var antes = Inv.GetAllItems().ToList();
            int moedas = Inv.CountItems("$item_coins");
            // The purse value is read first; when absent it counts as 0 in the check below.
            Eu.m_customData.TryGetValue(ValheimMMO.Progression.KillXpNetwork.Bolsa, out string bolsa);
            // Com ChanceEstilo 1 a reliquia sai da categoria do estilo (arco: Distancia) que o servidor recebeu.
            Skills sk = Eu.GetSkills();
            sk.RaiseSkill(Skills.SkillType.Bows, 20f);
            float estilo = Cfg.StyleChance.Value;
            // SaveOnConfigSet is off so setting StyleChance in memory does not write the config
            // file; both are restored after the kill.
            Plugin.Instance.Config.SaveOnConfigSet = false;
            Cfg.StyleChance.Value = 1f;
            Corrida r = Comeca(3);
            Vai(r.Entrada);
            // Outro jogador avisa que o chefe morreu ou nao nasceu, mas a corrida e o chefe vivo sao do dono: a corrida continua.
            ZNetPeer outro = ZNet.instance.AddRemotePeer(7003, "Outro", "10.0.0.8", r.Entrada);
            Jogo.Envia(outro, "Myth_ChefeMorreu", r.Gerador);
            Jogo.Envia(outro, "Myth_ChefeCriado", r.Gerador, ZDOID.None);
            ZNet.instance.Disconnect(outro);
            // The messages from a peer that is not the owner must leave the run active.
            Assert.Contains(r, Servidor_.Ativas);
            // The kill is credited to the local player, who owns the run and is inside it.
            Obj(r.Chefe).Damage(Golpe(1e7f, Eu));
            GameHost.Frames(0.5f);
            Cfg.StyleChance.Value = estilo;
            Plugin.Instance.Config.SaveOnConfigSet = true;
            sk.GetSkill(Skills.SkillType.Bows).m_level = 0f;
            sk.RaiseSkill(Skills.SkillType.Jump, 1f);
            sk.GetSkill(Skills.SkillType.Jump).m_level = 0f;
            // Com o Fenvelor carregado o ouro vai para a bolsa dele, nao em moedas.
            Assert.Equal((bolsa == null ? 0 : int.Parse(bolsa)) + Escala.Ouro(3), int.Parse(Eu.m_customData[ValheimMMO.Progression.KillXpNetwork.Bolsa]));
            Assert.Equal(moedas, Inv.CountItems("$item_coins"));
            // The new relic must be one not held before, with a pool category of ranged.
            Assert.Contains(Inv.GetAllItems(), i => Reliquia.Eh(i) && !antes.Contains(i) && Pool.Categoria(i.m_dropPrefab.name) == Categoria.Distancia);
            // The owner's key comes back at level 4, one above the run's 3.
            Assert.Equal(4, Chaves.Chaves.Nivel(Chave(Bioma.Mistlands)));
            Assert.DoesNotContain(r, Servidor_.Ativas);
            Assert.Null(Cliente.Em(r.Pos));
            // A record line tagged M with the owner and biome number is written to the world file.
            Assert.Contains($"M\tlocal/{Eu.GetPlayerName()}\t{(int)Bioma.Mistlands}\t", File.ReadAllText(Arquivo));
            Limpa(antes);
            Vai(Game.instance.m_spawnPoint);
        }

        // Corrida abandonada (chefe sumiu apos 30 s, velha demais, chefe nunca registrado em 120 s): a chave volta no mesmo nivel,
        // pendente se o dono saiu, entregue no proximo Myth_Ola.
        [Fact]
        public void CorridaAbandonadaDevolveAChave()
        {
            var antes = Inv.GetAllItems().ToList();
            Corrida r = Comeca(2);
            // With the boss destroyed by hand, the run must still exist after 20 s and be gone
            // after 40 s, returning the level-2 key.
            ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(r.Chefe));
            GameHost.Frames(20f);
            Assert.Contains(r, Servidor_.Ativas);
            GameHost.Frames(20f);
            Assert.DoesNotContain(r, Servidor_.Ativas);
            Assert.Equal(2, Chaves.Chaves.Nivel(Chave(Bioma.Mistlands)));
            Limpa(antes);

            r = Comeca(3);
            // Skips RunMaxDays plus one in-game days; with the default 6 that is seven day
            // lengths, and 10.5 s of frames let the age check run.
            EnvMan.instance.SkipTime((Cfg.RunMaxDays.Value + 1) * EnvMan.instance.m_dayLengthSec);
            GameHost.Frames(10.5f);
            Assert.DoesNotContain(r, Servidor_.Ativas);
            Assert.Equal(3, Chaves.Chaves.Nivel(Chave(Bioma.Mistlands)));
            ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(r.Chefe));
            Limpa(antes);
            Vai(Game.instance.m_spawnPoint);

            r = RemotoAtivaESai(7001, "Remoto");
            // The remote owner left and the boss never registered: after 110 s of engine steps the
            // run remains, after 130 s in total it is gone.
            EngineLoop.Run(110f, 0.5f);
            Assert.Contains(r, Servidor_.Ativas);
            EngineLoop.Run(20f, 0.5f);
            Assert.DoesNotContain(r, Servidor_.Ativas);
            // The owner is offline, so the returned key is stored as a pending line with owner,
            // biome number and level 2.
            Assert.Contains("P\t10.0.0.7/Remoto\t0\t2", File.ReadAllText(Arquivo));
            object[] chave = Volta(7002, "Remoto").Single();
            Assert.Equal(new object[] { (int)Bioma.Montanha, 2 }, chave.Take(2));
            // Delivering the key on hello removes the pending line.
            Assert.DoesNotContain("P\t10.0.0.7/Remoto", File.ReadAllText(Arquivo));
        }

        // Corridas, recordes e chaves pendentes vao para <mundo>.dorsaro.txt e voltam quando o mundo e carregado de novo; outro mundo comeca vazio.
        [Fact]
        public void EstadoPersisteNoArquivoDoMundo()
        {
            var antes = Inv.GetAllItems().ToList();
            Corrida r = Comeca(2);
            Vai(r.Entrada);
            // The first run is finished by killing its boss, which writes a record line.
            Obj(r.Chefe).Damage(Golpe(1e7f, Eu));
            Limpa(antes);
            r = Comeca(5);
            // A second local run stays active, and the remote run is ended from inside, leaving a
            // pending key for its departed owner.
            Corrida remota = RemotoAtivaESai(7003, "Remota");
            Vai(remota.Entrada);
            _jogo.Digita("myth_encerrar", 0.2f);
            string texto = File.ReadAllText(Arquivo);
            Assert.Contains($"C\t{r.Gerador.UserID}\t{r.Gerador.ID}\t", texto);
            Assert.Contains($"M\tlocal/{Eu.GetPlayerName()}\t{(int)Bioma.Mistlands}\t", texto);
            Assert.Contains("P\t10.0.0.7/Remota\t0\t2", texto);

            string mundo = ZNet.m_world;
            // Switching the world name and waiting 10.5 s must leave the run list empty; switching
            // back must reload this world's single run.
            ZNet.m_world = "Outro";
            GameHost.Frames(10.5f);
            Assert.Empty(Servidor_.Ativas);
            ZNet.m_world = mundo;
            GameHost.Frames(10.5f);
            Corrida lida = Servidor_.Ativas.Single();
            // Every field of the reloaded run must equal the one saved.
            Assert.Equal((r.Gerador, r.Pos, r.Tamanho, r.Entrada, r.Bioma, r.Nivel, r.Dono, r.Chefe, r.DiaInicio),
                (lida.Gerador, lida.Pos, lida.Tamanho, lida.Entrada, lida.Bioma, lida.Nivel, lida.Dono, lida.Chefe, lida.DiaInicio));
            Assert.Equal(5, Encerra(lida));
            texto = File.ReadAllText(Arquivo);
            // After ending, no run line remains, while the record and the pending key stay until
            // the owner greets the server.
            Assert.DoesNotContain("C\t", texto);
            Assert.Contains($"M\tlocal/{Eu.GetPlayerName()}\t{(int)Bioma.Mistlands}\t", texto);
            Assert.Contains("P\t10.0.0.7/Remota\t0\t2", texto);
            Assert.Single(Volta(7004, "Remota"));
            Limpa(antes);
        }
    }
}
