// Stand-in for Valheim (networking: ZNet, ZRpc, ISocket over TCP, ZNetPeer, ZNetView), not the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

// A connection to one other process.
public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();        // next whole package, or null when none is waiting
    string GetHostName();   // the remote end's id (its --id)
    void Close();
}

// Remote procedure calls by method name over one socket. A call is a package: method hash, then the arguments.
public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    public void Register<T>(string method, Action<ZRpc, T> f)
    {
        m_functions[method.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)ReadArg(pkg, typeof(T)));
    }

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object p in parameters) WriteArg(pkg, p);
        m_socket.Send(pkg);
    }

    // Runs every call that has arrived; the owner (ZNet) calls this each frame.
    public void Update()
    {
        if (m_socket == null) return;
        for (ZPackage pkg = m_socket.Recv(); pkg != null; pkg = m_socket.Recv())
        {
            try
            {
                if (m_functions.TryGetValue(pkg.ReadInt(), out var f)) f(this, pkg);
            }
            catch (Exception ex)
            {
                System.Console.Error.WriteLine("[ZRpc] call from " + m_socket.GetHostName() + " failed: " + ex);
            }
        }
    }

    private static void WriteArg(ZPackage pkg, object p)
    {
        switch (p)
        {
            case ZPackage v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            default: throw new ArgumentException("ZRpc cannot send " + (p?.GetType().Name ?? "null"));
        }
    }

    private static object ReadArg(ZPackage pkg, Type t)
    {
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        throw new ArgumentException("ZRpc cannot receive " + t.Name);
    }
}

// A TCP connection: each package goes with its length in front. Reads never block; ZNet polls them each frame.
// The connecting side first sends its id, which the accepting side keeps as the host name.
public class ZTcpSocket : ISocket
{
    private readonly Socket m_socket;
    private string m_hostName;
    private byte[] m_buffer = new byte[4096];
    private int m_count;
    private bool m_closed;

    public ZTcpSocket(Socket socket, string hostName)
    {
        m_socket = socket;
        m_socket.NoDelay = true;
        m_hostName = hostName;
    }

    public static ZTcpSocket Connect(string host, int port, string id)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(host, port);
        var connection = new ZTcpSocket(socket, host + ":" + port);
        var hello = new ZPackage();
        hello.Write(id);
        connection.Send(hello);
        return connection;
    }

    public bool IsConnected() => !m_closed;
    public string GetHostName() => m_hostName ?? "";

    public void Send(ZPackage pkg)
    {
        if (m_closed) return;
        byte[] data = pkg.GetArray();
        try
        {
            m_socket.Send(BitConverter.GetBytes(data.Length).Concat(data).ToArray());
        }
        catch (SocketException) { Close(); }
    }

    public ZPackage Recv()
    {
        while (true)
        {
            int length = m_count >= 4 ? BitConverter.ToInt32(m_buffer, 0) : -1;
            if (length >= 0 && m_count >= 4 + length)
            {
                var pkg = new ZPackage(m_buffer[4..(4 + length)]);
                m_count -= 4 + length;
                Buffer.BlockCopy(m_buffer, 4 + length, m_buffer, 0, m_count);
                if (m_hostName != null) return pkg;
                m_hostName = pkg.ReadString();
                continue;
            }
            if (length + 4 > m_buffer.Length) Array.Resize(ref m_buffer, length + 4);
            if (m_closed) return null;
            try
            {
                if (!m_socket.Poll(0, SelectMode.SelectRead)) return null;
                int read = m_socket.Receive(m_buffer, m_count, m_buffer.Length - m_count, SocketFlags.None);
                if (read == 0) Close();
                m_count += read;
            }
            catch (SocketException) { Close(); }
        }
    }

    public void Close()
    {
        if (m_closed) return;
        m_closed = true;
        m_socket.Close();
    }
}

// The other end of one connection, as ZNet sees it. Ready once its peer info (uid) has arrived.
public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public bool m_admin;    // what the server last told this client

    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }

    public bool IsReady() => m_uid != 0;
}

