/*
 * Keeps the server's list of active mythic runs, the best level each player has cleared per biome,
 * and the keys owed to offline players, and rewrites all three to a per-world text file after each
 * change. Clients reach it through handlers: a hello syncs the run list and hands back pending
 * keys, an activation checks the dungeon and opens a run, the owner's client then registers the
 * boss, and a reported boss death concludes the run. Tique abandons runs that exceed the day limit
 * or whose boss never appears or vanishes. Concluding and abandoning both remove the run, issue a
 * key through DaChave, save and re-announce.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using DorsaRo.Core;
using DorsaRo.Reliquias;

namespace DorsaRo.Corridas
{
    /// <summary>Estado e arbitragem das corridas. SO age no servidor; comandos de admin
    /// de quem nao e admin sao recusados.
    ///
    /// PERSISTENCIA e em arquivo proprio por mundo, NAO no save de mundo: um arquivo de
    /// texto pequeno, regravado por inteiro a cada mudanca.</summary>
    internal static class Servidor_
    {
        /// <summary>
        /// Runs in progress, at most one per dungeon generator because activation refuses a
        /// generator that is already listed. They are saved as C lines and sent to clients by
        /// PacoteDaLista.
        /// </summary>
        internal static readonly List<Corrida> Ativas = new List<Corrida>();
        /// <summary>
        /// Highest level cleared, keyed "playerId|biomeInt"; Conclui only ever raises a value.
        /// </summary>
        static readonly Dictionary<string, int>  Melhor   = new Dictionary<string, int>();
        /// <summary>
        /// Keys earned while their owner was offline: owner id, biome and level. They are delivered
        /// and removed on that player's next hello.
        /// </summary>
        static readonly List<(string, Bioma, int)> Pendentes = new List<(string, Bioma, int)>();
        /// <summary>
        /// Time.time when a run began waiting for its boss, per generator. It is kept only in
        /// memory, so after a reload Tique seeds it again and the 120-second wait restarts.
        /// </summary>
        static readonly Dictionary<ZDOID, float> _semChefeDesde = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Time.time when the boss was registered, which gives the 30-second grace in Tique. It is
        /// also kept only in memory, so a run loaded from file has no entry and gets no grace.
        /// </summary>
        static readonly Dictionary<ZDOID, float> _chefeDesde    = new Dictionary<ZDOID, float>();

        const string DngTier      = "mmo_dtier";
        const string DngBossId    = "mmo_dboss_id";
        const string DngResetDay  = "mmo_dreset_day";
        const string DngDeadDay   = "mmo_dboss_dead_day";

        /// <summary>
        /// Name of the world whose file is in memory. It is null until the first load, and a
        /// different world name triggers a fresh read.
        /// </summary>
        static string _mundoCarregado;   // o arquivo deste mundo ja foi lido?

        // ---- persistencia em arquivo ------------------------------------------------------
        static string Caminho()
        {
            // With no network instance or no world name there is no path, and both Grava and the
            // load step do nothing.
            string w = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            return string.IsNullOrEmpty(w) ? null
                : System.IO.Path.Combine(SaveSystem.GetWorldsSaveRootPath((FileHelpers.FileSource)2), w + ".dorsaro.txt");
        }

        /// <summary>Le o arquivo do mundo uma vez por mundo carregado (cada mundo tem o
        /// seu -- host que troca de mundo recarrega sozinho).</summary>
        static void GaranteCarregado()
        {
            string w = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            // Each world is read only once, because a matching name returns at once, so every
            // handler can call this first without cost.
            if (w == null || w == _mundoCarregado) return;
            _mundoCarregado = w;
            // The lists are emptied before reading, so after a world switch no runs, records or
            // keys from the previous world remain.
            Ativas.Clear(); Melhor.Clear(); Pendentes.Clear();

            string caminho = Caminho();
            // A missing file leaves the state empty and logs nothing.
            if (caminho == null || !System.IO.File.Exists(caminho)) return;
            try
            {
                foreach (string linha in System.IO.File.ReadAllLines(caminho, Encoding.UTF8))
                {
                    // Each line is tab separated and its first field names the record: C for a
                    // run, M for a record, P for a pending key. Lines of another kind, or too
                    // short, are skipped.
                    string[] c = linha.Split('\t');
                    if (c.Length == 0) continue;
                    // A run line needs 14 fields. Fields 14-16 (size) and 17-19 (entrance) are
                    // read only when the line is long enough, otherwise they load as zero vectors.
                    if (c[0] == "C" && c.Length >= 14)
                    {
                        Ativas.Add(new Corrida
                        {
                            Gerador  = new ZDOID(long.Parse(c[1]), uint.Parse(c[2])),
                            Pos      = new Vector3(Txt.F(c[3], 0), Txt.F(c[4], 0), Txt.F(c[5], 0)),
                            Bioma    = (Bioma)Txt.I(c[6], 0),
                            Nivel    = Txt.I(c[7], 1),
                            Dono     = c[8],
                            DonoNome = c[9],
                            Chefe    = new ZDOID(long.Parse(c[10]), uint.Parse(c[11])),
                            DiaReset = Txt.I(c[12], 0),
                            DiaInicio= Txt.I(c[13], 0),
                            Tamanho  = c.Length >= 17 ? new Vector3(Txt.F(c[14], 0), Txt.F(c[15], 0), Txt.F(c[16], 0)) : Vector3.zero,
                            Entrada  = c.Length >= 20 ? new Vector3(Txt.F(c[17], 0), Txt.F(c[18], 0), Txt.F(c[19], 0)) : Vector3.zero,
                        });
                    }
                    else if (c[0] == "M" && c.Length >= 4)
                        Melhor[c[1] + "|" + c[2]] = Txt.I(c[3], 0);
                    else if (c[0] == "P" && c.Length >= 4)
                        Pendentes.Add((c[1], (Bioma)Txt.I(c[2], 0), Txt.I(c[3], 1)));
                }
                Plugin.Log.LogInfo($"[Miticas] estado carregado: {Ativas.Count} corrida(s), {Pendentes.Count} chave(s) pendente(s).");
            }
            catch (System.Exception e)
            {
                // long.Parse and uint.Parse throw on a malformed id; the catch logs the error and
                // returns instead of letting the calling handler fail.
                Plugin.Log.LogError($"[Miticas] nao consegui ler {caminho}: {e.Message}. Estado comeca vazio.");
            }
        }

        /// <summary>Re-grava o arquivo por inteiro. E pequeno (uma linha por corrida
        /// ativa, recorde e chave pendente).</summary>
        internal static void Grava()
        {
            // Called after every change. With no path, because no world is loaded, nothing is
            // written.
            string caminho = Caminho();
            if (caminho == null) return;
            var sb = new StringBuilder();
            // The field order must match the indices read in GaranteCarregado: generator id,
            // position, biome as int, level, owner id and name, boss id, reset and start days,
            // size, then entrance.
            foreach (Corrida r in Ativas)
                sb.Append("C\t").Append(r.Gerador.UserID).Append('\t').Append(r.Gerador.ID).Append('\t')
                  .Append(Txt.Inv(r.Pos.x)).Append('\t').Append(Txt.Inv(r.Pos.y)).Append('\t').Append(Txt.Inv(r.Pos.z)).Append('\t')
                  .Append((int)r.Bioma).Append('\t').Append(r.Nivel).Append('\t')
                  .Append(r.Dono).Append('\t').Append(r.DonoNome).Append('\t')
                  .Append(r.Chefe.UserID).Append('\t').Append(r.Chefe.ID).Append('\t')
                  .Append(r.DiaReset).Append('\t').Append(r.DiaInicio).Append('\t')
                  .Append(Txt.Inv(r.Tamanho.x)).Append('\t').Append(Txt.Inv(r.Tamanho.y)).Append('\t').Append(Txt.Inv(r.Tamanho.z)).Append('\t')
                  .Append(Txt.Inv(r.Entrada.x)).Append('\t').Append(Txt.Inv(r.Entrada.y)).Append('\t').Append(Txt.Inv(r.Entrada.z))
                  .Append('\n');
            foreach (var kv in Melhor)
            {
                // The record key is split at its last '|', so an id that itself contains '|' still
                // writes whole; "ab|c|2" becomes the fields "ab|c" and "2".
                int p = kv.Key.LastIndexOf('|');
                sb.Append("M\t").Append(kv.Key, 0, p).Append('\t').Append(kv.Key, p + 1, kv.Key.Length - p - 1).Append('\t').Append(kv.Value).Append('\n');
            }
            foreach (var (dono, b, nivel) in Pendentes)
                sb.Append("P\t").Append(dono).Append('\t').Append((int)b).Append('\t').Append(nivel).Append('\n');
            try
            {
                // tmp + move: queda pela metade nao corrompe o arquivo do mundo
                string tmp = caminho + ".tmp";
                System.IO.File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                // File.Move fails when the target already exists, so the old file is deleted
                // before the temporary one replaces it.
                if (System.IO.File.Exists(caminho)) System.IO.File.Delete(caminho);
                System.IO.File.Move(tmp, caminho);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[Miticas] nao consegui gravar {caminho}: {e.Message}");
            }
        }

        // ---- anuncio -----------------------------------------------------------------

        static ZPackage PacoteDaLista()
        {
            // Wire format: the count, then for each run its generator id, position, size,
            // entrance, biome int, level and owner name. The reader of Rede.Lista must follow the
            // same order. Owner id, boss and days are not sent.
            var p = new ZPackage();
            p.Write(Ativas.Count);
            foreach (Corrida r in Ativas)
            {
                p.Write(r.Gerador);
                p.Write(r.Pos);
                p.Write(r.Tamanho);
                p.Write(r.Entrada);
                p.Write((int)r.Bioma);
                p.Write(r.Nivel);
                // A null name goes out as an empty string, so every entry has the same shape.
                p.Write(r.DonoNome ?? "");
            }
            return p;
        }

        /// <summary>
        /// A target of 0 is ZRoutedRpc's "everybody" and broadcasts the list; a peer id sends it to
        /// that peer only.
        /// </summary>
        static void Anuncia(long para = 0L)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(para, Rede.Lista, PacoteDaLista());
        }

        /// <summary>Entrega uma chave ao dono -- agora ou no proximo login.</summary>
        static void DaChave(string dono, Bioma b, int nivel, string msg)
        {
            // A uid of 0 means the owner id maps to no connected player, so the key is queued
            // instead of sent.
            long uid = Rede.UidDe(dono);
            if (uid != 0)
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, Rede.DaChave, (int)b, nivel, msg ?? "");
            else
            {
                // The queued key reaches the file only when the caller next runs Grava; DaChave
                // does not save.
                Pendentes.Add((dono, b, nivel));
                Plugin.Log.LogInfo($"[Miticas] {dono} offline: chave {b} +{nivel} fica pendente para o proximo login.");
            }
        }

        internal static void AoOla(long sender)
        {
            // Only the server answers hellos.
            if (!Rede.SouServidor) return;
            GaranteCarregado();
            string id = Rede.IdDe(sender, out _);
            // The list goes to the new peer alone, before the id check, so a peer that Rede cannot
            // identify still receives the runs.
            Anuncia(sender);

            if (id == null) return;
            // Every key queued for this player is taken at once, and its level and biome are kept
            // as they were queued.
            var chaves = Pendentes.FindAll(p => p.Item1 == id);
            if (chaves.Count == 0) return;
            Pendentes.RemoveAll(p => p.Item1 == id);
            // The file is rewritten without these keys before the RPCs go out.
            Grava();
            foreach (var (_, b, nivel) in chaves)
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, Rede.DaChave, (int)b, nivel,
                    "Sua Chave Mítica voltou: a corrida anterior não foi concluída.");
        }

        // ---- ENTRADA -----------------------------------------------------------------

        internal static void AoAtivar(long sender, ZPackage pedido)
        {
            if (!Rede.SouServidor || pedido == null) return;
            // Reading restarts at the beginning of the package in the client's write order:
            // generator, biome, level, then position, size and entrance.
            pedido.SetPos(0);
            var gerador = pedido.ReadZDOID();
            int bioma   = pedido.ReadInt();
            int nivel   = pedido.ReadInt();
            // Posicao, tamanho e entrada da area vem do cliente, que acompanha a dungeon.
            Vector3 pos = pedido.ReadVector3(), tamanho = pedido.ReadVector3(), entrada = pedido.ReadVector3();
            GaranteCarregado();

            // Biome numbers outside 0..3 are clamped into that range; 9 becomes 3 and -2 becomes
            // 0.
            Bioma bb = (Bioma)Mathf.Clamp(bioma, 0, 3);
            string nome;
            string id = Rede.IdDe(sender, out nome);

            // Refusals echo the raw biome and level the client sent, not the clamped values, so
            // the client can match the reply to its request.
            void Recusa(string motivo)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, Rede.Resposta, false, motivo, bioma, nivel);
                Plugin.Log.LogInfo($"[Miticas] ativacao recusada ({nome}, {bb} +{nivel}): {motivo}");
            }

            if (!Cfg.Enabled.Value) { Recusa("As dungeons míticas estão desligadas neste servidor."); return; }
            // A sender with no id cannot own a run, because the owner id is needed for the key and
            // for boss registration.
            if (id == null)         { Recusa("Não reconheci você no servidor."); return; }

            // A dungeon TEM que ser aquela do tema: sem isso da para fabricar o chefe de um
            // bioma facil numa dungeon comum.
            var z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(gerador) : null;
            // The generator must exist on the server; its ZDO supplies the theme check and the
            // fallback positions below.
            if (z == null)
            { Recusa("Não achei esta dungeon no servidor. Tente de novo mais perto do centro dela."); return; }

            // When the prefab's theme is known, the key's biome must equal the biome that theme
            // maps to; for example a Cave-themed dungeon accepts only a Montanha key.
            if (TemaDoGerador(z, out Room.Theme tema))
            {
                if (!Biomas.DoTema(tema, out Bioma esperado))
                { Recusa("Este tipo de dungeon não tem versão mítica."); return; }
                if (esperado != bb)
                { Recusa($"Esta chave é da {Biomas.Nome(bb)}; esta dungeon é da {Biomas.Nome(esperado)}."); return; }
            }
            else
            {
                // Decisao de projeto: sem tema validado, mantem o bioma do cliente.
                Plugin.Log.LogWarning($"[Miticas] gerador {gerador} sem prefab de dungeon conhecido (prefab {z.GetPrefab()}); valendo o bioma que o cliente viu.");
            }

            // One run per generator: a second key on the same dungeon is refused.
            if (Ativas.Exists(r => r.Gerador == gerador))
            { Recusa("Esta dungeon já está numa corrida mítica."); return; }

            // Dungeon com algum jogador dentro nao pode virar mitica -- todo mundo precisa sair.
            if (tamanho.x > 0f)
            {
                // The probe holds only position and size, which is all Dentro needs. The first
                // player found ends the check with a refusal that names them.
                var probe = new Corrida { Pos = pos, Tamanho = tamanho };
                foreach (var (_, _, quem) in Dentro(probe))
                { Recusa($"{quem} ainda está dentro da dungeon. Todos precisam sair para ela se refazer."); return; }
            }

            // The level is raised to at least 1, and the entrance falls back to the generator's
            // position when the client sent a zero vector.
            var corrida = new Corrida
            {
                Gerador   = gerador,
                // Sem tamanho da area, vale a posicao do gerador.
                Pos       = tamanho.x > 0f ? pos : z.GetPosition(),
                Tamanho   = tamanho,
                Bioma     = bb,
                Nivel     = Mathf.Max(1, nivel),
                Dono      = id,
                DonoNome  = nome,
                Chefe     = ZDOID.None,
                DiaReset  = 0,
                DiaInicio = Dia.Hoje(),
                Entrada   = entrada != Vector3.zero ? entrada : z.GetPosition(),
            };
            // Starts the boss wait that Tique checks, before the run is saved and announced.
            _semChefeDesde[gerador] = Time.time;
            Ativas.Add(corrida);
            Grava();

            // O chefe e criado pelo cliente do dono; se nao for registrado em 120 segundos,
            // o Tique abandona a corrida e devolve a chave.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Rede.Resposta, true, "", bioma, nivel);
            // No target, so every peer gets the updated list.
            Anuncia();

            AvisaDentro(corrida, $"{nome} ativou uma Chave Mítica +{corrida.Nivel}: {Biomas.Nome(bb)}. Um chefe mítico despertou no fundo da dungeon.");
            Plugin.Log.LogInfo($"[Miticas] corrida iniciada por {nome}: {bb} +{corrida.Nivel} em {corrida.Pos:F0}.");
        }

        /// <summary>O tema da dungeon, lido do DungeonGenerator no prefab do gerador
        /// (filhos inativos incluidos).</summary>
        static bool TemaDoGerador(ZDO z, out Room.Theme tema)
        {
            // The theme is zero on failure; callers use it only when true is returned.
            tema = 0;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
            var g = prefab != null ? prefab.GetComponentInChildren<DungeonGenerator>(true) : null;
            // No prefab, or no DungeonGenerator in it, returns false, and AoAtivar then keeps the
            // biome the client sent.
            if (g == null) return false;
            tema = g.m_themes;
            return true;
        }

        internal static void AoChefeCriado(long sender, ZDOID gerador, ZDOID chefe)
        {
            if (!Rede.SouServidor) return;
            GaranteCarregado();
            Corrida r = Ativas.Find(x => x.Gerador == gerador);
            // Only the run owner's client may register the boss; unknown generators and other
            // senders are ignored without a reply.
            if (r == null || Rede.IdDe(sender, out _) != r.Dono) return;

            // ZDOID.None from the owner means spawning failed, so the run ends and the key comes
            // back at the same level.
            if (chefe == ZDOID.None)
            {
                Abandona(r, "o chefe mítico não pôde ser criado");
                return;
            }
            // Moves the generator from the no-boss timer to the grace timer and saves the boss id
            // so it survives a restart.
            r.Chefe = chefe;
            _semChefeDesde.Remove(gerador);
            _chefeDesde[gerador] = Time.time;
            Grava();
            Plugin.Log.LogInfo($"[Miticas] chefe mitico registrado para a corrida {r.Bioma} +{r.Nivel}: {chefe}.");
        }

        internal static void AoChefeMorrer(long sender, ZDOID gerador)
        {
            if (!Rede.SouServidor) return;
            GaranteCarregado();
            var r = Ativas.Find(x => x.Gerador == gerador);
            // So conclui se o chefe registrado da corrida e de quem avisou e esta sem vida.
            ZDO chefe = r != null ? ZDOMan.instance.GetZDO(r.Chefe) : null;
            // Health defaults to 1 when the value is missing, so a boss ZDO without health never
            // counts as dead. An unknown run gives a null ZDO and only the log line is written.
            if (chefe != null && chefe.GetOwner() == sender && chefe.GetFloat(ZDOVars.s_health, 1f) <= 0f) Conclui(r);
            else Plugin.Log.LogInfo($"[Miticas] chefe de dungeon morreu em {gerador} sem corrida mitica ali, ou o chefe dela nao morreu.");
        }

        /// <summary>Todos os jogadores dentro da area da corrida, online e autenticados.</summary>
        static List<(long uid, string id, string nome)> Dentro(Corrida r)
        {
            var lista = new List<(long, string, string)>();
            if (ZNet.instance == null) return lista;

            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                // Peers that are not ready, outside the area, or without an id in Rede are left
                // out, so they get neither prizes nor messages.
                if (p == null || !p.IsReady()) continue;
                if (!Area.Dentro(p.m_refPos, r.Pos, r.Tamanho)) continue;
                string id = Rede.IdDe(p.m_uid, out string nome);
                if (id != null) lista.Add((p.m_uid, id, nome));
            }
            // O host nao aparece em GetPeers() (e o proprio servidor).
            Player self = Player.m_localPlayer;
            // The host's own player is checked by its transform position and listed under
            // Rede.MeuId.
            if (self != null && Area.Dentro(self.transform.position, r.Pos, r.Tamanho))
            {
                string id = Rede.IdDe(Rede.MeuId, out string nome);
                lista.Add((Rede.MeuId, id, nome));
            }
            return lista;
        }

        static void AvisaDentro(Corrida r, string msg)
        {
            // Messages go to each uid found inside; the id and name in each entry are not used
            // here.
            foreach (var (uid, _, _) in Dentro(r)) Rede.Avisa(uid, msg);
        }

        /// <summary>Corrida concluida: premio para cada jogador dentro da area e a chave do
        /// dono sobe um nivel.</summary>
        internal static void Conclui(Corrida r)
        {
            // The run is removed first; Dentro works from the run's own position and size, not
            // from the list.
            Ativas.Remove(r);
            var dentro = Dentro(r);
            Plugin.Log.LogInfo($"[Miticas] corrida {r.Bioma} +{r.Nivel} concluida; {dentro.Count} participante(s) dentro.");

            // O sorteio da reliquia e POR JOGADOR; se ninguem ganhar, um deles recebe.
            var recebe = new bool[dentro.Count];
            // Each player rolls separately against the level's chance. If nobody wins and someone
            // is inside, one random player is forced to win; with three players at chance 0.25 who
            // all roll above it, one index from 0 to 2 still gets a relic.
            bool algum = false;
            float chance = Escala.ChanceReliquia(r.Nivel);
            for (int i = 0; i < dentro.Count; i++)
            {
                recebe[i] = Random.value < chance;
                algum |= recebe[i];
            }
            if (!algum && dentro.Count > 0) recebe[Random.Range(0, dentro.Count)] = true;

            for (int i = 0; i < dentro.Count; i++)
            {
                // Per-player prize package: biome, level, gold for the level, a relic flag, then
                // the relic spec only when the flag is true.
                var p = new ZPackage();
                p.Write((int)r.Bioma);
                p.Write(r.Nivel);
                p.Write(Escala.Ouro(r.Nivel));
                // A reliquia sai no estilo de cada jogador.
                Categoria est = Estilo.De(dentro[i].uid);
                Reliquia.Spec spec = recebe[i] ? Reliquia.Sorteia(r.Bioma, r.Nivel, est) : null;
                p.Write(spec != null);
                spec?.Escreve(p);
                ZRoutedRpc.instance.InvokeRoutedRPC(dentro[i].uid, Rede.Premio, p);

                // Same key shape that Grava later splits at its last '|'.
                string k = dentro[i].id + "|" + ((int)r.Bioma);
                if (!Melhor.TryGetValue(k, out int m) || r.Nivel > m) Melhor[k] = r.Nivel;
                if (spec != null)
                    Plugin.Log.LogInfo($"[Miticas]   reliquia para {dentro[i].nome} (estilo {est}): {spec.Prefab}.");
            }

            // A CHAVE sobe SEMPRE, pro DONO, esteja ele dentro ou nao.
            DaChave(r.Dono, r.Bioma, r.Nivel + 1, $"Corrida concluída! Sua chave subiu para +{r.Nivel + 1}.");
            // One save covers the removed run, the new records and any key that DaChave queued.
            Grava();
            Anuncia();
        }

        internal static void Abandona(Corrida r, string motivo)
        {
            Ativas.Remove(r);
            Plugin.Log.LogInfo($"[Miticas] corrida {r.Bioma} +{r.Nivel} de {r.DonoNome} encerrada sem conclusao: {motivo}. Chave devolvida.");
            // Falha devolve a chave no mesmo nivel.
            DaChave(r.Dono, r.Bioma, r.Nivel, $"A corrida mítica terminou sem o chefe cair ({motivo}). Sua chave voltou no mesmo nível.");
            // Saving after DaChave also persists a key queued for an offline owner.
            Grava();
            Anuncia();
        }

        /// <summary>Roda periodicamente no servidor.</summary>
        internal static void Tique()
        {
            // Loading here too means a world change is noticed even when no client message
            // arrives.
            GaranteCarregado();
            if (Ativas.Count == 0 || ZDOMan.instance == null) return;
            int hoje = Dia.Hoje();

            // Iterates over a copy because Abandona removes runs from Ativas during the loop.
            foreach (Corrida r in Ativas.ToArray())
            {
                // The limit is at least one day. With RunMaxDays at 0 and a start on day 10, day
                // 11 gives 1 and keeps the run, while day 12 gives 2 and abandons it.
                if (hoje - r.DiaInicio > Mathf.Max(1, Cfg.RunMaxDays.Value))
                { Abandona(r, "tempo esgotado"); continue; }

                // Chefe ainda nao registrado: 120 segundos de espera antes de abandonar.
                if (r.Chefe == ZDOID.None)
                {
                    // A run with no timer entry, such as one loaded from file, starts waiting now.
                    // After 120 seconds with no boss it is abandoned.
                    if (!_semChefeDesde.TryGetValue(r.Gerador, out float desde)) _semChefeDesde[r.Gerador] = Time.time;
                    else if (Time.time - desde > 120f)
                    { _semChefeDesde.Remove(r.Gerador); Abandona(r, "o chefe mítico não apareceu"); }
                    // A run without a boss skips the checks below whether or not it was abandoned.
                    continue;
                }
                // 30 segundos de graça depois do registro do chefe.
                // Depois disso, ZDO que sumiu = nao ha o que premiar.
                if (_chefeDesde.TryGetValue(r.Gerador, out float t) && Time.time - t < 30f) continue;
                // Once the grace has passed, a boss ZDO that no longer exists ends the run. Runs
                // loaded from file have no grace entry and are checked at once.
                if (ZDOMan.instance.GetZDO(r.Chefe) == null)
                    Abandona(r, "o chefe mítico sumiu");
            }
        }

        // ---- ADMIN -------------------------------------------------------------------

        internal static void AoAdmin(long sender, string cmd)
        {
            if (!Rede.SouServidor) return;
            GaranteCarregado();
            // Non-admins get a message and nothing else runs.
            if (!Rede.EhAdmin(sender)) { Rede.Avisa(sender, "Só admin do servidor."); return; }
            // Split always returns at least one element, so t[0] exists; an empty command falls
            // through to the default case.
            string[] t = (cmd ?? "").Split(' ');

            switch (t[0])
            {
                case "chave":
                {
                    if (t.Length < 3 || !Biomas.Parse(t[1], out Bioma b))
                    { Rede.Avisa(sender, "Uso: myth_chave <montanha|mistlands|cinzas|norte> <nivel>"); break; }
                    // The level defaults to 2 when the text is not a number and is at least 1. The
                    // key goes to the admin's own client, not to a run owner.
                    int nivel = Mathf.Max(1, Txt.I(t[2], 2));
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, Rede.DaChave, (int)b, nivel, "Chave criada pelo admin.");
                    break;
                }
                case "encerrar":
                {
                    // A host admin uses their local player's position, a remote admin their peer
                    // reference position, and an unknown peer the origin.
                    Vector3 onde = sender == Rede.MeuId && Player.m_localPlayer != null
                        ? Player.m_localPlayer.transform.position
                        : ZNet.instance.GetPeer(sender)?.m_refPos ?? Vector3.zero;
                    // The first run whose area contains that point is chosen.
                    Corrida r = Ativas.Find(x => Area.Dentro(onde, x.Pos, x.Tamanho));
                    if (r == null) { Rede.Avisa(sender, "Nenhuma corrida mítica onde você está."); break; }
                    Abandona(r, "encerrada pelo admin");
                    Rede.Avisa(sender, "Corrida encerrada; a chave voltou ao dono.");
                    break;
                }
                case "chefe":
                {
                    // Pede ao cliente do admin que traga o chefe da corrida onde ele esta.
                    Vector3 onde = sender == Rede.MeuId && Player.m_localPlayer != null
                        ? Player.m_localPlayer.transform.position
                        : ZNet.instance.GetPeer(sender)?.m_refPos ?? Vector3.zero;
                    Corrida r = Ativas.Find(x => Area.Dentro(onde, x.Pos, x.Tamanho));
                    if (r == null) { Rede.Avisa(sender, "Nenhuma corrida mítica onde você está."); break; }
                    if (r.Chefe == ZDOID.None) { Rede.Avisa(sender, "O chefe desta corrida ainda não foi criado."); break; }
                    // Only the boss id is sent; the admin's client does the moving.
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, Rede.TrazChefe, r.Chefe);
                    break;
                }
                case "kit":
                case "armas":
                {
                    // Reliquias de teste de um bioma: "kit" entrega as armaduras da pool,
                    // "armas" o resto; as armas recebem um indice de 0 a 7.
                    if (t.Length < 2 || !Biomas.Parse(t[1], out Bioma kb)) { Rede.Avisa(sender, $"Uso: myth_{t[0]} <montanha|mistlands|cinzas|norte> [nivel]"); break; }
                    // The level defaults to 5 when it is missing or not a number, and is at least
                    // 1.
                    int nv = t.Length >= 3 ? Mathf.Max(1, Txt.I(t[2], 5)) : 5;
                    bool soArma = t[0] == "armas";
                    var p = new ZPackage();
                    var kit = new List<Reliquia.Spec>();
                    int slot = 0;
                    foreach (string prefab in Pool.Do(kb))
                    {
                        var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;
                        var tipo = item.m_shared.m_itemType;
                        bool armadura = tipo == ItemDrop.ItemData.ItemType.Helmet || tipo == ItemDrop.ItemData.ItemType.Chest
                                     || tipo == ItemDrop.ItemData.ItemType.Legs   || tipo == ItemDrop.ItemData.ItemType.Shoulder;
                        // "kit" keeps helmet, chest, legs and shoulder pieces, and "armas" keeps
                        // every other item type in the pool.
                        if (soArma == armadura) continue;
                        // Only weapons under "armas" get an index, cycling 0 to 7, so the ninth
                        // weapon gets 0 again. Every other item passes -1.
                        var dado = Reliquia.Cria(kb, nv, prefab, soArma && item.IsWeapon() ? slot++ % 8 : -1);
                        if (dado != null) kit.Add(dado);
                    }
                    // The count is written first, then each spec, so the reader of Rede.Itens
                    // knows how many specs follow.
                    p.Write(kit.Count);
                    foreach (var s in kit) s.Escreve(p);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, Rede.Itens, p);
                    Plugin.Log.LogInfo($"[Miticas] admin: {kit.Count} reliquia(s) de teste ({t[0]} {kb} +{nv}).");
                    break;
                }
                case "estado":
                    // Reports the in-memory state, which GaranteCarregado has just ensured matches
                    // the current world.
                    Rede.Avisa(sender, $"{Ativas.Count} corrida(s) ativa(s), {Pendentes.Count} chave(s) pendente(s).");
                    foreach (Corrida r in Ativas)
                        Rede.Avisa(sender, $"  {Biomas.Nome(r.Bioma)} +{r.Nivel} de {r.DonoNome}, dia {r.DiaInicio}, em {r.Pos:F0}");
                    break;
                default:
                    // Any first word not matched above, including an empty command, ends here.
                    Rede.Avisa(sender, "Comando desconhecido.");
                    break;
            }
        }
    }
}
