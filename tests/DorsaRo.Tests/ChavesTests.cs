/*
 * Exercises the key and relic commands, the key items and the boss key drop against the running
 * game held by the shared fixture. Small static helpers read the local player's inventory, the HUD
 * and console buffers, and the drops near a point. A test snapshots the inventory, types a
 * command, takes the difference as the new items, then removes those and any filler items so later
 * tests in the collection start from the same backpack. Enche fills the backpack to force items to
 * overflow onto the ground.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DorsaRo.Core;
using DorsaRo.Corridas;
using DorsaRo.Reliquias;
using UnityEngine;
using Xunit;

namespace DorsaRo.Tests
{
    [Collection("Jogo")]
    public class ChavesTests
    {
        private readonly Jogo _jogo;
        public ChavesTests(Jogo jogo) { _jogo = jogo; }

        /// <summary>
        /// Usage text expected from the command when its arguments cannot be parsed, both in the
        /// console and in the HUD.
        /// </summary>
        const string Uso = "Uso: myth_chave <montanha|mistlands|cinzas|norte> <nivel>";
        static Player P => Player.m_localPlayer;
        static Inventory Inv => P.GetInventory();
        static List<string> Hud => MessageHud.instance.m_messages;
        static List<string> Con => Console.instance.m_chatBuffer;
        static List<ItemDrop.ItemData> Itens => new List<ItemDrop.ItemData>(Inv.GetAllItems());
        /// <summary>
        /// New items are found by reference difference against a snapshot taken before the command,
        /// so stacks already held are not counted.
        /// </summary>
        static List<ItemDrop.ItemData> Novos(List<ItemDrop.ItemData> antes) => Inv.GetAllItems().Except(antes).ToList();
        static void Tira(IEnumerable<ItemDrop.ItemData> l) { foreach (var i in l.ToList()) Inv.RemoveItem(i); }
        static string Nome(ItemDrop.ItemData i) => i.m_dropPrefab.name;
        /// <summary>
        /// Scans every ItemDrop in the scene; callers filter further, since other loose items may
        /// lie within the radius.
        /// </summary>
        static List<ItemDrop> NoChao(Vector3 p, float r) =>
            Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => Vector3.Distance(d.transform.position, p) < r).ToList();
        static void Recolhe(IEnumerable<ItemDrop> l) { foreach (var d in l) ZNetScene.instance.Destroy(d.gameObject); }
        // Enche a mochila com CryptKey ate sobrarem `livres` casas.
        static List<ItemDrop.ItemData> Enche(int livres)
        {
            var l = new List<ItemDrop.ItemData>();
            while (Inv.GetAllItems().Count < Inv.GetWidth() * Inv.GetHeight() - livres) l.Add(Inv.AddItem("CryptKey", 1, 1, 0, 0L, ""));
            return l;
        }

        // Admin cria a chave; sem argumentos, bioma ruim e pedido de quem nao e admin.
        [Fact]
        public void MythChave()
        {
            var antes = Itens;
            _jogo.Digita("myth_chave mistlands 3");
            var chave = Assert.Single(Novos(antes));
            Tira(new[] { chave });
            Assert.Equal("MYTH_ChaveMistlands", Nome(chave));
            Assert.Equal(3, Chaves.Chaves.Nivel(chave));
            Assert.Equal("Chave Mítica: Terras Nebulosas +3", Hud.Last(h => h.StartsWith("Chave Mítica")));

            // With no arguments the usage is the last console line; with an unknown biome it goes
            // to the HUD and to the console with the tag prefix.
            _jogo.Digita("myth_chave");
            Assert.Equal(Uso, Con.Last());
            _jogo.Digita("myth_chave xyz 3");
            Assert.Equal(Uso, Hud.Last());
            Assert.Contains("[Míticas] " + Uso, Con);
            Assert.Empty(Novos(antes));

            // A remote peer that is not an admin sends the admin request; the server must send no
            // key RPC, only a refusal message, and the finally disconnects the peer even when an
            // assert fails.
            ZNetPeer peer = ZNet.instance.AddRemotePeer(4242L, "Outro", "outro-host", P.transform.position);
            try
            {
                Jogo.Envia(peer, "Myth_Admin", "chave montanha 3");
                Assert.Empty(Jogo.Recebeu(peer, "Myth_Chave", typeof(int), typeof(int), typeof(string)));
                Assert.Contains(Jogo.Recebeu(peer, "Myth_Msg", typeof(string)), a => (string)a[0] == "Só admin do servidor.");
            }
            finally { ZNet.instance.Disconnect(peer); }
            // Neither the bad commands nor the remote request may have added anything to the local
            // inventory.
            Assert.Empty(Novos(antes));
        }

        [Fact]
        public void MythListaAsChaves()
        {
            var antes = Itens;
            _jogo.Digita("myth_chave norte 5");
            // The console count is taken here so only the listing command's output is examined.
            int n = Con.Count;
            _jogo.Digita("myth");
            Tira(Novos(antes));
            var saida = Con.Skip(n).ToList();
            // The expected count comes from the client-side run list, so the line follows whatever
            // runs are active at that moment.
            Assert.Contains($"Corridas ativas no mundo: {Cliente.Corridas.Count}.", saida);
            Assert.Contains("  chave: Norte Profundo +5", saida);
        }

        [Fact]
        public void MythEstado()
        {
            int n = Hud.Count;
            _jogo.Digita("myth_estado");
            // The pattern must match a whole HUD line, with the active count read from the server
            // list and any number of pending keys.
            Assert.Contains(Hud.Skip(n), h => Regex.IsMatch(h, $@"^{Servidor_.Ativas.Count} corrida\(s\) ativa\(s\), \d+ chave\(s\) pendente\(s\)\.$"));
        }

        // So armaduras e capas da lista, reliquias +3 da Montanha; mith_kit igual.
        [Fact]
        public void MythKit()
        {
            string[] esperado = { "ArmorFenringChest", "ArmorFenringLegs", "ArmorWolfChest", "ArmorWolfLegs", "CapeWolf", "HelmetDrake", "HelmetFenring" };
            // Both command spellings run with a fresh snapshot each and must give the same items.
            foreach (string cmd in new[] { "myth_kit montanha 3", "mith_kit montanha 3" })
            {
                var antes = Itens;
                _jogo.Digita(cmd);
                var novos = Novos(antes);
                Tira(novos);
                // Names are sorted ordinally so the comparison does not depend on the order in
                // which the command added the items.
                Assert.Equal(esperado, novos.Select(Nome).OrderBy(x => x, System.StringComparer.Ordinal));
                Assert.All(novos, i => Assert.True(Reliquia.Eh(i) && Reliquia.Nivel(i) == 3 && Reliquia.BiomaDe(i) == Bioma.Montanha));
            }
        }

        // O resto da lista; o que nao cabe na mochila (8x4) cai aos pes; armas com os 8 elementos na ordem.
        [Fact]
        public void MythArmas()
        {
            // The overflow count below depends on an 8x4 backpack, so this guard fails early if
            // the size differs.
            Assert.Equal((8, 4), (Inv.GetWidth(), Inv.GetHeight()));
            // Five cells stay free: of the twelve relics (eight weapons and four others) five fit,
            // and the other seven must be found on the ground within 3 m of the player.
            var enchimento = Enche(5);
            var antes = Itens;
            _jogo.Digita("myth_armas mistlands 2");
            var chao = NoChao(P.transform.position, 3f).Where(d => Reliquia.Eh(d.m_itemData)).ToList();
            var novos = Novos(antes);
            // Cleanup runs before the asserts so a failing assert leaves no items in the backpack
            // or on the ground.
            Tira(novos); Tira(enchimento); Recolhe(chao);
            Assert.Equal(5, novos.Count);
            var todas = novos.Concat(chao.Select(d => d.m_itemData)).ToList();
            string[] armas = { "SwordMistwalker", "AxeJotunBane", "SledgeDemolisher", "SpearCarapace", "KnifeSkollAndHati", "AtgeirHimminAfl", "BowSpineSnap", "CrossbowArbalest" };
            string[] resto = { "StaffFireball", "StaffIceShards", "ShieldCarapace", "ShieldCarapaceBuckler" };
            Assert.Equal(armas.Concat(resto).OrderBy(x => x), todas.Select(Nome).OrderBy(x => x));
            Assert.All(todas, i => Assert.True(Reliquia.Nivel(i) == 2 && Reliquia.BiomaDe(i) == Bioma.Mistlands));
            // The eight weapons, in the listed order, must carry element values 0 through 7, one
            // each; the staffs and shields carry Elemento.Nenhum.
            Assert.Equal(Enumerable.Range(0, 8), armas.Select(a => (int)Reliquia.ElementoDe(todas.Single(i => Nome(i) == a))));
            Assert.All(resto, r => Assert.Equal(Elemento.Nenhum, Reliquia.ElementoDe(todas.Single(i => Nome(i) == r))));
        }

        // Com DropChance = 1 no arquivo, o chefe morto deixa uma chave no DropLevel; com 0, nenhuma.
        [Fact]
        public void ChefeDeixaChave()
        {
            string arq = _jogo.ArquivoCfg, orig = File.ReadAllText(arq);
            try
            {
                foreach (int chance in new[] { 1, 0 })
                {
                    // Rewrites the DropChance and DropLevel lines in the config file and reloads
                    // it, so the values come from the file; chance 1 must give exactly one key and
                    // chance 0 none.
                    File.WriteAllText(arq, Regex.Replace(Regex.Replace(orig, @"(?m)^DropChance = .*$", "DropChance = " + chance), @"(?m)^DropLevel = .*$", "DropLevel = 4"));
                    Plugin.Instance.Config.Reload();
                    // The boss spawns 40 m away, so the 15 m key search around its spawn point
                    // does not reach the player.
                    Vector3 onde = P.transform.position + new Vector3(40f, 0f, 0f);
                    Character chefe = Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), onde, Quaternion.identity).GetComponent<Character>();
                    GameHost.Frames(0.5f);
                    // One slash hit of 1e5, then a second of frames, after which the boss object
                    // must be destroyed.
                    chefe.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 1e5f } });
                    GameHost.Frames(1f);
                    Assert.True(chefe == null);
                    var chaves = NoChao(onde, 15f).Where(d => Chaves.Chaves.EhChave(d.m_itemData, out _)).ToList();
                    Recolhe(chaves);
                    Assert.Equal(chance, chaves.Count);
                    Assert.All(chaves, c => Assert.Equal(4, Chaves.Chaves.Nivel(c.m_itemData)));
                }
            }
            finally { File.WriteAllText(arq, orig); Plugin.Instance.Config.Reload(); }
        }

        // Quatro prefabs registrados, CryptKey intacto, "+nivel" no nome de quem esta no chao e no tooltip.
        [Fact]
        public void ItensDeChave()
        {
            // Each biome's key prefab must be in ObjectDB's item list and be the same object
            // ZNetScene returns for that name.
            foreach (Bioma b in Biomas.Todos)
            {
                GameObject go = ObjectDB.instance.GetItemPrefab(Biomas.Prefab(b));
                Assert.Contains(go, ObjectDB.instance.m_items);
                Assert.Same(go, ZNetScene.instance.GetPrefab(Biomas.Prefab(b)));
            }
            // The CryptKey prefab's shared data must still carry its own name and description
            // tokens.
            var cripta = ObjectDB.instance.GetItemPrefab("CryptKey").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(("$item_cryptkey", "$item_cryptkey_description"), (cripta.m_name, cripta.m_description));

            // With one free cell the first key goes to the backpack and the second falls to the
            // ground, so one test covers the hover name of a dropped key and the tooltip of a held
            // one.
            var enchimento = Enche(1);
            var antes = Itens;
            _jogo.Digita("myth_chave cinzas 4");
            _jogo.Digita("myth_chave cinzas 4");
            var chao = NoChao(P.transform.position, 3f).Where(d => d.m_itemData.m_dropPrefab?.name == "MYTH_ChaveCinzas").ToList();
            var novo = Novos(antes);
            Tira(novo); Tira(enchimento); Recolhe(chao);
            Assert.Equal("Chave Mítica: Terras das Cinzas +4", Assert.Single(chao).GetHoverName());
            var grade = InventoryGui.instance.GetComponent<InventoryGrid>();
            // OnHover on the inventory grid fills its tooltip, whose text must show the key level.
            grade.OnHover(Assert.Single(novo));
            Assert.Contains("Nível +4", grade.m_tooltip.m_text);
        }
    }
}
