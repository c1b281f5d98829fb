#nullable enable
using System;
using System.Collections.Generic;
using SocialSystem.Client;
using SocialSystem.Server;
using UnityEngine;

namespace SocialSystem.Networking;

/// <summary>
/// Transport. Wire access and handler dispatch live only here. The rest of the mod
/// sees packages crossing two seams — the client receives on <see cref="SocialClient"/>,
/// the server on <see cref="SocialServer"/> — and no network objects at all, so loopback
/// is a different pipe, not different logic.
/// </summary>
internal static class SocialRpc
{
    /// <summary>
    /// Both ends register and invoke by these exact strings, so a rename must happen on both sides
    /// at once.
    /// </summary>
    const string ClientToServer = "SocialSystem_C2S";
    const string ServerToClient = "SocialSystem_S2C";

    /// <summary>
    /// Loopback queues hold copies taken at send time, so a caller that reuses its package
    /// afterwards changes nothing that is delivered.
    /// </summary>
    static readonly Queue<(long Uid, ZPackage Pkg)> LoopbackToServer = new();
    static readonly Queue<ZPackage> LoopbackToClient = new();
    /// <summary>Deliveries owed to a <see cref="SessionKind.Virtual"/> service.</summary>
    static readonly Queue<(ServerSession Session, ZPackage Pkg)> LoopbackToVirtual = new();

    /// <summary>Hook both handlers once per connection — dedicated client or server.</summary>
    public static void RegisterOn(ZNetPeer? peer)
    {
        if (ZNet.instance == null || peer?.m_rpc == null) return;
        // A server listens only for client-to-server traffic, and a client only for
        // server-to-client traffic.
        if (ZNet.instance.IsServer()) peer.m_rpc.Register<ZPackage>(ClientToServer, OnClientToServer);
        else peer.m_rpc.Register<ZPackage>(ServerToClient, OnServerToClient);
    }

    /// <summary>
    /// Single player is a local server, so this path serves it; only the destination
    /// differs. Without a ready server peer nothing is sent.
    /// </summary>
    public static void SendToServer(ZPackage pkg)
    {
        var net = ZNet.instance;
        if (net == null) return;

        if (net.IsServer())
        {
            // The package is sent as this machine's own uid. The server then receives it with a
            // null peer.
            LoopbackToServer.Enqueue((ZNet.GetUID(), Copy(pkg)));
            return;
        }

        var peer = net.GetServerPeer();
        // Until the server peer is ready, packages are dropped, not queued.
        if (peer != null && peer.IsReady())
            peer.m_rpc.Invoke(ClientToServer, pkg);
    }

    /// <summary>A sender without an RPC posing as its player.</summary>
    public static void SendToServerAs(long sessionId, ZPackage pkg)
        => LoopbackToServer.Enqueue((sessionId, Copy(pkg)));

    public static void SendToClient(ServerSession session, ZPackage pkg)
    {
        switch (session.Kind)
        {
            case SessionKind.Local:
                LoopbackToClient.Enqueue(Copy(pkg));
                break;
            case SessionKind.Virtual:
                LoopbackToVirtual.Enqueue((session, Copy(pkg)));
                break;
            default:
                // A remote peer that is not ready loses the package.
                if (session.Peer.IsReady()) session.Peer.m_rpc.Invoke(ServerToClient, pkg);
                break;
        }
    }

    /// <summary>
    /// Delivers everything loopback owes. Harmless with an empty queue; anything queued
    /// during the pass surfaces on the next call.
    /// </summary>
    public static void FlushLoopback()
    {
        // With no network instance, pending loopback is thrown away rather than delivered.
        if (ZNet.instance == null) { ClearLoopback(); return; }

        // Counting down from the length taken at the start keeps a handler that replies to itself
        // from looping within one flush.
        for (int n = LoopbackToServer.Count; n > 0; n--)
        {
            var (uid, pkg) = LoopbackToServer.Dequeue();
            SocialServer.Instance.Handle(uid, null, pkg);
        }
        for (int n = LoopbackToClient.Count; n > 0; n--)
            SocialClient.Instance.Handle(LoopbackToClient.Dequeue());
        for (int n = LoopbackToVirtual.Count; n > 0; n--)
        {
            var (session, pkg) = LoopbackToVirtual.Dequeue();
            // A virtual session with no receiver drops what it was owed.
            session.VirtualReceiver?.Invoke(pkg);
        }
    }

    /// <summary>Used when loopback can no longer exist; stale bytes must not cross worlds.</summary>
    public static void ClearLoopback()
    {
        LoopbackToServer.Clear();
        LoopbackToClient.Clear();
        LoopbackToVirtual.Clear();
    }

    static void OnClientToServer(ZRpc rpc, ZPackage pkg)
    {
        var peer = ZNet.instance != null ? ZNet.instance.GetPeer(rpc) : null;
        // Packages from an unknown or not-yet-ready peer are ignored.
        if (peer == null || !peer.IsReady()) return;
        SocialServer.Instance.Handle(peer.m_uid, peer, pkg);
    }

    static void OnServerToClient(ZRpc rpc, ZPackage pkg) => SocialClient.Instance.Handle(pkg);

    static ZPackage Copy(ZPackage pkg) => new ZPackage(pkg.GetArray());
}
