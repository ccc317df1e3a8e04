// Stand-in for the game's networking that the plug-in calls: ZNet (world name, uid, server or
// client), ZPackage (real packing) and ZRoutedRpc, which carries routed RPCs between two stand-in
// processes over a loopback TCP connection and runs each handler on the receiver's main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using StandIn;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public long m_worldUid;
    public string m_worldName = "";

    private void Awake() => instance = this;
    private void Update() => ZRoutedRpc.instance?.Poll();
    private void OnDestroy()
    {
        ZRoutedRpc.instance?.Close();
        ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUid;
    public string GetWorldName() => m_worldName;
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public void WriteCompressed(ZPackage pkg)
    {
        var output = new MemoryStream();
        using (var gz = new GZipStream(output, CompressionLevel.Fastest)) { byte[] a = pkg.GetArray(); gz.Write(a, 0, a.Length); }
        Write(output.ToArray());
    }

    public ZPackage ReadCompressedPackage()
    {
        var output = new MemoryStream();
        using (var gz = new GZipStream(new MemoryStream(ReadByteArray()), CompressionMode.Decompress)) gz.CopyTo(output);
        return new ZPackage(output.ToArray());
    }

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly long m_id = DateTime.Now.Ticks ^ Environment.TickCount;
    private readonly bool m_server;
    private long m_serverId;
    private readonly Dictionary<string, Delegate> m_handlers = new Dictionary<string, Delegate>();
    private readonly Dictionary<long, NetworkStream> m_peers = new Dictionary<long, NetworkStream>();
    private readonly ConcurrentQueue<(NetworkStream from, byte[] frame)> m_inbox = new ConcurrentQueue<(NetworkStream, byte[])>();
    private TcpListener m_listener;
    private TcpClient m_client;

    /// <summary>A server listens on the loopback port; a client connects to host:port.</summary>
    public ZRoutedRpc(bool server, string address)
    {
        m_server = server;
        if (server) m_serverId = m_id;
        if (string.IsNullOrEmpty(address)) return;
        if (server)
        {
            m_listener = new TcpListener(IPAddress.Loopback, int.Parse(address));
            m_listener.Start();
            new Thread(() => { try { while (true) Listen(m_listener.AcceptTcpClient(), false); } catch (Exception) { } }) { IsBackground = true }.Start();
        }
        else
        {
            string[] hp = address.Split(':');
            try { m_client = new TcpClient(hp[0], int.Parse(hp[1])); }
            catch (SocketException ex) { Engine.Print($"Could not connect to {address}: {ex.Message}"); return; }
            Listen(m_client, true);
        }
    }

    /// <summary>A client waits for the server's hello, so it knows the server before the world loads, as in the game.</summary>
    private void Listen(TcpClient tcp, bool waitForHello)
    {
        var stream = tcp.GetStream();
        var reader = new BinaryReader(stream);
        Send(stream, 0L, "", new ZPackage());   // hello: tells the other side our id
        if (waitForHello) { m_inbox.Enqueue((stream, reader.ReadBytes(reader.ReadInt32()))); Poll(); }
        new Thread(() =>
        {
            try { while (true) m_inbox.Enqueue((stream, reader.ReadBytes(reader.ReadInt32()))); }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    private void Send(NetworkStream stream, long target, string method, ZPackage args)
    {
        var pkg = new ZPackage();
        pkg.Write(m_id); pkg.Write(target); pkg.Write(method); pkg.Write(args);
        byte[] data = pkg.GetArray();
        lock (stream) { stream.Write(BitConverter.GetBytes(data.Length), 0, 4); stream.Write(data, 0, data.Length); }
    }

    public void Register(string name, Action<long> f) => m_handlers[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_handlers[name] = f;
    public long GetServerPeerID() => m_serverId;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // The plug-in's RPCs carry nothing or ZPackages, so only those are packed.
        var args = new ZPackage();
        // An argument that is not a ZPackage throws InvalidCastException here, whereas the game
        // also serializes ints, strings, vectors and other types.
        foreach (var p in parameters) args.Write((ZPackage)p);
        if (targetPeerID == m_id) { Handle(m_id, methodName, new ZPackage(args.GetArray())); return; }
        // There is no broadcast. A target of 0, the game's ZRoutedRpc.Everybody, matches no peer
        // and is handled by no one, whereas the game delivers it to every peer and to itself.
        if (m_peers.TryGetValue(targetPeerID, out var peer)) Send(peer, targetPeerID, methodName, args);
        else if (!m_server && m_serverId != 0L) Send(m_peers[m_serverId], targetPeerID, methodName, args);
    }

    /// <summary>Runs the handlers of what arrived, on the caller's (main) thread.</summary>
    public void Poll()
    {
        while (m_inbox.TryDequeue(out var msg))
        {
            var pkg = new ZPackage(msg.frame);
            long sender = pkg.ReadLong(), target = pkg.ReadLong();
            string method = pkg.ReadString();
            var args = pkg.ReadPackage();
            if (method == "")
            {
                m_peers[sender] = msg.from;
                if (!m_server) m_serverId = sender;
                Engine.Print($"Connected to peer {sender}.");
            }
            else if (target == m_id) Handle(sender, method, args);
            else if (m_peers.TryGetValue(target, out var peer)) Send(peer, target, method, args);
        }
    }

    private void Handle(long sender, string method, ZPackage args)
    {
        Engine.Print($"RPC {method} from peer {sender}.");
        if (!m_handlers.TryGetValue(method, out var handler)) return;
        var ps = handler.Method.GetParameters();
        var values = new object[ps.Length];
        values[0] = sender;
        // Every parameter after the sender is read as a ZPackage, whatever type the handler
        // declares, so a handler taking an int or string fails in DynamicInvoke; the game
        // deserializes each parameter by its type.
        for (int i = 1; i < ps.Length; i++) values[i] = args.ReadPackage();
        handler.DynamicInvoke(values);
    }

    public void Close()
    {
        m_listener?.Stop();
        m_client?.Close();
        foreach (var s in m_peers.Values) s.Close();
    }
}
