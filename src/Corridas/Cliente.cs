/*
 * Client side of a mythic run. Using a key goes through the ConsumeItem patch into Usar, which
 * checks that the player stands at the entrance of a matching, empty mythic dungeon. Usar then
 * removes the key, stores the request in _esperando and asks the server to activate it.
 * AoReceberResposta clears that request and either hands the key back or starts Comeca, which
 * rebuilds the dungeon, waits, spawns the boss and reports its id. Only one request can be pending
 * at a time. Corridas is replaced in full by each server list and tells which run a position
 * belongs to.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using DorsaRo.Core;

namespace DorsaRo.Corridas
{
    /// <summary>
    /// Field order matches the read order in AoReceberLista: generator, box centre, size, entrance,
    /// biome, level and owner.
    /// </summary>
    internal sealed class CorridaInfo
    {
        public ZDOID Gerador;
        public Vector3 Pos, Tamanho, Entrada;
        public Bioma Bioma;
        public int Nivel;
        public string Dono;
    }

    internal static class Cliente
    {
        private sealed class Pedido
        {
            public Bioma Bioma; public int Nivel; public ZDOID Gerador; public DungeonGenerator Gen;
            public Vector3 Centro, Tamanho, Entrada;
        }
        /// <summary>
        /// The one activation awaiting a server answer. While it is set, Usar refuses further keys;
        /// AoReceberResposta and Reset clear it.
        /// </summary>
        private static Pedido _esperando;

        internal static readonly List<CorridaInfo> Corridas = new List<CorridaInfo>();

        /// <summary>
        /// Clears the known runs and any pending request, so an answer that arrives later starts no
        /// run.
        /// </summary>
        internal static void Reset()
        {
            Corridas.Clear();
            _esperando = null;
        }

        /// A que corrida esta posicao pertence: dentro da caixa dela.
        public static CorridaInfo Em(Vector3 pos)
        {
            // Returns the first run whose box contains pos, or null when none does.
            foreach (var c in Corridas)
                if (Area.Dentro(pos, c.Pos, c.Tamanho)) return c;
            return null;
        }

        // Uma dungeon carregada, vista de uma posicao.
        internal sealed class Achado
        {
            public DungeonGenerator Gen;
            public Vector3 Centro, Tamanho;
            /// <summary>
            /// Mitica and Bioma come from Biomas.DoTema on the generator's themes. Interior marks
            /// generators placed above y 3000.
            /// </summary>
            public bool Mitica;
            public Bioma Bioma;
            public bool Interior;
            public bool Dentro, NaEntrada;
            public float Distancia;
        }

        /// As dungeons carregadas na cena, da mais perto pra mais longe da posicao.
        internal static List<Achado> Dungeons(Vector3 pos)
        {
            var l = new List<Achado>();
            foreach (var g in Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None))
            {
                var nv = g != null ? g.m_nview : null;
                // Generators without a valid net view are skipped, since Usar later needs their
                // ZDO id.
                if (nv == null || !nv.IsValid()) continue;
                Area.CaixaDe(g, out Vector3 centro, out Vector3 tamanho);
                bool mitica = Biomas.DoTema(g.m_themes, out Bioma bioma);
                bool interior = g.transform.position.y > 3000f;
                bool dentro = Area.Dentro(pos, centro, tamanho);
                // For interior dungeons, the entrance is the column with margin 0, outside the box
                // and below y 3000. For outdoor ones, it is anywhere in the column with margin 40
                // that is outside the box.
                bool naEntrada = interior
                    ? !dentro && Area.NaColuna(pos, centro, tamanho, 0f) && pos.y < 3000f
                    : !dentro && Area.NaColuna(pos, centro, tamanho, 40f);
                l.Add(new Achado { Gen = g, Centro = centro, Tamanho = tamanho,
                    Mitica = mitica, Bioma = bioma, Interior = interior,
                    Dentro = dentro, NaEntrada = naEntrada,
                    Distancia = Vector3.Distance(pos, g.transform.position) });
            }
            // Distance is measured to the generator's transform, not the box centre. The list is
            // sorted nearest first, so the Find calls in Usar take the closest match.
            l.Sort((a, b) => a.Distancia.CompareTo(b.Distancia));
            return l;
        }

        /// Linhas de diagnostico para o log: as dungeons carregadas em volta.
        internal static List<string> Diagnostico(Vector3 pos)
        {
            // The first line is the position; then comes one line per dungeon, or a note that none
            // is loaded.
            var l = new List<string> { $"voce em {pos:F0}{(pos.y > 3000f ? " (interior)" : "")}" };
            List<Achado> achados = Dungeons(pos);
            if (achados.Count == 0) l.Add("  nenhuma dungeon carregada na cena");
            foreach (var a in achados) l.Add($"  {a.Gen.name} a {a.Distancia:0} m | dentro={a.Dentro} entrada={a.NaEntrada} | {(a.Interior ? "interior" : "ao ar livre")}" +
                $" | tema {a.Gen.m_themes} -> {(a.Mitica ? Biomas.Nome(a.Bioma) : "sem mitica")}"
                + $" | caixa {a.Centro:F0} {a.Tamanho:F0}");
            return l;
        }

        /// Ponto de chegada do teleporte de entrada (fora da caixa, levando pra dentro);
        /// sem ele, o lugar onde a chave foi usada.
        internal static Vector3 EntradaDe(Vector3 centro, Vector3 tamanho, Vector3 ondeUsou)
        {
            // A teleport qualifies when it stands in the column with margin 40, lies outside the
            // box, and its target lies inside. The first one found wins, and its target's teleport
            // point becomes the arrival spot.
            foreach (var tp in Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None))
            {
                if (tp == null || tp.m_targetPoint == null) continue;
                if (!Area.NaColuna(tp.transform.position, centro, tamanho, 40f)) continue;
                if (Area.Dentro(tp.transform.position, centro, tamanho)) continue;   // da saida nao vale
                if (!Area.Dentro(tp.m_targetPoint.transform.position, centro, tamanho)) continue;
                return tp.m_targetPoint.GetTeleportPoint();
            }
            return ondeUsou;
        }

        internal static void Usar(Player p, Inventory inv, ItemDrop.ItemData chave, Bioma b)
        {
            // Checks run in this order, and every refusal returns before the key is touched.
            if (!Cfg.Enabled.Value)
            { p.Message(MessageHud.MessageType.Center, "As dungeons míticas estão desligadas neste servidor.", 0, null, false); return; }
            if (_esperando != null)
            { p.Message(MessageHud.MessageType.Center, "Aguarde: uma chave já está sendo ativada.", 0, null, false); return; }

            Vector3 onde = p.transform.position;
            foreach (string l in Diagnostico(onde)) Plugin.Log.LogInfo("[Miticas] chave " + b.ToString() + ": " + l);

            List<Achado> achados = Dungeons(onde);
            // Using a key inside a mythic dungeon is refused, since the run rebuilds that dungeon
            // from the entrance.
            if (achados.Exists(a => a.Dentro && a.Mitica))
            { p.Message(MessageHud.MessageType.Center, "Use a chave na ENTRADA da dungeon, do lado de fora: ela se refaz inteira quando a corrida começa.", 0, null, false); return; }

            // Prefere a entrada de uma dungeon mitica; senao, qualquer entrada.
            Achado ent = achados.Find(a => a.NaEntrada && a.Mitica) ?? achados.Find(a => a.NaEntrada);
            // With no entrance nearby, the message names the kind of place that fits the key's
            // biome.
            if (ent == null)
            { p.Message(MessageHud.MessageType.Center, "Use a chave na entrada de uma dungeon " + NomeDoLugar(b) + ".", 0, null, false); return; }
            if (!ent.Mitica)
            { p.Message(MessageHud.MessageType.Center, "Este tipo de dungeon não tem versão mítica.", 0, null, false); return; }
            if (ent.Bioma != b)
            { p.Message(MessageHud.MessageType.Center, "Esta chave é da " + Biomas.Nome(b) + ". Esta dungeon é da " + Biomas.Nome(ent.Bioma) + ".", 0, null, false); return; }
            // Em only knows the runs in Corridas, as the server last sent them.
            if (Em(ent.Centro) != null)
            { p.Message(MessageHud.MessageType.Center, "Esta dungeon já está numa corrida mítica.", 0, null, false); return; }
            // Anyone still inside the box blocks the start, since the dungeon is rebuilt.
            foreach (Player quem in Player.GetAllPlayers())
                if (quem != null && Area.Dentro(quem.transform.position, ent.Centro, ent.Tamanho))
                {
                    p.Message(MessageHud.MessageType.Center, quem.GetPlayerName() + " ainda está lá dentro. Todos precisam sair para a dungeon se refazer.", 0, null, false);
                    return;
                }

            // The level is read from the key before it leaves the inventory.
            int nivel = Chaves.Chaves.Nivel(chave);
            // A chave sai do inventario agora; se o servidor recusar, ela volta.
            inv.RemoveItem(chave);

            // Falls back to where the key was used when no entrance teleport qualifies.
            Vector3 entrada = EntradaDe(ent.Centro, ent.Tamanho, onde);
            // The generator object is kept so Comeca can rebuild it without searching again. Its
            // ZDO id is what the server sees and what the boss stores under ZGen.
            _esperando = new Pedido { Bioma = b, Nivel = nivel, Gerador = ent.Gen.m_nview.GetZDO().m_uid, Gen = ent.Gen,
                Centro = ent.Centro, Tamanho = ent.Tamanho, Entrada = entrada };
            Plugin.Log.LogInfo($"[Miticas] comeco da dungeon (renascimento): {entrada:F1}.");
            ZRoutedRpc.instance.InvokeRoutedRPC(Rede.Servidor, Rede.Ativar,
                Rede.PacoteAtivar(_esperando.Gerador, b, nivel, ent.Centro, ent.Tamanho, entrada));
            p.Message(MessageHud.MessageType.TopLeft, "Ativando a Chave Mítica...", 0, null, false);
        }

        private static string NomeDoLugar(Bioma b)
        {
            // Used only in the no-entrance message; the default covers any biome not listed.
            switch (b)
            {
                case Bioma.Montanha:  return "de gelo da Montanha";
                case Bioma.Mistlands: return "das Terras Nebulosas (mina infestada)";
                case Bioma.Cinzas:    return "das Terras das Cinzas (fortaleza ou ruína)";
                default:              return "do Norte Profundo";
            }
        }

        // =============================================================
        //  Chegando do servidor
        // =============================================================

        private static IEnumerator Comeca(Pedido pedido)
        {
            // The rebuild is wrapped so an exception is logged and the run still goes on. Refez is
            // sent to target 0L with the generator id only when the generator was still loaded.
            if (pedido.Gen != null)
            {
                try { Refazer.Refaz(pedido.Gen, pedido.Centro, pedido.Tamanho); }
                catch (System.Exception e) { Plugin.Log.LogError($"[Miticas] falha ao refazer a dungeon: {e}"); }
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rede.Refez, pedido.Gerador);
            }
            // Waits 1.5 s before looking for spawners and rooms in the rebuilt dungeon.
            yield return new WaitForSeconds(1.5f);
            // Spawn distance is measured from the entrance. A zero entrance falls back to the
            // generator's position, then to the box centre.
            Vector3 entrada = pedido.Entrada != Vector3.zero ? pedido.Entrada
                : pedido.Gen != null ? pedido.Gen.transform.position : pedido.Centro;
            Vector3 nascer = ChefeMitico.PontoDeNascer(pedido.Centro, pedido.Tamanho, entrada);
            ZDOID chefe = ChefeMitico.Cria(pedido.Bioma, pedido.Nivel, nascer, pedido.Gerador,
                ChefeMitico.JogadoresNaEntrada(pedido.Centro, pedido.Tamanho));
            // The boss id is reported even when Cria returned ZDOID.None.
            ZRoutedRpc.instance.InvokeRoutedRPC(Rede.Servidor, Rede.ChefeCriado, pedido.Gerador, chefe);
        }

        internal static void AoReceberLista(long sender, ZPackage pkg)
        {
            if (pkg == null) return;
            // Rewinds the package so reading starts at the beginning. The list is replaced, not
            // merged, and a count of zero or less leaves it empty.
            pkg.SetPos(0);
            Corridas.Clear();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                var c = new CorridaInfo { Gerador = pkg.ReadZDOID(), Pos = pkg.ReadVector3(),
                    Tamanho = pkg.ReadVector3(), Entrada = pkg.ReadVector3(),
                    Bioma = (Bioma)pkg.ReadInt(), Nivel = pkg.ReadInt(), Dono = pkg.ReadString() };
                Corridas.Add(c);
            }
        }

        /// Resposta do servidor ao pedido de ativacao: recusado, a chave volta ao jogador;
        /// aceito, a dungeon se refaz e o chefe nasce.
        internal static void AoReceberResposta(long sender, bool ok, string msg, int bioma, int nivel)
        {
            Player p = Player.m_localPlayer;
            Pedido pedido = _esperando;
            // The request is cleared first, so a new key can be used whatever the answer.
            _esperando = null;
            if (!ok)
            {
                // On refusal, the key comes back with the pending request's biome and level, or
                // with the answer's own values when no request is pending.
                if (p != null)
                    Chaves.Chaves.Entrega(p, pedido != null ? pedido.Bioma : (Bioma)bioma, pedido != null ? pedido.Nivel : nivel);
                if (p != null) p.Message(MessageHud.MessageType.Center, msg, 0, null, false);
                return;
            }
            // An acceptance with no pending request, such as after Reset, starts nothing.
            if (pedido == null || Plugin.Instance == null) return;
            Plugin.Instance.StartCoroutine(Comeca(pedido));
        }

        internal static void AoReceberChave(long sender, int bioma, int nivel, string msg)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // The biome number is clamped to 0..3 before the cast.
            Chaves.Chaves.Entrega(p, (Bioma)Mathf.Clamp(bioma, 0, 3), nivel);
            if (!string.IsNullOrEmpty(msg)) p.Message(MessageHud.MessageType.TopLeft, msg, 0, null, false);
        }

        internal static void AoReceberPremio(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            if (p == null || pkg == null) return;
            pkg.SetPos(0);
            // Reads biome, level, coins and a relic flag, then the relic spec only when the flag
            // is true.
            Bioma b = (Bioma)pkg.ReadInt();
            int nivel = pkg.ReadInt();
            int moedas = pkg.ReadInt();
            Reliquias.Reliquia.Spec rel = pkg.ReadBool() ? Reliquias.Reliquia.Spec.Le(pkg) : null;

            // Coins are handed out only when the amount is positive.
            if (moedas > 0)
                Compat.Ouro.Entrega(p, moedas, $"Mítica {Biomas.Nome(b)} +{nivel} concluída: {moedas} moedas");
            if (rel != null)
            {
                ItemDrop.ItemData item = Reliquias.Reliquia.Materializa(p, rel);
                if (item != null)
                    p.Message(MessageHud.MessageType.Center, $"Relíquia obtida: {Reliquias.Reliquia.Nome(item)}", 0, null, false);
            }
            Plugin.Log.LogInfo($"[Miticas] premio recebido: {moedas} moedas, reliquia {(rel != null ? rel.Prefab : "nenhuma")}.");
        }

        internal static void AoTrazerChefe(long sender, ZDOID chefe)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            GameObject obj = ZNetScene.instance?.FindInstance(chefe);
            Character c = obj != null ? obj.GetComponent<Character>() : null;
            if (c == null)
            {
                p.Message(MessageHud.MessageType.Center, "O chefe mítico não está carregado aqui. Entre na dungeon e tente de novo.", 0, null, false);
                return;
            }
            // Assume o dono do chefe para poder move-lo.
            c.m_nview.ClaimOwnership();
            // 6 m a frente do jogador, meio metro acima do chao.
            Vector3 onde = p.transform.position + p.transform.forward * 6f + Vector3.up * 0.5f;
            // Unlike the spawn fallback, this uses the player's facing.
            c.transform.position = onde;
            // The rigidbody is moved too and its velocity zeroed, so it matches the new spot and
            // starts at rest.
            if (c.m_body != null) { c.m_body.position = onde; c.m_body.velocity = Vector3.zero; }
            // The ZDO position is written as well, so other clients see the move.
            c.m_nview.GetZDO().SetPosition(onde);
            p.Message(MessageHud.MessageType.Center, $"{c.m_name} foi trazido até você.", 0, null, false);
            Plugin.Log.LogInfo($"[Miticas] admin trouxe o chefe mitico de volta: {onde:F0}.");
        }

        internal static void AoReceberItens(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            if (p == null || pkg == null) return;
            pkg.SetPos(0);
            // The package holds a count followed by that many relic specs; criados counts only
            // specs that Materializa turned into an item.
            int n = pkg.ReadInt();
            int criados = 0;
            for (int i = 0; i < n; i++)
            {
                Reliquias.Reliquia.Spec s = Reliquias.Reliquia.Spec.Le(pkg);
                if (Reliquias.Reliquia.Materializa(p, s) != null) criados++;
            }
            p.Message(MessageHud.MessageType.Center, $"{criados} relíquia(s) de teste criadas (o que não coube caiu aos seus pés).", 0, null, false);
        }

        internal static void AoReceberMsg(long sender, string msg)
        {
            Player p = Player.m_localPlayer;
            // Empty messages are dropped. Others go to the screen centre and, when the console
            // exists, to the console with a prefix.
            if (p != null && !string.IsNullOrEmpty(msg)) p.Message(MessageHud.MessageType.Center, msg, 0, null, false);
            if (!string.IsNullOrEmpty(msg) && Console.instance != null) Console.instance.Print("[Míticas] " + msg);
        }
    }

    /// Usar a chave mitica no inventario ativa a corrida em vez de consumir o item.
    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    internal static class Player_ConsumeItem_ChavePatch
    {
        private static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            // Non-key items run the original ConsumeItem. For keys the original is skipped and
            // __result is false. Only the local player's call reaches Usar, which removes the key
            // itself.
            if (!Chaves.Chaves.EhChave(item, out Bioma b)) return true;        // nao eh chave: consumo comum
            __result = false;
            if (__instance == Player.m_localPlayer) Cliente.Usar(__instance, inventory, item, b);
            return false;
        }
    }
}
