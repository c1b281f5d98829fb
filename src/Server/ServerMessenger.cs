/*
 * Every outbound frame is a ZPackage whose first value is the ServerOp as an int. Send and Notice
 * address one session. SendToParty and NoticeParty loop over party members and skip any member
 * without a session in the registry.
 */
using SocialSystem.Core;
using SocialSystem.Networking;

namespace SocialSystem.Server;

/// <summary>Addressing for outbound frames: one session or one party.</summary>
internal sealed class ServerMessenger
{
    private readonly SessionRegistry _sessions;

    public ServerMessenger(SessionRegistry sessions)
    {
        _sessions = sessions;
    }

    public static ZPackage NewPackage(ServerOp op)
    {
        var pkg = new ZPackage();
        pkg.Write((int)op);
        return pkg;
    }

    public void Send(ServerSession session, ZPackage pkg) => SocialRpc.SendToClient(session, pkg);

    /// <summary>Build and send one frame to one session in one step.</summary>
    public void Send(ServerSession session, ServerOp op, System.Action<ZPackage> write = null)
    {
        var pkg = NewPackage(op);
        // The write callback is optional; when it is null, the frame carries only the op code.
        write?.Invoke(pkg);
        SocialRpc.SendToClient(session, pkg);
    }

    /// <summary>A catalog-keyed notice; the client looks the key up in its own language.</summary>
    public void Notice(ServerSession session, string key, params string[] args)
    {
        Send(session, ServerOp.Notice, pkg =>
        {
            // The layout is the key, the argument count, and then each argument. Null arguments
            // are written as empty strings, so the count always matches the number of values
            // written.
            pkg.Write(key);
            pkg.Write(args.Length);
            foreach (var a in args) pkg.Write(a ?? string.Empty);
        });
    }

    /// <summary>
    /// The same package instance is sent to every member who has a session.
    /// </summary>
    public void SendToParty(Party party, ZPackage pkg)
    {
        foreach (var member in party.Members)
        {
            if (_sessions.TryGetByPlayer(member.PlayerId, out var session))
                SocialRpc.SendToClient(session, pkg);
        }
    }

    /// <summary>
    /// Each member gets a separately built frame through Notice.
    /// </summary>
    public void NoticeParty(Party party, string key, params string[] args)
    {
        foreach (var member in party.Members)
        {
            if (_sessions.TryGetByPlayer(member.PlayerId, out var session))
            {
                Notice(session, key, args);
            }
        }
    }
}
