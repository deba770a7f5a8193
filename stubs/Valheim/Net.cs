// Stand-in for Valheim (networking: ZNet, ZRpc, ISocket, ZNetPeer, ZNetView), not the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

// A connection to one other process. The TCP implementation comes with the network issue.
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

    public void Unregister(string method) => m_functions.Remove(method.GetStableHashCode());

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

// The other end of one connection, as ZNet sees it. Ready once its peer info (uid) has arrived.
public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public bool m_server;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
    }

    public static ZNet instance { get; private set; }

    private static bool s_startAsServer;
    private bool m_isServer;
    private long m_uid;
    private uint m_nextZdoId;
    private ZRpc m_serverRpc;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    private PlayerInfo? m_localPlayer;
    public SyncedList m_adminList;

    // Host hook: a listen server in this process (its own player plays on it).
    public static ZNet StartServer()
    {
        if (instance != null) return instance;
        s_startAsServer = true;
        var go = new GameObject("_ZNet");
        ZNet net = go.AddComponent<ZNet>();
        if (instance == null) instance = net;
        return instance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_isServer = s_startAsServer;
        m_uid = System.Random.Shared.NextInt64(1, int.MaxValue);
        m_nextZdoId = 0;
        m_adminList = new SyncedList(Path.Combine(PlayerProfile.SaveFolder, "adminlist.txt"), "List admin players ID  ONE per line");
    }

    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_socket?.Close();
        m_peers.Clear();
        m_serverRpc?.GetSocket()?.Close();
        if (instance == this) instance = null;
    }

    private void Update()
    {
        m_serverRpc?.Update();
        foreach (ZNetPeer peer in m_peers.ToArray()) peer.m_rpc.Update();
        if (m_peers.RemoveAll(p => !p.m_rpc.IsConnected()) > 0) UpdatePlayerList();
    }

    public bool IsServer() => m_isServer;
    public long GetUID() => m_uid;
    public ZRpc GetServerRPC() => m_isServer ? null : m_serverRpc;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(ZRpc rpc) => rpc == null ? null : m_peers.Find(p => p.m_rpc == rpc);
    public List<PlayerInfo> GetPlayerList() => m_players;
    public bool ListContainsId(SyncedList list, string id) => list != null && list.Contains(id);
    public bool HardSaveBlock() => false;

    public ZDO CreateZDO() => new ZDO(new ZDOID(m_uid, ++m_nextZdoId), m_uid);

    // Host hook, called by the game when the local player spawns (null name clears it).
    public void SetLocalPlayer(string name, ZDOID id)
    {
        m_localPlayer = string.IsNullOrEmpty(name) ? (PlayerInfo?)null : new PlayerInfo { m_name = name, m_host = "", m_characterID = id };
        UpdatePlayerList();
    }

    private void UpdatePlayerList()
    {
        m_players.Clear();
        if (m_localPlayer.HasValue) m_players.Add(m_localPlayer.Value);
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady()) m_players.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = peer.m_socket.GetHostName(), m_characterID = peer.m_characterID });
    }

    // End of the join handshake: the peer's uid, player name and character id.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_characterID = pkg.ReadZDOID();
        UpdatePlayerList();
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
