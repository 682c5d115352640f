// Stand-in for the game Valheim (assembly assembly_valheim): its networking in plain working
// form, written from the plugin's calls. ZPackage is a little-endian byte buffer, ZMemorySocket
// a pair of in-memory sockets, ZRpc and ZRoutedRpc deliver packages by the stable hash of a name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The game's stable string hash: two running hashes over alternate characters.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new MemoryStream()) { }
    public ZPackage(byte[] data) : this(new MemoryStream()) { m_writer.Write(data); m_stream.Position = 0; }

    private ZPackage(MemoryStream stream)
    {
        m_stream = stream;
        m_writer = new BinaryWriter(stream, Encoding.UTF8);
        m_reader = new BinaryReader(stream, Encoding.UTF8);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
}

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    bool GotNewData();
    void Close();
}

/// <summary>One end of an in-memory connection; what one end sends the other receives.</summary>
public sealed class ZMemorySocket : ISocket
{
    private readonly Queue<byte[]> m_received = new Queue<byte[]>();
    private ZMemorySocket m_other;
    private bool m_open = true;

    public static (ZMemorySocket, ZMemorySocket) CreatePair()
    {
        var first = new ZMemorySocket();
        var second = new ZMemorySocket { m_other = first };
        first.m_other = second;
        return (first, second);
    }

    public bool IsConnected() => m_open && m_other.m_open;

    public void Send(ZPackage pkg)
    {
        if (IsConnected()) m_other.m_received.Enqueue(pkg.GetArray());
    }

    public ZPackage Recv() => m_received.Count == 0 ? null : new ZPackage(m_received.Dequeue());
    public bool GotNewData() => m_received.Count > 0;
    public void Close() => m_open = false;
}

public abstract class RpcMethodBase
{
    public abstract void Invoke(ZRpc rpc, ZPackage pkg);
}

public abstract class RoutedMethodBase
{
    public abstract void Invoke(long sender, ZPackage pkg);
}

public class ZRpc : IDisposable
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, RpcMethodBase> m_functions = new Dictionary<int, RpcMethodBase>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public bool IsConnected() => m_socket.IsConnected();

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        int hash = name.GetStableHashCode();
        m_functions.Remove(hash);
        m_functions.Add(hash, new Method<T>(f));
    }

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        if (!m_socket.IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object parameter in parameters) Serialize(pkg, parameter);
        m_socket.Send(pkg);
    }

    /// <summary>Delivers every package received so far; an unknown hash is ignored.</summary>
    public void Update()
    {
        while (m_socket.GotNewData())
        {
            ZPackage pkg = m_socket.Recv();
            // Every package is read as a named call, while the game's ZRpc also exchanges ping
            // packages and drops the connection on timeout, which never happens here.
            if (m_functions.TryGetValue(pkg.ReadInt(), out RpcMethodBase method)) method.Invoke(this, pkg);
        }
    }

    public void Dispose() => m_socket.Close();

    internal static void Serialize(ZPackage pkg, object parameter)
    {
        switch (parameter)
        {
            case int value: pkg.Write(value); break;
            case uint value: pkg.Write(value); break;
            case long value: pkg.Write(value); break;
            case bool value: pkg.Write(value); break;
            case float value: pkg.Write(value); break;
            case string value: pkg.Write(value); break;
            case byte[] value: pkg.Write(value); break;
            case ZPackage value: pkg.Write(value); break;
            case ZDOID value: pkg.Write(value); break;
            case Vector3 value: pkg.Write(value); break;
            case Quaternion value: pkg.Write(value); break;
            // Types outside this list throw, while the game's serializer accepts more types.
            default: throw new NotSupportedException("Cannot serialize " + parameter?.GetType());
        }
    }

    internal static object Deserialize(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        throw new NotSupportedException("Cannot deserialize " + type);
    }

    private sealed class Method<T> : RpcMethodBase
    {
        private readonly Action<ZRpc, T> m_action;
        public Method(Action<ZRpc, T> action) { m_action = action; }
        public override void Invoke(ZRpc rpc, ZPackage pkg) => m_action(rpc, (T)Deserialize(pkg, typeof(T)));
    }
}

