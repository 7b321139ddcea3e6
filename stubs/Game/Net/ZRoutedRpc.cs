// Stand-in for the game's routed RPCs (ZRoutedRpc): calls addressed to a peer uid, relayed by the server.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO = ZDOID.None;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID); pkg.Write(m_senderPeerID); pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO); pkg.Write(m_methodHash); pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong(); m_senderPeerID = pkg.ReadLong(); m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID(); m_methodHash = pkg.ReadInt(); m_parameters = pkg.ReadPackage();
        }
    }

    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id;
    readonly bool m_server;
    long m_nextMsgID = 1;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly Dictionary<int, (Type[] types, Action<long, object[]> call)> m_functions = new Dictionary<int, (Type[], Action<long, object[]>)>();

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }

    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        ZNetPeer p = m_peers.Find(x => x.m_server);
        return p != null ? p.m_uid : 0L;
    }

    public void AddPeer(ZNetPeer peer) { if (!m_peers.Contains(peer)) m_peers.Add(peer); }
    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    void Add(string name, Type[] types, Action<long, object[]> call) => m_functions[name.GetStableHashCode()] = (types, call);
    public void Register(string name, Action<long> f) => Add(name, Type.EmptyTypes, (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => Add(name, new[] { typeof(T) }, (s, a) => f(s, (T)a[0]));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, new[] { typeof(T), typeof(U) }, (s, a) => f(s, (T)a[0], (U)a[1]));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, new[] { typeof(T), typeof(U), typeof(V) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]));
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => Add(name, new[] { typeof(T), typeof(U), typeof(V), typeof(W) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (W)a[3]));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData { m_msgID = m_id + m_nextMsgID++, m_senderPeerID = m_id, m_targetPeerID = targetPeerID, m_methodHash = methodName.GetStableHashCode() };
        ZPackage.Serialize(parameters, data.m_parameters);
        if (targetPeerID == m_id) { Handle(data); return; }
        Route(data, null);
        if (targetPeerID == Everybody) Handle(data);
    }

    // Sends toward the target: the server delivers (or broadcasts, skipping `from`); a client hands it to the server.
    void Route(RoutedRPCData data, ZNetPeer from)
    {
        var pkg = new ZPackage();
        data.Serialize(pkg);
        foreach (ZNetPeer p in m_peers.ToArray())
        {
            if (p == from || !p.IsReady()) continue;
            if (!m_server ? p.m_server : data.m_targetPeerID == Everybody || p.m_uid == data.m_targetPeerID)
                p.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    // Incoming "RoutedRPC" on a peer connection.
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer from = m_peers.Find(p => p.m_rpc == rpc);
        if (from == null) return; // only from peers that finished the handshake
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (m_server && data.m_targetPeerID != m_id) Route(data, from);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) Handle(data);
    }

    /// <summary>
    /// This stub reads m_targetZDO but never acts on it, so every call goes to a handler from
    /// Register; the game's ZRoutedRpc instead hands a call with a target ZDO to the network view
    /// of that object.
    /// </summary>
    void Handle(RoutedRPCData data)
    {
        if (!m_functions.TryGetValue(data.m_methodHash, out var f)) return;
        try
        {
            var args = new ZPackage(data.m_parameters.GetArray());
            f.call(data.m_senderPeerID, ZPackage.Deserialize(f.types, args));
        }
        catch (Exception e) { System.Console.Error.WriteLine("[ZRoutedRpc] " + e); }
    }

    // Decodes one package sent through ZRpc.Invoke("RoutedRPC", ...), e.g. from MemorySocket.Sent.
    public static bool TryReadRouted(ZPackage sent, out RoutedRPCData data)
    {
        data = null;
        var p = new ZPackage(sent.GetArray());
        if (p.Size() < 4 || p.ReadInt() != "RoutedRPC".GetStableHashCode()) return false;
        data = new RoutedRPCData();
        data.Deserialize(p.ReadPackage());
        return true;
    }
}
