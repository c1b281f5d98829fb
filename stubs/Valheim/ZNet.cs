// Stand-in for Valheim's networking: ZNet (the session: a listen server in this process, or a client),
// ZNetPeer, ZRpc (named remote calls whose arguments travel as ZPackage bytes), the socket seam
// (ISocket, with an in-process pair instead of a network), World (the loaded world's name, uid and
// seed, kept in a .fwl file under the save folder) and the bits of Utils/FileHelpers/Splatform the
// plug-in reads. No real sockets are opened.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Session state lives in statics: SetServer picks the role and world before the ZNet component
/// wakes, and Awake then makes this process's uid (forced odd by the | 1, so it is never zero), the
/// ZDOMan and, on a server, the admin list and the world. Connect wraps a socket end in a peer and
/// registers its RPC handlers at once; a client then sends PeerInfo and the server answers with its
/// own. Each Update pumps every peer's ZRpc, then a server rebuilds its player list and sends it
/// once a second, while a client sends its reference position every frame.
/// </summary>
public enum OnlineBackendType { None, Steamworks, PlayFab, CustomSocket }

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    string GetHostName();
    void Close();
}

/// <summary>One end of an in-process connection; what one end sends the other receives.</summary>
public sealed class InProcessSocket : ISocket
{
    private readonly Queue<ZPackage> m_inbox = new Queue<ZPackage>();
    private readonly string m_remoteHost;
    private InProcessSocket m_other;

    private InProcessSocket(string remoteHost) { m_remoteHost = remoteHost; }

    /// <summary>Two linked ends: <paramref name="hostA"/> is the host name end A's owner has, seen from end B.</summary>
    public static (InProcessSocket a, InProcessSocket b) CreatePair(string hostA, string hostB)
    {
        var a = new InProcessSocket(hostB);
        var b = new InProcessSocket(hostA);
        a.m_other = b;
        b.m_other = a;
        return (a, b);
    }

    public bool IsConnected() => m_other != null;
    public void Send(ZPackage pkg) { if (m_other != null) m_other.m_inbox.Enqueue(new ZPackage(pkg.GetArray())); }
    public ZPackage Recv() => m_inbox.Count > 0 ? m_inbox.Dequeue() : null;
    public string GetHostName() => m_remoteHost;
    public void Close()
    {
        if (m_other != null) m_other.m_other = null;
        m_other = null;
    }
}

/// <summary>Remote calls over a socket: Invoke writes the method's hash and arguments, Update runs the
/// handlers of what arrived.</summary>
public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc);
    public void Register<T>(string name, Action<ZRpc, T> f)
        => m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)ReadArg(pkg, typeof(T)));
    public void Register<T, U>(string name, Action<ZRpc, T, U> f)
        => m_functions[name.GetStableHashCode()] = (rpc, pkg) =>
        {
            var t = (T)ReadArg(pkg, typeof(T));
            f(rpc, t, (U)ReadArg(pkg, typeof(U)));
        };

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object p in parameters) WriteArg(pkg, p);
        m_socket.Send(pkg);
    }

    /// <summary>Runs the handler of every package received since the last call; unknown methods are dropped.</summary>
    public void Update()
    {
        if (m_socket == null) return;
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
        {
            if (m_functions.TryGetValue(pkg.ReadInt(), out var f)) f(this, pkg);
        }
    }

    private static void WriteArg(ZPackage pkg, object p)
    {
        switch (p)
        {
            case ZPackage v: pkg.Write(v); break;
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case ulong v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            default: throw new ArgumentException("ZRpc cannot send a " + (p?.GetType().Name ?? "null"));
        }
    }

    private static object ReadArg(ZPackage pkg, Type t)
    {
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        throw new ArgumentException("ZRpc cannot receive a " + t.Name);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public string m_playerName = string.Empty;
    public Vector3 m_refPos;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    /// <summary>True once the peer has introduced itself (its uid is known).</summary>
    public bool IsReady() => m_uid != 0;
}

/// <summary>A world: its name, seed and uid, kept in worlds_local/&lt;name&gt;.fwl under the save folder.</summary>
public class World
{
    public string m_name;
    public string m_seedName;
    public int m_seed;
    public long m_uid;

    public World(string name, string seedName)
    {
        m_name = name;
        m_seedName = seedName;
        m_seed = seedName.GetStableHashCode();
        m_uid = ((long)m_seed << 32) ^ DateTime.UtcNow.Ticks;
    }