// The session: a listen server (with its own player) that clients join, or a client of one. Every call runs on the
// frame loop: Update accepts, reads and dispatches, then sends the changes of the ZDOs this process owns.
public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
    }

    public static ZNet instance { get; private set; }

    private static bool s_server = true;
    private static int s_port;
    private static string s_host = "", s_id = "";
    private bool m_isServer;
    private bool m_isAdmin;
    private long m_uid;
    private uint m_nextZdoId;
    private float m_adminCheckTimer;
    private TcpListener m_listener;
    private ZNetPeer m_serverPeer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    private PlayerInfo? m_localPlayer;
    private readonly Dictionary<ZDOID, ZDO> m_zdos = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<ZDOID, uint> m_sentRevisions = new Dictionary<ZDOID, uint>();
    private readonly Dictionary<ZDOID, Player> m_remotePlayers = new Dictionary<ZDOID, Player>();
    public SyncedList m_adminList;

    // Host hook for libraries (Jotunn's config sync): a peer's join handshake is done, on the server and the client.
    public static event Action<ZNetPeer> PeerReady;

    // Host hooks, set before the world starts (as the main menu does): a listen server on a port (0: no listener),
    // or a client of host:port that introduces itself with an id.
    public static void SetServer(int port)
    {
        s_server = true;
        s_port = port;
    }

    public static void SetServerHost(string host, int port, string id)
    {
        s_server = false;
        s_host = host;
        s_port = port;
        s_id = id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_isServer = s_server;
        m_uid = System.Random.Shared.NextInt64(1, int.MaxValue);
        m_nextZdoId = 0;
        if (m_isServer)
            m_adminList = new SyncedList(Path.Combine(PlayerProfile.SaveFolder, "adminlist.txt"), "List admin players ID  ONE per line");
        try
        {
            if (m_isServer && s_port > 0)
            {
                m_listener = new TcpListener(IPAddress.Any, s_port);
                m_listener.Start();
                System.Console.WriteLine($"[ZNet] Server listening on port {s_port}.");
            }
            else if (!m_isServer)
            {
                m_serverPeer = AddPeer(ZTcpSocket.Connect(s_host, s_port, s_id));
                System.Console.WriteLine($"[ZNet] Connected to {s_host}:{s_port} as '{s_id}'.");
            }
        }
        catch (SocketException ex)
        {
            System.Console.WriteLine($"[ZNet] Network failed ({(m_isServer ? "listen on" : "connect to")} port {s_port}): {ex.Message}");
            enabled = false;
        }
    }

    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        m_listener?.Stop();
        foreach (Player player in m_remotePlayers.Values) if (player != null) Destroy(player.gameObject);
        if (instance == this) instance = null;
    }

    private ZNetPeer AddPeer(ISocket socket)
    {
        var peer = new ZNetPeer(socket);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
        peer.m_rpc.Register<ZDOID>("DestroyZDO", RPC_DestroyZDO);
        if (m_isServer)
            peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
        else
        {
            peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
            peer.m_rpc.Register<bool>("AdminStatus", RPC_AdminStatus);
        }
        m_peers.Add(peer);
        return peer;
    }

    private void Update()
    {
        while (m_listener != null && m_listener.Pending()) AddPeer(new ZTcpSocket(m_listener.AcceptSocket(), null));
        foreach (ZNetPeer peer in m_peers.ToArray()) peer.m_rpc.Update();
        foreach (ZNetPeer peer in m_peers.Where(p => !p.m_rpc.IsConnected()).ToArray()) Disconnect(peer);
        if (m_isServer && (m_adminCheckTimer -= Time.deltaTime) <= 0f)
        {
            m_adminCheckTimer = 1f;
            foreach (ZNetPeer peer in m_peers.Where(p => p.IsReady() && p.m_admin != ListContainsId(m_adminList, p.m_socket.GetHostName())))
                SendAdminStatus(peer);
        }
        foreach (ZDO zdo in m_zdos.Values.Where(z => z.IsOwner() && (!m_sentRevisions.TryGetValue(z.m_uid, out uint sent) || sent != z.DataRevision)).ToArray())
        {
            if (!m_isServer && !m_serverPeer.IsReady()) break;
            m_sentRevisions[zdo.m_uid] = zdo.DataRevision;
            Broadcast("ZDOData", Serialize(zdo), null);
        }
    }

    private void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_socket.Close();
        if (!m_isServer)
        {
            System.Console.WriteLine("[ZNet] Lost the connection to the server.");
            foreach (ZDOID id in m_remotePlayers.Keys.ToArray()) DestroyZDO(id);
            m_players.Clear();
            m_isAdmin = false;
            enabled = false;
            return;
        }
        if (!peer.IsReady()) return;
        System.Console.WriteLine($"[ZNet] '{peer.m_playerName}' ({peer.m_socket.GetHostName()}) left.");
        foreach (ZDO zdo in m_zdos.Values.Where(z => z.GetOwner() == peer.m_uid).ToArray())
        {
            DestroyZDO(zdo.m_uid);
            Broadcast("DestroyZDO", zdo.m_uid, null);
        }
        UpdatePlayerList();
    }

    // Sends to every ready peer but one (the server's peers, or a client's server).
    private void Broadcast(string method, object arg, ZRpc except)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady() && peer.m_rpc != except) peer.m_rpc.Invoke(method, arg);
    }

    public bool IsServer() => m_isServer;
    public long GetUID() => m_uid;
    public ZRpc GetServerRPC() => m_serverPeer != null && m_serverPeer.m_rpc.IsConnected() ? m_serverPeer.m_rpc : null;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(ZRpc rpc) => rpc == null ? null : m_peers.Find(p => p.m_rpc == rpc);
    public List<PlayerInfo> GetPlayerList() => m_players;
    public bool ListContainsId(SyncedList list, string id) => list != null && list.Contains(id);
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_isAdmin;
    public bool HardSaveBlock() => false;

    public ZDO CreateZDO()
    {
        var zdo = new ZDO(new ZDOID(m_uid, ++m_nextZdoId), m_uid);
        m_zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    // Host hook, called by the game when the local player spawns (null name clears it). The old player's ZDO goes.
    public void SetLocalPlayer(string name, ZDOID id)
    {
        if (m_localPlayer.HasValue && m_localPlayer.Value.m_characterID != id)
        {
            DestroyZDO(m_localPlayer.Value.m_characterID);
            Broadcast("DestroyZDO", m_localPlayer.Value.m_characterID, null);
        }
        m_localPlayer = string.IsNullOrEmpty(name) ? (PlayerInfo?)null : new PlayerInfo { m_name = name, m_host = "", m_characterID = id };
        if (m_isServer)
            UpdatePlayerList();
        else if (m_serverPeer != null && m_serverPeer.IsReady())
            m_serverPeer.m_rpc.Invoke("CharacterID", id);
        else if (m_localPlayer.HasValue && m_serverPeer != null)
            m_serverPeer.m_rpc.Invoke("PeerInfo", PeerInfoPackage());
    }

    private ZPackage PeerInfoPackage()
    {
        var pkg = new ZPackage();
        pkg.Write(m_uid);
        pkg.Write(m_localPlayer?.m_name ?? "");
        pkg.Write(m_localPlayer?.m_characterID ?? ZDOID.None);
        return pkg;
    }

    // On the server: the list of everyone, sent to every client.
    private void UpdatePlayerList()
    {
        m_players.Clear();
        if (m_localPlayer.HasValue) m_players.Add(m_localPlayer.Value);
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady()) m_players.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = peer.m_socket.GetHostName(), m_characterID = peer.m_characterID });
        var pkg = new ZPackage();
        pkg.Write(m_players.Count);
        foreach (PlayerInfo info in m_players)
        {
            pkg.Write(info.m_name);
            pkg.Write(info.m_host);
            pkg.Write(info.m_characterID);
        }
        Broadcast("PlayerList", pkg, null);
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        m_players.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
            m_players.Add(new PlayerInfo { m_name = pkg.ReadString(), m_host = pkg.ReadString(), m_characterID = pkg.ReadZDOID() });
    }

    private void SendAdminStatus(ZNetPeer peer)
    {
        peer.m_admin = ListContainsId(m_adminList, peer.m_socket.GetHostName());
        peer.m_rpc.Invoke("AdminStatus", peer.m_admin);
    }

    private void RPC_AdminStatus(ZRpc rpc, bool admin)
    {
        m_isAdmin = admin;
        System.Console.WriteLine($"[ZNet] The server says this player is {(admin ? "an admin" : "not an admin")}.");
    }

    private void RPC_CharacterID(ZRpc rpc, ZDOID id)
    {
        GetPeer(rpc).m_characterID = id;
        UpdatePlayerList();
    }

    private static ZPackage Serialize(ZDO zdo)
    {
        var pkg = new ZPackage();
        pkg.Write(zdo.m_uid);
        pkg.Write(zdo.GetOwner());
        zdo.Serialize(pkg);
        return pkg;
    }

    // Another process's ZDO changed: keep the copy, spawn its remote player when it is new, and pass it on to the
    // other clients when this is the server.
    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOID id = pkg.ReadZDOID();
        long owner = pkg.ReadLong();
        if (owner == m_uid) return;
        bool added = !m_zdos.TryGetValue(id, out ZDO zdo);
        if (added) m_zdos[id] = zdo = new ZDO(id, owner);
        zdo.Deserialize(pkg);
        if (added) m_remotePlayers[id] = PlayerSpawner.Create(zdo.GetString("playerName"), zdo, false);
        if (m_isServer) Broadcast("ZDOData", pkg, rpc);
    }

    private void RPC_DestroyZDO(ZRpc rpc, ZDOID id)
    {
        DestroyZDO(id);
        if (m_isServer) Broadcast("DestroyZDO", id, rpc);
    }

    private void DestroyZDO(ZDOID id)
    {
        m_zdos.Remove(id);
        m_sentRevisions.Remove(id);
        if (m_remotePlayers.Remove(id, out Player player) && player != null) Destroy(player.gameObject);
    }

    // End of the join handshake, on both ends: the other side's uid, player name and character id. The server
    // answers with its own, the client's admin status, the ZDOs and the player list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_characterID = pkg.ReadZDOID();
        if (!m_isServer)
        {
            PeerReady?.Invoke(peer);
            return;
        }
        System.Console.WriteLine($"[ZNet] '{peer.m_playerName}' ({peer.m_socket.GetHostName()}) joined.");
        rpc.Invoke("PeerInfo", PeerInfoPackage());
        SendAdminStatus(peer);
        foreach (ZDO zdo in m_zdos.Values) rpc.Invoke("ZDOData", Serialize(zdo));
        UpdatePlayerList();
        PeerReady?.Invoke(peer);
    }
}

// Links a GameObject to its ZDO. Without a ZDO (the menu preview) it is not valid.
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    public void SetZDO(ZDO zdo) => m_zdo = zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}
