/*
 * On each new connection both sides register two RPCs, and the client sends its mod version first.
 * The server records every peer's version in _recebida and answers with its own. When peer info
 * arrives, the server refuses peers with a missing or different version (if VersionCheck is on),
 * and otherwise sends every config entry outside the network section. The client snapshots its
 * local config once, applies the server values without saving them to disk, and restores the
 * snapshot when ZNet is destroyed.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace DorsaRo.Net
{
    // Rede. Dois RPCs em toda conexão nova: a versão do mod e, no cliente, a config
    // do servidor aplicada por cima da local durante a sessão.
    internal static class Conexao
    {
        private const string RpcVersao = "DorsaRo_Version";
        private const string RpcConfig = "DorsaRo_Config";
        private const string Versao = Plugin.PluginVersion;

        // Foto da config local antes de qualquer substituição.
        private static Dictionary<ConfigDefinition, string> _foto;

        /// <summary>
        /// Version reported by each connection, keyed by its ZRpc. Entries are removed on
        /// Disconnect, so closed connections do not pile up.
        /// </summary>
        private static readonly Dictionary<ZRpc, string> _recebida = new Dictionary<ZRpc, string>();

        internal static void AoConectar(ZNetPeer peer)
        {
            if (peer?.m_rpc == null) { return; }
            peer.m_rpc.Register<string>(RpcVersao, AoReceberVersao);
            peer.m_rpc.Register<ZPackage>(RpcConfig, AoReceberConfig);
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                // Only the client starts the exchange; the server replies from AoReceberVersao.
                // Permite later treats a connection with no recorded version as lacking the mod,
                // so this call must arrive before peer info.
                peer.m_rpc.Invoke(RpcVersao, Versao); // a comparação mora no servidor
            }
        }

        private static void AoReceberVersao(ZRpc rpc, string versao)
        {
            // Stored on both sides; on the client the key is the server's connection.
            _recebida[rpc] = versao;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // The server echoes its own version so the client can log a mismatch, but the
                // client never refuses anything itself.
                rpc.Invoke(RpcVersao, Versao);
            }
            else if (versao != Versao)
            {
                Plugin.Log.LogWarning($"[Versao] servidor tem DorsaRo {versao}, voce tem {Versao}.");
            }
        }

        // No servidor, com a checagem ligada: recusa cliente sem o mod ou com outra versão.
        internal static bool Permite(ZRpc rpc, out string motivo)
        {
            motivo = null;
            // With the check off, or on a client, every connection passes.
            if (!Cfg.VersionCheck.Value || ZNet.instance == null || !ZNet.instance.IsServer()) { return true; }
            // A missing entry means no version RPC ever came on this connection.
            if (!_recebida.TryGetValue(rpc, out string versao)) { motivo = "cliente sem o mod DorsaRo"; return false; }
            if (versao != Versao) { motivo = $"versao do DorsaRo diferente (cliente {versao}, servidor {Versao})"; return false; }
            return true;
        }

        internal static void Esquecer(ZNetPeer peer)
        {
            if (peer?.m_rpc != null) { _recebida.Remove(peer.m_rpc); }
        }

        internal static void EnviarConfig(ZRpc rpc)
        {
            if (!Cfg.ConfigSync.Value || rpc == null || ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            // Toda a config, menos a seção de rede, que cada um decide por si.
            var folhas = new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>();
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in Plugin.Instance.Config)
            {
                // The network section stays local, so the server's VersionCheck and ConfigSync
                // never override the client's own.
                if (kv.Key.Section != Cfg.SecRede) { folhas.Add(kv); }
            }
            var pkg = new ZPackage();
            // The count comes first, and AoReceberConfig reads exactly that many triples of
            // strings. For example, 2 entries are written as the int 2 followed by 6 strings.
            pkg.Write(folhas.Count);
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in folhas)
            {
                pkg.Write(kv.Key.Section);
                pkg.Write(kv.Key.Key);
                pkg.Write(kv.Value.GetSerializedValue());
            }
            rpc.Invoke(RpcConfig, pkg);
        }

        private static void AoReceberConfig(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) { return; }
            ConfigFile cfg = Plugin.Instance.Config;
            // The snapshot is taken only once, before the first override. A second sync in the
            // same session therefore keeps the true local values rather than server ones, until
            // Restaurar clears it.
            if (_foto == null)
            {
                _foto = new Dictionary<ConfigDefinition, string>();
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in cfg)
                {
                    _foto[kv.Key] = kv.Value.GetSerializedValue(); // antes de qualquer substituição
                }
            }
            bool salvarAntes = cfg.SaveOnConfigSet;
            // Each SetSerializedValue would otherwise save server values into the local file. The
            // finally block puts the previous setting back even if reading the package throws.
            cfg.SaveOnConfigSet = false; // a config do servidor não vai para o disco
            int aplicadas = 0;
            try
            {
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++)
                {
                    string section = pkg.ReadString(), key = pkg.ReadString(), valor = pkg.ReadString();
                    // Network-section entries and keys this client does not know are skipped.
                    if (section == Cfg.SecRede) { continue; }
                    var def = new ConfigDefinition(section, key);
                    if (!cfg.ContainsKey(def)) { continue; }
                    // A value that fails to parse is logged and skipped without stopping the loop.
                    // Only successful sets are counted.
                    try { cfg[def].SetSerializedValue(valor); aplicadas++; }
                    catch (System.Exception ex) { Plugin.Log.LogWarning($"[Config] {section}/{key}: {ex.Message}"); }
                }
            }
            finally { cfg.SaveOnConfigSet = salvarAntes; }
            Plugin.Log.LogInfo($"[Config] sincronizada do servidor: {aplicadas} entradas.");
        }

        // Fim da sessão: volta aos valores da foto.
        internal static void Restaurar()
        {
            if (_foto == null) { return; }
            ConfigFile cfg = Plugin.Instance.Config;
            bool salvarAntes = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            try
            {
                foreach (KeyValuePair<ConfigDefinition, string> kv in _foto)
                {
                    if (!cfg.ContainsKey(kv.Key)) { continue; }
                    try { cfg[kv.Key].SetSerializedValue(kv.Value); }
                    catch { }
                }
            }
            finally { cfg.SaveOnConfigSet = salvarAntes; }
            // Clearing the snapshot lets the next session take a fresh one.
            _foto = null;
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ZNet_OnNewConnection_MythPatch
    {
        private static void Postfix(ZNetPeer peer)
        {
            Conexao.AoConectar(peer);
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class ZNet_RPC_PeerInfo_MythPatch
    {
        private static bool Prefix(ZRpc rpc)
        {
            if (Conexao.Permite(rpc, out string motivo)) { return true; }
            Plugin.Log.LogWarning($"[Versao] conexao recusada: {motivo}.");
            // The peer gets a version error status, and returning false skips the game's own
            // peer-info handling.
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            return false;
        }

        private static void Postfix(ZRpc rpc)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            // The check is repeated here so a refused peer is never sent the config.
            if (!Conexao.Permite(rpc, out string _)) { return; }
            Conexao.EnviarConfig(rpc);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Disconnect")]
    internal static class ZNet_Disconnect_MythPatch
    {
        private static void Prefix(ZNetPeer peer)
        {
            Conexao.Esquecer(peer);
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class ZNet_OnDestroy_MythPatch
    {
        private static void Prefix()
        {
            // ZNet being destroyed marks the end of the session, so the local config values come
            // back here.
            Conexao.Restaurar();
        }
    }
}
