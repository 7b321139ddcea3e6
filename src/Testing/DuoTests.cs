using System.Collections;
using System.Collections.Generic;
using DorsaRo.Core;
using DorsaRo.Corridas;
using UnityEngine;

namespace DorsaRo.Testing;

// O par de testes: refazer a mina da chave visto por dois jogadores.
//
//   duo-host -> roda no que criou o jogo. Acha a mina mais perto, vai até ela,
//               limpa as corridas antigas dela no servidor, avisa por RPC onde
//               está a mina e confere no servidor que a corrida foi registrada,
//               que a lista de salas mudou, que os objetos antigos saíram e que
//               as salas na cena são as da lista nova.
//   duo-join -> pergunta por RPC onde está a mina, anda até ela, usa a chave e
//               confere que a corrida ficou ativa, que a mina foi refeita e que
//               o chefe mítico nasceu dentro dela.
internal static class DuoTests
{
    private const string RpcPergunta = "MythTeste_QualMina";
    private const string RpcResposta = "MythTeste_Mina";

    private static Vector3? _minaParaVisita;
    private static Vector3? _minaRecebida;
    private static bool _registrado;

    internal static void Registrar()
    {
        T.Registrar("duo-host", "refazer da mina visto por outro jogador", Anfitriao);
        T.Registrar("duo-join", "cliente usa a chave e refaz a mina", Visita);
    }