    public string GetMetaPath() => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds_local", m_name + ".fwl");

    /// <summary>Loads the world of that name from its file, or makes a new one with a random seed.</summary>
    public static World GetCreateWorld(string name)
    {
        var world = new World(name, Guid.NewGuid().ToString("N").Substring(0, 10));
        string path = world.GetMetaPath();
        if (File.Exists(path))
        {
            var pkg = new ZPackage(File.ReadAllBytes(path));
            world.m_name = pkg.ReadString();
            world.m_seedName = pkg.ReadString();
            world.m_seed = pkg.ReadInt();
            world.m_uid = pkg.ReadLong();
        }
        return world;
    }

    public void SaveWorldMetaData()
    {
        var pkg = new ZPackage();
        pkg.Write(m_name);
        pkg.Write(m_seedName);
        pkg.Write(m_seed);
        pkg.Write(m_uid);
        string path = GetMetaPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, pkg.GetArray());
    }
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;
    /// <summary>Raised by Save on the server before the world is written.</summary>
    public static event Action WorldSaveStarted;
    /// <summary>Raised for every new connection once its RPCs are registered, and when one closes.</summary>
    public static event Action<ZNetPeer> PeerConnected;
    public static event Action<ZNetPeer> PeerDisconnected;

    private static bool s_isServer = true;
    private static bool s_isDedicated;
    private static World s_world;
    private static long s_uid;

    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public List<string> m_adminList = new List<string>();
    public ZDOID m_characterID = ZDOID.None;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private Vector3 m_referencePosition;
    private bool m_publicReferencePosition = true;
    private float m_playerListTimer;
    /// <summary>Players in the world whose session has no connection here (Game.SpawnRemotePlayer), with their map choice.</summary>
    private readonly Dictionary<Player, bool> m_remotePlayers = new Dictionary<Player, bool>();

    /// <summary>Chooses the role of the next ZNet: server (listen or dedicated) with its world, or client.</summary>
    public static void SetServer(bool server, bool dedicated, World world)
    {
        s_isServer = server;
        s_isDedicated = server && dedicated;
        s_world = server ? world : null;
    }

    private void Awake()
    {
        instance = this;
        s_uid = Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0)) | 1;
        new ZDOMan(s_uid);
        if (s_isServer)
        {
            LoadAdminList();
            ServerLoadWorld();
        }
    }

    private void OnDestroy()
    {
        foreach (var peer in m_peers.ToArray()) Disconnect(peer);
        if (instance == this) instance = null;
        ZDOMan.instance = null;
    }

    public static long GetUID() => s_uid;
    public bool IsServer() => s_isServer;
    public static World GetWorldIfIsHost() => s_isServer ? s_world : null;

    /// <summary>Loads the chosen world's data (its .fwl) and sets up world generation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerLoadWorld()
    {
        if (s_world == null) s_world = World.GetCreateWorld("Dedicated");
        if (!File.Exists(s_world.GetMetaPath())) s_world.SaveWorldMetaData();
        WorldGenerator.Initialize(s_world);
        GameLog.Line("ZNet", $"Loaded world {s_world.m_name} (uid {s_world.m_uid})");
    }

    private void LoadAdminList()
    {
        string path = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "adminlist.txt");
        if (!File.Exists(path)) return;
        foreach (string line in File.ReadAllLines(path))
        {
            string id = line.Trim();
            if (id.Length > 0 && !id.StartsWith("//")) m_adminList.Add(id);
        }
    }

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    /// <summary>Saves the world (server only), raising WorldSaveStarted first.</summary>
    public void Save(bool sync = false)
    {
        // In this stub Save writes only the .fwl metadata and ignores sync, whereas Valheim's own
        // Save also writes the world's objects to the world's .db file.
        if (!s_isServer || s_world == null) return;
        WorldSaveStarted?.Invoke();
        s_world.SaveWorldMetaData();
        GameLog.Line("ZNet", "World saved");
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_worldsaved");
    }

    // ---- connections ----

    /// <summary>Attaches a connection (an in-process socket end) as a new peer.</summary>
    public ZNetPeer Connect(ISocket socket)
    {
        var peer = new ZNetPeer(socket, !s_isServer);
        OnNewConnection(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        if (s_isServer)
        {
            peer.m_rpc.Register<Vector3, bool>("RefPos", RPC_RefPos);
            peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
        }
        else
        {
            peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
            SendPeerInfo(peer);
        }
        PeerConnected?.Invoke(peer);
    }

    private void SendPeerInfo(ZNetPeer peer)
    {
        var pkg = new ZPackage();
        pkg.Write(s_uid);
        pkg.Write(s_isServer ? s_world?.m_name ?? string.Empty : Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : string.Empty);
        peer.m_rpc.Invoke("PeerInfo", pkg);
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        string name = pkg.ReadString();
        if (s_isServer)
        {
            peer.m_playerName = name;
            SendPeerInfo(peer);
            GameLog.Line("ZNet", $"{name} connected from {peer.m_socket.GetHostName()}");
        }
        else
        {
            GameLog.Line("ZNet", $"Connected to world {name}");
            if (!m_characterID.IsNone()) peer.m_rpc.Invoke("CharacterID", m_characterID);
        }
    }

    private void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) Disconnect(peer);
    }

    private void RPC_RefPos(ZRpc rpc, Vector3 pos, bool publicRefPos)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_refPos = pos;
        peer.m_publicRefPos = publicRefPos;
    }

    private void RPC_CharacterID(ZRpc rpc, ZDOID id)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) peer.m_characterID = id;
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        m_players.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            m_players.Add(new PlayerInfo
            {
                m_name = pkg.ReadString(),
                m_host = pkg.ReadString(),
                m_characterID = pkg.ReadZDOID(),
                m_publicPosition = pkg.ReadBool(),
                m_position = pkg.ReadVector3(),
            });
        }
    }

    /// <summary>Closes a connection and forgets its peer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (peer == null || !m_peers.Remove(peer)) return;
        if (peer.m_socket.IsConnected()) peer.m_rpc.Invoke("Disconnect");
        peer.m_socket.Close();
        PeerDisconnected?.Invoke(peer);
        GameLog.Line("ZNet", peer.m_server ? "Disconnected from the server" : $"{peer.m_playerName} disconnected");
    }

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public ZNetPeer GetServerPeer() => s_isServer ? null : m_peers.Find(p => p.m_server);

    // ---- players and reference position ----

    public List<PlayerInfo> GetPlayerList() => m_players;

    /// <summary>Fills the list with the other players who show their position on the map.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetOtherPublicPlayers(List<PlayerInfo> playerList)
    {
        foreach (PlayerInfo info in m_players)
        {
            if (info.m_publicPosition && !info.m_characterID.IsNone() && info.m_characterID.UserID != s_uid)
                playerList.Add(info);
        }
    }

    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
        if (!s_isServer) GetServerPeer()?.m_rpc.Invoke("CharacterID", id);
    }

    public Vector3 GetReferencePosition() => m_referencePosition;
    public bool IsReferencePositionPublic() => m_publicReferencePosition;
    public void SetPublicReferencePosition(bool pub) => m_publicReferencePosition = pub;

    private void Update()
    {
        if (Player.m_localPlayer != null) m_referencePosition = Player.m_localPlayer.transform.position;
        foreach (var peer in m_peers.ToArray()) peer.m_rpc.Update();
        if (s_isServer)
        {
            UpdatePlayerList();
            m_playerListTimer += Time.deltaTime;
            if (m_playerListTimer >= 1f)
            {
                m_playerListTimer = 0f;
                SendPlayerList();
            }
        }
        else
        {
            GetServerPeer()?.m_rpc.Invoke("RefPos", m_referencePosition, m_publicReferencePosition);
        }
    }

    private void UpdatePlayerList()
    {
        m_players.Clear();
        if (!s_isDedicated && Game.instance != null && Player.m_localPlayer != null)
        {
            m_players.Add(new PlayerInfo
            {
                m_name = Game.instance.GetPlayerProfile().GetName(),
                m_host = Splatform.PlatformManager.DistributionPlatform?.LocalUser?.PlatformUserID.ToString() ?? string.Empty,
                m_characterID = m_characterID,
                m_publicPosition = m_publicReferencePosition,
                m_position = m_referencePosition,
            });
        }
        foreach (var peer in m_peers)
        {
            if (!peer.IsReady() || peer.m_characterID.IsNone()) continue;
            m_players.Add(new PlayerInfo
            {
                m_name = peer.m_playerName,
                m_host = peer.m_socket.GetHostName(),
                m_characterID = peer.m_characterID,
                m_publicPosition = peer.m_publicRefPos,
                m_position = peer.m_refPos,
            });
        }
        foreach (var pair in new List<KeyValuePair<Player, bool>>(m_remotePlayers))
        {
            if (pair.Key == null) { m_remotePlayers.Remove(pair.Key); continue; }
            m_players.Add(new PlayerInfo
            {
                m_name = pair.Key.GetPlayerName(),
                m_host = string.Empty,
                m_characterID = pair.Key.m_nview.GetZDO().m_uid,
                m_publicPosition = pair.Value,
                m_position = pair.Key.transform.position,
            });
        }
    }

    /// <summary>Lists a player whose session has no connection here; publicPosition is their map choice.</summary>
    public void SetRemotePlayer(Player player, bool publicPosition) => m_remotePlayers[player] = publicPosition;

    private void SendPlayerList()
    {
        if (m_peers.Count == 0) return;
        var pkg = new ZPackage();
        pkg.Write(m_players.Count);
        foreach (var info in m_players)
        {
            pkg.Write(info.m_name ?? string.Empty);
            pkg.Write(info.m_host ?? string.Empty);
            pkg.Write(info.m_characterID);
            pkg.Write(info.m_publicPosition);
            // A private position is not handed out.
            pkg.Write(info.m_publicPosition ? info.m_position : Vector3.zero);
        }
        foreach (var peer in m_peers)
            if (peer.IsReady()) peer.m_rpc.Invoke("PlayerList", pkg);
    }
}

