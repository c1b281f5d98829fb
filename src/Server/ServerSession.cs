using System;
using System.Collections.Generic;
using SocialSystem.Core;
using SocialSystem.Core.Guilds;
using SocialSystem.Integration;
using UnityEngine;

namespace SocialSystem.Server;

/// <summary>
/// One connected account: a ZNet peer plus its identity, that identity's standing, and the per-session
/// state (who is watched, last published presence, the flood budget).
/// </summary>
internal sealed class ServerSession
{
    private readonly Func<Vector3> _virtualPosition;
    private FloodGuard _messages;
    private FloodGuard _guildActions;

    public string PlatformId { get; set; } = string.Empty;
    /// <summary>
    /// Friendship needs both sides to watch each other; see IsMutualFriendOf.
    /// </summary>
    public HashSet<long> WatchedFriends { get; } = [];
    public PresenceStatus Status { get; set; } = PresenceStatus.Online;
    public InviteFilter InviteFilter { get; set; } = InviteFilter.Everyone;
    /// <summary>
    /// Starts at Offline, so the first publish always sends something unless the visible presence
    /// is Offline too.
    /// </summary>
    public PresenceInfo PublishedPresence { get; set; } = PresenceInfo.Offline;

    /// <summary>Progression reported for a virtual session, which has no character to read.</summary>
    public int VirtualLevel { get; set; } = PresenceInfo.UnknownLevel;
    public int VirtualPrestige { get; set; } = PresenceInfo.UnknownLevel;

    /// <summary>Appearance reported for a virtual session.</summary>
    public Appearance VirtualAppearance { get; set; } = Appearance.None;

    /// <summary>Time of the last contribution; negative infinity while there has been none.</summary>
    public float LastContributionAt { get; set; } = float.NegativeInfinity;

    /// <summary>Cached so a missing/corrupt ZDO does not clear a value that was correct a moment ago.</summary>
    private int _lastLevel = PresenceInfo.UnknownLevel;
    private int _lastPrestige = PresenceInfo.UnknownLevel;
    private Appearance _lastAppearance = Appearance.None;

    private ServerSession(long sessionId, SessionKind kind, ZNetPeer peer, CharacterRef character, Action<ZPackage> virtualReceiver, Func<Vector3> virtualPosition)
    {
        SessionId = sessionId;
        Kind = kind;
        Peer = peer;
        Character = character;
        VirtualReceiver = virtualReceiver;
        _virtualPosition = virtualPosition;
    }

    /// <summary>
    /// Only Remote sessions have a peer, and only Virtual sessions have a receiver and a position
    /// delegate.
    /// </summary>
    public static ServerSession Remote(long sessionId, ZNetPeer peer, CharacterRef character) => new(sessionId, SessionKind.Remote, peer, character, null, null);
    public static ServerSession Local(long sessionId, CharacterRef character) => new(sessionId, SessionKind.Local, null, character, null, null);
    public static ServerSession Virtual(long sessionId, CharacterRef character, Action<ZPackage> receiver, Func<Vector3> position) => new(sessionId, SessionKind.Virtual, null, character, receiver, position);

    public long SessionId { get; }
    public SessionKind Kind { get; }
    public ZNetPeer Peer { get; }
    public CharacterRef Character { get; }
    /// <summary>
    /// Taken from the character; the registry's player index relies on this value.
    /// </summary>
    public long PlayerId => Character.PlayerId;
    public Action<ZPackage> VirtualReceiver { get; }

    public bool IsMutualFriendOf(ServerSession other) => WatchedFriends.Contains(other.PlayerId) && other.WatchedFriends.Contains(PlayerId);

    public MemberVitals? PublishedVitals { get; set; }
    /// <summary>Set when this session's vitals need to be sent again.</summary>
    public bool VitalsDirty { get; set; }

    /// <summary>Vitals reported for a virtual session.</summary>
    public MemberVitals? VirtualVitals { get; set; }

    /// <summary>Flood budget for chat and whisper traffic; false once the player has used this window's allowance.</summary>
    public bool TryConsumeMessageBudget(float now, int maxMessages, float windowSeconds) => _messages.TryConsume(now, maxMessages, windowSeconds);

    /// <summary>Separate allowance for guild actions, so chat and guild actions do not share a budget.</summary>
    public bool TryConsumeGuildBudget(float now, int maxActions, float windowSeconds) => _guildActions.TryConsume(now, maxActions, windowSeconds);

    public Vector3 GetPosition()
    {
        // Local falls back to the origin when ZNet is missing, and Virtual does so when no
        // position delegate was given.
        return Kind switch
        {
            SessionKind.Remote => Peer.m_refPos,
            SessionKind.Local => ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero,
            _ => _virtualPosition?.Invoke() ?? Vector3.zero,
        };
    }

    /// <summary>The character ZDO the server reads progression from. Null for a virtual session.</summary>
    public ZDO GetCharacterZdo()
    {
        if (ZDOMan.instance == null)
            return null;

        // Virtual sessions have no character id, so they always get null.
        var characterId = Kind switch
        {
            SessionKind.Remote => Peer.m_characterID,
            SessionKind.Local => ZNet.instance != null ? ZNet.instance.m_characterID : ZDOID.None,
            _ => ZDOID.None,
        };
        return characterId.IsNone() ? null : ZDOMan.instance.GetZDO(characterId);
    }

    /// <summary>Read current progression; otherwise return the last known value rather than flickering back to "unknown".</summary>
    public void ReadProgression(out int level, out int prestige)
    {
        if (Kind == SessionKind.Virtual)
        {
            level = VirtualLevel;
            prestige = VirtualPrestige;
            return;
        }

        var character = GetCharacterZdo();
        // On a failed read the previous values stay; both remain -1 until the first successful
        // read.
        if (ProgressionZdo.TryRead(character, out var readLevel, out var readPrestige))
        {
            _lastLevel = readLevel;
            _lastPrestige = readPrestige;
        }
        level = _lastLevel;
        prestige = _lastPrestige;
    }

    /// <summary>The subject's cosmetic appearance, keeping the last good read. Virtual sessions use the provided value.</summary>
    public Appearance ReadAppearance()
    {
        if (Kind == SessionKind.Virtual)
        {
            return VirtualAppearance;
        }

        if (Appearance.TryRead(GetCharacterZdo(), out var read))
            _lastAppearance = read;
        return _lastAppearance;
    }

    /// <summary>The subject's current vitals, read from their character ZDO when possible. Virtual sessions use the provided value.</summary>
    public MemberVitals? ReadVitals()
    {
        if (Kind == SessionKind.Virtual)
        {
            return VirtualVitals;
        }

        var character = GetCharacterZdo();
        if (character == null)
            return null;

        var maximum = character.GetFloat(ZDOVars.s_maxHealth, 0f);
        // A missing or non-positive maximum means no usable vitals, so null is returned instead.
        if (maximum <= 0f)
            return null;

        // A missing health value defaults to the maximum, i.e. full health.
        var health = character.GetFloat(ZDOVars.s_health, maximum);
        return new MemberVitals(health, maximum, character.GetBool(ZDOVars.s_dead)).Sanitized();
    }
}