    private static void GaranteRpc()
    {
        // The flag is set only once the RPC instance exists, so a call made before the network is
        // up registers the handlers on a later call instead of being lost.
        if (_registrado || ZRoutedRpc.instance == null) return;
        _registrado = true;

        ZRoutedRpc.instance.Register(RpcPergunta, (long sender) =>
        {
            // The host answers only after it has set `_minaParaVisita`. Until then the question
            // goes unanswered and the visitor keeps asking.
            if (_minaParaVisita.HasValue)
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcResposta, _minaParaVisita.Value);
        });
        ZRoutedRpc.instance.Register<Vector3>(RpcResposta, (long sender, Vector3 pos) => _minaRecebida = pos);
    }

    private static Player Eu => Player.m_localPlayer;

    // ----- no que criou o jogo -----

    private static IEnumerator Anfitriao()
    {
        GaranteRpc();

        // a entrada de mina mais perto do centro do mundo de teste
        Vector3? mina = null;
        float melhor = float.MaxValue;
        foreach (var e in ZoneSystem.instance.m_locationInstances.Values)
        {
            if (e.m_location?.m_prefabName == null || !e.m_location.m_prefabName.Contains("DvergrTown")) continue;
            // The entry picked is the one whose position has the smallest magnitude, which is the
            // distance from the world origin.
            if (e.m_position.magnitude < melhor) { melhor = e.m_position.magnitude; mina = e.m_position; }
        }
        T.Ok(mina != null, "mina infestada no mundo de teste");
        if (mina == null) yield break;

        yield return VaiAte(mina.Value);
        Cliente.Achado dungeon = null;
        yield return EsperaMina(x => dungeon = x);
        if (dungeon == null) yield break;

        yield return T.Espera(3f);
        // tira as corridas antigas desta mina para começar do zero
        Servidor_.Ativas.RemoveAll(r => Area.Dentro(r.Pos, dungeon.Centro, dungeon.Tamanho) ||
                                        r.Gerador == dungeon.Gen.m_nview.GetZDO().m_uid);
        Servidor_.Grava();

        var gen = dungeon.Gen;
        var genId = gen.m_nview.GetZDO().m_uid;
        var antes = Assinatura(gen);

        // os objetos da mina que o servidor conhece, pelos prefabs da dungeon
        var condenados = new List<ZDOID>();
        var lista = new List<ZDO>();
        var fora = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(dungeon.Centro),
            new SimulationDistance(2, 0, true), lista, fora);
        // Sector objects come back in two lists. Merging them means objects near the edge of the
        // simulated area are also checked.
        lista.AddRange(fora);
        var pecas = Refazer.PrefabsDaDungeon(gen);
        foreach (var z in lista)
        {
            if (z == null || !Area.Dentro(z.GetPosition(), dungeon.Centro, dungeon.Tamanho)) continue;
            // Only dungeon prefabs inside the area are recorded. These ids must all be gone from
            // the server after the rebuild.
            if (pecas.Contains(z.GetPrefab())) condenados.Add(z.m_uid);
        }
        var salasAntes = SalasNaCena(gen);
        T.Nota($"antes: {salasAntes} sala(s) na cena, {condenados.Count} objeto(s) da mina no servidor");

        // This is published only after the signature, the room count and the condemned ids are
        // captured. The visitor can't use the key before the baseline exists.
        _minaParaVisita = mina.Value;
        yield return T.EsperaAte(() => Servidor_.Ativas.Exists(
            r => r.Gerador == genId && r.Chefe != ZDOID.None), 240f,
            "a visita ativou a chave e o chefe foi registrado");

        // This returns the run for this generator. After the cleanup above, it can only be one
        // created during this test.
        var corrida = Servidor_.Ativas.Find(r => r.Gerador == genId);
        T.Ok(corrida != null, "SERVIDOR: corrida registrada para a mina");
        if (corrida == null) yield break;

        yield return T.EsperaAte(() => ZDOMan.instance.GetZDO(corrida.Chefe) != null, 20f,
            "ZDO do chefe no servidor");
        T.Ok(ZDOMan.instance.GetZDO(corrida.Chefe) != null,
            "SERVIDOR: o ZDO do chefe mitico chegou");

        // espera a assinatura gravada mudar, não um tempo fixo
        yield return T.EsperaAte(() => Assinatura(gen) != antes, 30f,
            "lista de salas nova chegou ao servidor");
        T.Ok(Assinatura(gen) != antes, "SERVIDOR: a lista de salas no ZDO mudou");
        int velhos = 0;
        foreach (var id in condenados)
            if (ZDOMan.instance.GetZDO(id) != null) velhos++;
        T.Igual(0, velhos, "SERVIDOR: nenhum objeto antigo da mina sobrou");

        // `gen` may be destroyed when the dungeon reloads. The saved count returns -1 when there
        // is no room data, so an empty scene never counts as a match.
        yield return T.EsperaAte(() => gen != null && SalasNaCena(gen) == EnumeraSalasServidor() && EnumeraSalasServidor() > 0, 40f,
            "salas recarregadas na cena do outro jogador");
        if (gen != null)
        {
            T.Igual(EnumeraSalasServidor(), SalasNaCena(gen),
                "OUTRO JOGADOR: as salas na cena sao as da lista nova");
            T.Nota($"depois: {SalasNaCena(gen)} sala(s) na cena (antes {salasAntes})");
        }

        int EnumeraSalasServidor()
        {
            if (gen == null || !gen.m_nview.GetZDO().GetByteArray(ZDOVars.s_roomData, out var d) || d == null) return -1;
            // This reads the leading Int32 of the saved room data, which the test compares against
            // the number of Room components in the scene.
            return new System.IO.BinaryReader(new System.IO.MemoryStream(d)).ReadInt32();
        }

        // Clearing the position means later questions get no reply.
        _minaParaVisita = null;
        Eu?.SetGodMode(false);
    }

    // ----- no que entrou -----

    private static IEnumerator Visita()
    {
        GaranteRpc();
        _minaRecebida = null;
        float proxima = 0f;
        yield return T.EsperaAte(() =>
        {
            if (_minaRecebida.HasValue) return true;
            // This throttles the question to one RPC every 2 seconds while the wait polls, instead
            // of sending one per frame.
            if (Time.time > proxima) { proxima = Time.time + 2f;
                ZRoutedRpc.instance.InvokeRoutedRPC(Rede.Servidor, RpcPergunta); }
            return false;
        }, 240f, "anfitriao pronto na entrada da mina");
        if (!_minaRecebida.HasValue) yield break;

        yield return VaiAte(_minaRecebida.Value);
        Cliente.Achado dungeon = null;
        yield return EsperaMina(x => dungeon = x);
        if (dungeon == null) yield break;

        yield return T.Espera(3f);
        var antes = Assinatura(dungeon.Gen);

        var p = Eu;
        Chaves.Chaves.Entrega(p, Bioma.Mistlands, 3);
        ItemDrop.ItemData chave = null;
        foreach (var it in p.GetInventory().GetAllItems())
            if (Chaves.Chaves.EhChave(it, out var b) && b == Bioma.Mistlands) chave = it;
        T.Ok(chave != null, "chave na mochila");
        if (chave == null) yield break;

        // Consuming the key is what asks the server to start the run. The checks below wait for
        // its effects.
        p.ConsumeItem(p.GetInventory(), chave, false);

        // tempo para o servidor autorizar e para a corrida anunciada chegar
        yield return T.EsperaAte(() => Cliente.Em(dungeon.Centro) != null, 30f,
            "servidor aceitou e anunciou a corrida");
        T.Ok(Cliente.Em(dungeon.Centro) != null, "CLIENTE: a corrida esta ativa na mina");
        // The signature is taken before the key is used, so any change here comes from the
        // rebuild.
        yield return T.EsperaAte(() => Assinatura(dungeon.Gen) != antes, 10f, "mina refeita");
        T.Ok(Assinatura(dungeon.Gen) != antes, "CLIENTE: quem usou a chave refez a mina");

        ZDO chefe = null;
        yield return T.EsperaAte(() =>
        {
            foreach (var c in Character.GetAllCharacters())
                if (ChefeMitico.Eh(c)) { chefe = c.m_nview.GetZDO(); return true; }
            return false;
        }, 15f, "chefe mitico na mina");
        T.Ok(chefe != null && Area.Dentro(chefe.GetPosition(), dungeon.Centro, dungeon.Tamanho),
            "CLIENTE: o chefe mitico nasceu dentro da mina");

        // This keeps the visitor connected while the host finishes its own checks, which can take
        // up to 40 seconds for the scene reload.
        yield return T.Espera(25f);
        Eu?.SetGodMode(false);
    }

    // ----- comuns -----

    // Espera o personagem vivo e parado e o teleporta até o alvo, em modo deus.
    private static IEnumerator VaiAte(Vector3 alvo)
    {
        yield return T.EsperaAte(() =>
            Game.instance != null && !Game.instance.IsInvoking("_RequestRespawn") &&
            Eu != null && !Eu.IsDead() && !Eu.IsTeleporting(), 40f, "personagem vivo e parado");

        Eu?.SetGodMode(true);
        bool foi = false;
        // `foi` latches the first accepted teleport, so `TeleportTo` isn't called again on later
        // polls.
        yield return T.EsperaAte(() => foi = foi || Eu != null && Eu.TeleportTo(
            alvo + Vector3.up * 1.5f, Eu.transform.rotation, true), 20f,
            "teleporte aceito");
    }

    // Espera a mina mítica de Mistlands carregar, com o jogador na entrada.
    private static IEnumerator EsperaMina(System.Action<Cliente.Achado> achou)
    {
        Cliente.Achado dungeon = null;
        yield return T.EsperaAte(() =>
        {
            if (Eu == null) return false;
            dungeon = Cliente.Dungeons(Eu.transform.position)
                .Find(d => d.NaEntrada && d.Mitica && d.Bioma == Bioma.Mistlands);
            return dungeon != null;
        }, 90f, "mina carregada, na entrada");
        // This is called even after a timeout. In that case it receives null, and the callers stop
        // there.
        achou(dungeon);
    }

    /// impressão digital dos dados de salas gravados no ZDO (ordem preservada)
    private static string Assinatura(DungeonGenerator g)
    {
        // This returns "" when there is no valid view or no room data. Two missing signatures
        // compare as equal, so no change is seen.
        if (g == null || g.m_nview == null || !g.m_nview.IsValid()) return "";
        g.m_nview.GetZDO().GetByteArray(ZDOVars.s_roomData, out var d);
        using var md5 = System.Security.Cryptography.MD5.Create();
        // The hash is taken over the raw bytes. Reordering the same rooms changes the signature,
        // not just adding or removing them.
        return d == null ? "" : System.Convert.ToBase64String(md5.ComputeHash(d));
    }

    private static int SalasNaCena(DungeonGenerator g) =>
        g != null ? g.GetComponentsInChildren<Room>(true).Length : 0;
}