public static class FileHelpers
{
    public enum FileSource { Local, Cloud }
}

public static class Utils
{
    private static string s_saveDataPath = Path.Combine(Path.GetTempPath(), "valheim-host");

    /// <summary>The folder saves go to (characters, worlds, mods' data); the host points it at its own folder.</summary>
    public static void SetSaveDataPath(string path) => s_saveDataPath = path;
    /// <summary>
    /// The source argument is ignored in this stub, so Local and Cloud give the same folder, unlike
    /// Valheim, which returns a different folder for cloud saves.
    /// </summary>
    public static string GetSaveDataPath(FileHelpers.FileSource source) => s_saveDataPath;

    public static Transform GetBoneTransform(Animator animator, HumanBodyBones bone)
        => animator != null ? animator.GetBoneTransform(bone) : null;
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every machine and run (FNV-1a over the UTF-16 chars).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The hash produced here differs from the one Valheim's own GetStableHashCode gives
            // for the same string, so values hashed in this stub do not match the game's.
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

namespace Splatform
{
    public sealed class Platform
    {
        public readonly string m_name;
        public Platform(string name) { m_name = name ?? string.Empty; }
        public override string ToString() => m_name;
    }

    /// <summary>A user on a platform, written "Platform_id" ("Steam_7656..."); a bare id has no platform.</summary>
    public readonly struct PlatformUserID
    {
        public readonly Platform m_platform;
        public readonly string m_userID;

        public PlatformUserID(Platform platform, string userID)
        {
            m_platform = platform;
            m_userID = userID ?? string.Empty;
        }

        public PlatformUserID(string platformAndUserID)
        {
            string text = platformAndUserID ?? string.Empty;
            int split = text.IndexOf('_');
            m_platform = split > 0 ? new Platform(text.Substring(0, split)) : null;
            m_userID = split > 0 ? text.Substring(split + 1) : text;
        }

        public override string ToString() => m_platform != null ? m_platform + "_" + m_userID : m_userID;
    }

    public sealed class LocalUser
    {
        public PlatformUserID PlatformUserID { get; }
        public LocalUser(PlatformUserID id) { PlatformUserID = id; }
    }

    public sealed class DistributionPlatform
    {
        public Platform Platform { get; }
        public LocalUser LocalUser { get; }

        public DistributionPlatform(Platform platform, string userID)
        {
            Platform = platform;
            LocalUser = new LocalUser(new PlatformUserID(platform, userID));
        }
    }

    public static class PlatformManager
    {
        /// <summary>The store the game was started from, with the signed-in user; set by the host.</summary>
        public static DistributionPlatform DistributionPlatform { get; set; }
    }
}
