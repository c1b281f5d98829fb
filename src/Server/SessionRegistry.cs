using System;
using System.Collections.Generic;

namespace SocialSystem.Server;

/// <summary>The connected accounts, indexed by both connection and account.</summary>
internal sealed class SessionRegistry
{
    /// <summary>
    /// Both maps must stay in step, which is why Add, Remove and Clear touch both; Remove leaves a
    /// player entry that is not its session's. All is a live view, so sessions must not be added
    /// or removed while it is being enumerated.
    /// </summary>
    private readonly Dictionary<long, ServerSession> _bySessionId = new();
    private readonly Dictionary<long, ServerSession> _byPlayerId = new();

    /// <summary>Every live session, for service-side iteration without a pre-snapshotted array.</summary>
    public Dictionary<long, ServerSession>.ValueCollection All => _bySessionId.Values;

    public bool TryGetBySession(long sessionId, out ServerSession session) => _bySessionId.TryGetValue(sessionId, out session);
    public bool TryGetByPlayer(long playerId, out ServerSession session) => _byPlayerId.TryGetValue(playerId, out session);

    /// <summary>Whether the account is currently connected.</summary>
    public bool IsConnected(long playerId) => _byPlayerId.ContainsKey(playerId);

    public void Add(ServerSession session)
    {
        // The indexer overwrites rather than throws, so adding the same session again does no
        // harm.
        _bySessionId[session.SessionId] = session;
        _byPlayerId[session.PlayerId] = session;
    }

    public void Remove(ServerSession session)
    {
        _bySessionId.Remove(session.SessionId);
        // Only this session's own entry: a newer session of the same player stays findable.
        if (_byPlayerId.TryGetValue(session.PlayerId, out var current) && current == session)
            _byPlayerId.Remove(session.PlayerId);
    }

    /// <summary>Whether a connected session's character has this name, ignoring case.</summary>
    public bool IsNameOnline(string name)
    {
        // A linear scan over every session, because there is no name index.
        foreach (var session in _bySessionId.Values)
        {
            if (string.Equals(session.Character.Name, name, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public void Clear()
    {
        _bySessionId.Clear();
        _byPlayerId.Clear();
    }
}