public class ZNetPeer : IDisposable
{
    public ISocket m_socket;
    public ZRpc m_rpc;
    /// <summary>True when the other end of this connection is the server.</summary>
    public bool m_server;
    public long m_uid;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0;
    public void Dispose() => m_rpc.Dispose();
}

/// <summary>
/// Routes a call through the server to its target peer (0 for everybody); a call for everybody or
/// for this peer is also handled here, with the sender's uid.
/// </summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    private long m_id;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register<T>(string name, Action<long, T> f)
        => m_functions.Add(name.GetStableHashCode(), new Method<T>(f));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var data = new ZPackage();
        foreach (object parameter in parameters) ZRpc.Serialize(data, parameter);
        var pkg = new ZPackage();
        pkg.Write(m_id);
        pkg.Write(targetPeerID);
        pkg.Write(methodName.GetStableHashCode());
        // The routed package holds only sender, target, method hash and parameters, while the
        // game's also carries a message id and a target ZDOID, so the layouts differ.
        pkg.Write(data);
        if (m_server) Route(pkg, m_id, targetPeerID);
        else foreach (ZNetPeer peer in m_peers) if (peer.m_server) peer.m_rpc.Invoke("RoutedRPC", pkg);
        if (targetPeerID == m_id || targetPeerID == Everybody) Handle(m_id, methodName.GetStableHashCode(), data.GetArray());
    }

    private void Route(ZPackage pkg, long sender, long target)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady() && peer.m_uid != sender && (target == Everybody || target == peer.m_uid))
                peer.m_rpc.Invoke("RoutedRPC", pkg);
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        int hash = pkg.ReadInt();
        byte[] data = pkg.ReadByteArray();
        if (m_server && target != m_id) { pkg.SetPos(0); Route(pkg, sender, target); }
        if (target == m_id || target == Everybody) Handle(sender, hash, data);
    }

    private void Handle(long sender, int hash, byte[] data)
    {
        if (m_functions.TryGetValue(hash, out RoutedMethodBase method)) method.Invoke(sender, new ZPackage(data));
    }

    private sealed class Method<T> : RoutedMethodBase
    {
        private readonly Action<long, T> m_action;
        public Method(Action<long, T> action) { m_action = action; }
        public override void Invoke(long sender, ZPackage pkg) => m_action(sender, (T)ZRpc.Deserialize(pkg, typeof(T)));
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>Set before the ZNet wakes: true for a host, false for a client.</summary>
    public static bool m_isServer = true;
    public static bool m_isDedicated;
    private static long s_uid;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZRoutedRpc m_routedRpc;
    private ZDOMan m_zdoMan;

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;

    private void Awake()
    {
        instance = this;
        s_uid = Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) >> 1) + 1;
        m_zdoMan = new ZDOMan(s_uid);
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(s_uid);
    }

    private void OnDestroy()
    {
        StopAll(false);
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (instance == this) instance = null;
    }

    /// <summary>Opens a connection over a socket, as the game does when one is accepted or made.</summary>
    public ZNetPeer Connect(ISocket socket)
    {
        var peer = new ZNetPeer(socket, !IsServer());
        OnNewConnection(peer);
        return peer;
    }

    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        // The client sends its peer info straight away, while in the game a handshake with an
        // optional password check comes first.
        if (!IsServer()) SendPeerInfo(peer);
    }

    private void SendPeerInfo(ZNetPeer peer)
    {
        var pkg = new ZPackage();
        // Peer info here is only the uid, while the game's also carries the version, player name,
        // position and more, which the server checks before it accepts the peer.
        pkg.Write(GetUID());
        peer.m_rpc.Invoke("PeerInfo", pkg);
    }

    /// <summary>Reads the peer's uid, which makes it ready; the server answers with its own.</summary>
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        m_routedRpc.AddPeer(peer);
        if (IsServer()) SendPeerInfo(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_routedRpc.RemovePeer(peer);
        peer.Dispose();
    }

    public void StopAll(bool exit)
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
    }

    private void Update()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (!peer.m_socket.IsConnected()) { Disconnect(peer); continue; }
            peer.m_rpc.Update();
        }
    }
}
