// Stand-in for the game's session/connection manager (ZNet): peers, handshake and disconnects.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull, ErrorPlatformExcluded, ErrorCrossplayPrivilege, ErrorKicked }

    public const string m_version = "1.0";
    public static ZNet instance;
    // Session settings, read in Awake.
    public static bool m_startAsServer = true;
    public static string m_world = "";
    public static ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    public bool m_isServer;
    public List<string> m_adminList = new List<string>();
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    Vector3 m_referencePosition;
    Vector3 m_sentRefPos;
    float m_refPosTimer;
    ZDOMan m_zdoMan;
    ZRoutedRpc m_routedRpc;

    private void Awake()
    {
        instance = this;
        m_isServer = m_startAsServer;
        long id = System.Random.Shared.NextInt64(1L, long.MaxValue);
        m_zdoMan = new ZDOMan(id);
        m_routedRpc = new ZRoutedRpc(m_isServer) { m_id = id };
        m_connectionStatus = m_isServer ? ConnectionStatus.Connected : ConnectionStatus.None;
    }

    private void OnDestroy()
    {
        foreach (ZNetPeer p in m_peers.ToArray())
        {
            p.m_rpc.Invoke("Disconnect");
            Disconnect(p);
        }
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (instance == this) instance = null;
    }

    private void Update()
    {
        foreach (ZNetPeer p in m_peers.ToArray())
        {
            p.m_rpc.Update();
            if (m_peers.Contains(p) && !p.m_socket.IsConnected()) Disconnect(p);
        }
        SendRefPos();
    }

    // Client: tells the server where this player is, when it moved, at most once a second.
    void SendRefPos()
    {
        ZNetPeer server = GetServerPeer();
        m_refPosTimer += Time.deltaTime;
        if (server == null || !server.IsReady() || m_refPosTimer < 1f || m_sentRefPos == m_referencePosition) return;
        m_refPosTimer = 0f;
        m_sentRefPos = m_referencePosition;
        server.m_rpc.Invoke("RefPos", m_referencePosition);
    }

    public bool IsServer() => m_isServer;
    public string GetWorldName() => m_world;
    public long GetUID() => ZDOMan.GetSessionID();
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public bool ListContainsId(List<string> list, string id) => list != null && id != null && list.Contains(id);
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    // A new connection on `socket`: from a client to the server, or (on the server) from a client.
    public ZNetPeer Connect(ISocket socket)
    {
        var peer = new ZNetPeer(socket, !m_isServer);
        m_peers.Add(peer);
        OnNewConnection(peer);
        if (!m_isServer)
        {
            m_connectionStatus = ConnectionStatus.Connecting;
            peer.m_rpc.Invoke("PeerInfo", MyPeerInfo());
        }
        return peer;
    }

    // A remote client already through the handshake, on an unlinked socket whose Sent list keeps what it was sent.
    public ZNetPeer AddRemotePeer(long uid, string playerName, string hostName, Vector3 refPos)
    {
        var peer = new ZNetPeer(new MemorySocket(hostName), !m_isServer);
        m_peers.Add(peer);
        OnNewConnection(peer);
        peer.m_uid = uid; peer.m_playerName = playerName; peer.m_refPos = refPos; peer.m_ready = true;
        ZRoutedRpc.instance?.AddPeer(peer);
        return peer;
    }

    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register<Vector3>("RefPos", RPC_RefPos);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    // uid, player name, reference position, version, world name.
    ZPackage MyPeerInfo()
    {
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : "");
        pkg.Write(m_referencePosition);
        pkg.Write(m_version);
        pkg.Write(m_world ?? "");
        return pkg;
    }

    /// <summary>
    /// Only the version and a duplicate uid are checked here, with no password, ban or full-server
    /// checks, which the game's server makes during its handshake.
    /// </summary>
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        long uid = pkg.ReadLong();
        string name = pkg.ReadString();
        Vector3 refPos = pkg.ReadVector3();
        string version = pkg.ReadString();
        string world = pkg.ReadString();
        if (m_isServer)
        {
            if (version != m_version) { rpc.Invoke("Error", (int)ConnectionStatus.ErrorVersion); return; }
            if (GetPeer(uid) != null) { rpc.Invoke("Error", (int)ConnectionStatus.ErrorAlreadyConnected); return; }
            peer.m_uid = uid; peer.m_playerName = name; peer.m_refPos = refPos; peer.m_ready = true;
            ZRoutedRpc.instance?.AddPeer(peer);
            rpc.Invoke("PeerInfo", MyPeerInfo());
            System.Console.WriteLine("[ZNet] peer connected: " + peer);
        }
        else
        {
            peer.m_uid = uid; peer.m_playerName = name; peer.m_refPos = refPos; peer.m_ready = true;
            if (world != "") m_world = world;
            ZRoutedRpc.instance?.AddPeer(peer);
            m_connectionStatus = ConnectionStatus.Connected;
            System.Console.WriteLine("[ZNet] connected to server " + uid + ", world " + m_world);
        }
    }

    private void RPC_RefPos(ZRpc rpc, Vector3 pos)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null && m_isServer) peer.m_refPos = pos;
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg) => ZRoutedRpc.instance?.RPC_RoutedRPC(rpc, pkg);

    private void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        Disconnect(peer);
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        System.Console.WriteLine("[ZNet] connection error: " + m_connectionStatus);
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) Disconnect(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        ZRoutedRpc.instance?.RemovePeer(peer);
        peer.m_socket.Close();
        if (peer.m_server && m_connectionStatus == ConnectionStatus.Connected) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        System.Console.WriteLine("[ZNet] peer disconnected: " + peer);
    }
}
