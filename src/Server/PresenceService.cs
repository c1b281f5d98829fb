using System;
using SocialSystem.Core;
using SocialSystem.Networking;

namespace SocialSystem.Server;

/// <summary>Turns "who is online" into the per-subject visibility rule.</summary>
internal sealed class PresenceService
{
    private readonly SessionRegistry _sessions;
    private readonly ServerMessenger _messenger;
    private readonly Func<ServerSession, ServerSession, bool> _canSee;

    public PresenceService(SessionRegistry sessions, ServerMessenger messenger, Func<ServerSession, ServerSession, bool> canSee)
    {
        _sessions = sessions;
        _messenger = messenger;
        _canSee = canSee;
    }

    /// <summary>Only Away and Invisible may be chosen; any other value falls back to Online.</summary>
    public static PresenceStatus SanitizeChosenStatus(int raw)
    {
        // Anything other than Away or Invisible becomes Online. A raw value of -3, for example,
        // yields Online.
        return raw switch
        {
            (int)PresenceStatus.Away or (int)PresenceStatus.Invisible => (PresenceStatus)raw,
            _ => PresenceStatus.Online
        };
    }

    public void SetStatus(ServerSession session, int rawStatus)
    {
        // Publish runs after the status is stored, so the frame sent carries the new status.
        session.Status = SanitizeChosenStatus(rawStatus);
        Publish(session);
        session.VitalsDirty = true;
    }

    public PresenceInfo VisiblePresence(ServerSession session)
    {
        // Invisible is reported as the same Offline value a disconnected player gets, so viewers
        // cannot tell the two apart.
        if (session.Status == PresenceStatus.Invisible)
            return PresenceInfo.Offline;

        // Without a world generator the biome is sent as 0.
        var biome = WorldGenerator.instance != null
            ? (int)WorldGenerator.instance.GetBiome(session.GetPosition())
            : 0;
        session.ReadProgression(out var rawLevel, out var rawPrestige);
        // Levels are clamped before sending: a raw -5 becomes -1, and a raw 250000 becomes 100000.
        return new PresenceInfo(
            session.Status,
            biome,
            SanitizeLevel(rawLevel),
            SanitizeLevel(rawPrestige),
            session.ReadAppearance());
    }

    public PresenceInfo PresenceOf(long playerId)
    {
        return _sessions.TryGetByPlayer(playerId, out var session) ? VisiblePresence(session) : PresenceInfo.Offline;
    }

    /// <summary>Whether <paramref name="viewer"/> may see <paramref name="subject"/>'s presence.</summary>
    public bool CanSee(ServerSession viewer, ServerSession subject) => _canSee(viewer, subject);

    /// <summary>Re-check every session; push a presence frame to those whose view actually changed.</summary>
    /// <remarks>Compares before sending to avoid resending an unchanged presence to every observer of the subject.</remarks>
    public void PublishChanges()
    {
        foreach (var session in _sessions.All)
            Publish(session, onlyIfChanged: true);
    }

    /// <summary>Send <paramref name="session"/>'s visible presence to everyone allowed to see it.</summary>
    public void Publish(ServerSession session, bool onlyIfChanged = false)
    {
        var presence = VisiblePresence(session);
        // The first publish compares against Offline, the initial PublishedPresence.
        if (onlyIfChanged && presence.Matches(session.PublishedPresence))
            return;

        // Stored even when no viewer is allowed to see it, so the next PublishChanges will not
        // resend an unchanged presence.
        session.PublishedPresence = presence;
        foreach (var viewer in _sessions.All)
        {
            // The subject never receives its own presence.
            if (viewer != session && CanSee(viewer, session))
                Send(viewer, session.PlayerId, presence);
        }
    }

    /// <summary>Tell everyone allowed to see <paramref name="session"/> that it is offline.</summary>
    public void PublishOffline(ServerSession session)
    {
        foreach (var viewer in _sessions.All)
        {
            // Visibility is evaluated now, so call this before relations with the leaving session
            // are removed, or former viewers get no Offline frame.
            if (CanSee(viewer, session))
                Send(viewer, session.PlayerId, PresenceInfo.Offline);
        }
    }

    /// <summary>Both directions of a pair at once.</summary>
    public void RefreshPair(long playerA, long playerB)
    {
        // Nothing is sent unless both players are connected.
        if (!_sessions.TryGetByPlayer(playerA, out var a) || !_sessions.TryGetByPlayer(playerB, out var b))
            return;

        // Offline is sent explicitly when the other side is hidden, so a previously shown presence
        // is replaced.
        Send(a, b.PlayerId, CanSee(a, b) ? VisiblePresence(b) : PresenceInfo.Offline);
        Send(b, a.PlayerId, CanSee(b, a) ? VisiblePresence(a) : PresenceInfo.Offline);
    }

    public void Send(ServerSession recipient, long playerId, PresenceInfo presence)
    {
        _messenger.Send(recipient, ServerOp.PresenceUpdate, pkg =>
        {
            // The frame starts with an entry count; this one always holds exactly one presence.
            pkg.Write(1);
            PackageCodec.WritePresence(pkg, playerId, presence);
        });
    }

    // Negative values become UnknownLevel; larger values are capped.
    private static int SanitizeLevel(int raw) => raw < 0 ? PresenceInfo.UnknownLevel : Math.Min(raw, 100000);
}
