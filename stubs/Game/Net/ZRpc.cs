// Stand-in for the game's per-connection RPC layer: sockets (in-memory), ZRpc and ZNetPeer.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    string GetHostName();
    void Close();
    bool GotNewData();
}

// One end of an in-memory connection. Data sent before a Close is still delivered; the other
// end reports disconnected once it has read it.
public class MemorySocket : ISocket
{
    public readonly List<ZPackage> Sent = new List<ZPackage>();
    public MemorySocket Partner;
    readonly string m_hostName;
    readonly Queue<ZPackage> m_inbox = new Queue<ZPackage>();
    bool m_closed, m_remoteClosed;

    public MemorySocket(string hostName) { m_hostName = hostName; }

    public static void Pair(string hostA, string hostB, out MemorySocket a, out MemorySocket b)
    {
        a = new MemorySocket(hostA);
        b = new MemorySocket(hostB);
        a.Partner = b;
        b.Partner = a;
    }

    public bool IsConnected() => !m_closed && !(m_remoteClosed && m_inbox.Count == 0);
    public string GetHostName() => m_hostName;
    public bool GotNewData() => m_inbox.Count > 0;
    public ZPackage Recv() => m_inbox.Count > 0 ? m_inbox.Dequeue() : null;
    public void Receive(ZPackage pkg) { if (!m_closed) m_inbox.Enqueue(new ZPackage(pkg.GetArray())); }

    public void Send(ZPackage pkg)
    {
        if (m_closed || m_remoteClosed) return;
        byte[] d = pkg.GetArray();
        Sent.Add(new ZPackage(d));
        Partner?.Receive(new ZPackage(d));
    }

    public void Close()
    {
        m_closed = true;
        m_inbox.Clear();
        if (Partner != null) Partner.m_remoteClosed = true;
    }
}

public class ZRpc
{
    readonly ISocket m_socket;
    readonly Dictionary<int, (Type[] types, Action<ZRpc, object[]> call)> m_functions = new Dictionary<int, (Type[], Action<ZRpc, object[]>)>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    void Add(string name, Type[] types, Action<ZRpc, object[]> call) => m_functions[name.GetStableHashCode()] = (types, call);
    public void Register(string name, Action<ZRpc> f) => Add(name, Type.EmptyTypes, (r, a) => f(r));
    public void Register<T>(string name, Action<ZRpc, T> f) => Add(name, new[] { typeof(T) }, (r, a) => f(r, (T)a[0]));

    // Wire form of one call: method name hash, then the arguments.
    public static ZPackage Pack(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        ZPackage.Serialize(parameters, pkg);
        return pkg;
    }

    public void Invoke(string method, params object[] parameters)
    {
        if (m_socket.IsConnected()) m_socket.Send(Pack(method, parameters));
    }

    // Delivers everything received so far.
    public void Update()
    {
        // This stub sends no pings and has no timeout, so a silent connection stays open; the
        // game's ZRpc also keeps the link alive and drops it when pings stop.
        while (m_socket.IsConnected() && m_socket.GotNewData())
        {
            ZPackage pkg = m_socket.Recv();
            if (pkg != null) Handle(pkg);
        }
    }

    void Handle(ZPackage pkg)
    {
        try
        {
            pkg.SetPos(0);
            if (!m_functions.TryGetValue(pkg.ReadInt(), out var f)) return;
            f.call(this, ZPackage.Deserialize(f.types, pkg));
        }
        catch (Exception e) { System.Console.Error.WriteLine("[ZRpc] " + e); }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public bool m_server;
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    internal bool m_ready;

    public ZNetPeer(ISocket socket, bool server) { m_socket = socket; m_server = server; m_rpc = new ZRpc(socket); }
    public bool IsReady() => m_ready;
    public override string ToString() => (m_server ? "server " : "peer ") + m_uid + " " + m_playerName + "@" + m_socket?.GetHostName();
}
