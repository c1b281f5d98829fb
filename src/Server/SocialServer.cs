/*
 * Receives each social request on the hosting side. A Hello turns into a session, and every other
 * op is routed to one of several services that share one session registry and one messenger. The
 * services are built once and are linked through delegates and one event. Sessions from remote
 * peers, the local host and virtual characters all enter through Bind. Tick handles per-frame
 * expiry, vitals sync every quarter second, and guild, persistence, presence and position work
 * once a second. EndSession, OnShutdown and Clear are the teardown calls used by the ZNet and
 * shutdown hooks.
 */
using System.Collections.Generic;
using SocialSystem.Core;
using SocialSystem.Networking;
using UnityEngine;

namespace SocialSystem.Server
{
    /// <summary>Runs where the world is hosted. Holds the authoritative social state and dispatches
    /// the requests that clients send.</summary>
    internal sealed class SocialServer
    {
        /// <summary>
        /// A single shared instance for the whole process. Shutdown resets its state through
        /// OnShutdown and Clear instead of replacing it.
        /// </summary>
        public static readonly SocialServer Instance = new();

        private SocialServer()
        {
            // _sessions is usable here because field initializers run before the constructor body.
            _messenger = new ServerMessenger(_sessions);
            _guilds = new GuildService(_sessions, _messenger, ResolveByName);
            // The lambda reads _parties when it is called, not now. It works even though _parties
            // is only assigned a few lines below.
            _relations = new RelationService(_guilds, (playerA, playerB) => _parties.AreInSameParty(playerA, playerB));
            // Presence is filtered by RelationService.CanSee, so what one player sees of another
            // depends on guild and party relations.
            _presence = new PresenceService(_sessions, _messenger, _relations.CanSee);
            _readyChecks = new ReadyCheckService(_sessions, _messenger);
            _parties = new PartyService(_sessions, _messenger, _presence, _readyChecks, _relations);
            _friends = new FriendService(_sessions, _messenger, _presence);
            _chat = new ChatService(_sessions, _messenger, _parties, _guilds, _relations);
            // A change in a guild relation makes presence refresh that pair of players.
            _guilds.RelationChanged += _presence.RefreshPair;
            _partySync = new PartySyncService(_sessions, _messenger, _parties);
        }

        private readonly SessionRegistry _sessions = new();
        private readonly ServerMessenger _messenger;
        private readonly PresenceService _presence;
        private readonly ReadyCheckService _readyChecks;
        private readonly PartyService _parties;
        private readonly FriendService _friends;
        private readonly ChatService _chat;
        private readonly PartySyncService _partySync;
        private readonly GuildService _guilds;
        private readonly RelationService _relations;
        /// <summary>
        /// These timers accumulate deltaTime. They reset to 0 rather than subtracting the interval,
        /// so any overshoot is dropped: 0.26 s of accumulated vitals time resets to 0, not to 0.01.
        /// </summary>
        private float _syncTimer;
        private float _vitalsTimer;
        private const float SyncInterval = 1f;
        private const float VitalsSyncInterval = 0.25f;

        /// <summary>
        /// peer is null for the local host. A packet whose op can't even be read is dropped without
        /// a log entry.
        /// </summary>
        public void Handle(long sessionId, ZNetPeer? peer, ZPackage pkg)
        {
            ClientOp op;
            // The int is cast without checking it against the enum. An unknown value reaches
            // Dispatch, matches no case there, and is ignored.
            try { op = (ClientOp)pkg.ReadInt(); }
            catch (System.Exception) { return; }

            try
            {
                // Hello is the only op accepted before a session exists.
                if (op == ClientOp.Hello)
                {
                    OnHello(sessionId, peer, pkg);
                    return;
                }

                // Any other op from a session id that has not completed Hello is silently dropped.
                if (!_sessions.TryGetBySession(sessionId, out var session)) return;
                Dispatch(session!, op, pkg);
            }
            catch (System.Exception ex)
            {
                // Reads that run past the end of a short packet throw and end up here. A single
                // bad request is logged and the rest of the server keeps running.
                Plugin.Log.LogWarning($"Ignored malformed social request {op} from session {sessionId}: {ex.Message}");
            }
        }

        /// <summary>Called from the <c>ZNet</c> disconnect hook while the peer is still present.</summary>
        public void EndSession(long sessionId)
        {
            // An unknown session id is a no-op, so calling this twice for the same peer does
            // nothing the second time.
            if (!_sessions.TryGetBySession(sessionId, out var session)) return;

            // The registry entry is removed first. Each service then receives the removed session
            // object directly.
            _sessions.Remove(session);
            _friends.ForgetRequestsOf(session.PlayerId);
            _parties.OnDisconnected(session);
            _presence.PublishOffline(session);
            _guilds.OnDisconnected(session);
        }

        public void OnWorldSave()
        {
            // Called on world save; OnShutdown makes the same call.
            _guilds.TouchOnlineMembers();
        }

        public void OnShutdown()
        {
            // GameShutdownPatch calls this before GuildPersistence.Unload and Clear.
            _guilds.TouchOnlineMembers();
        }

        /// <summary>Forgets all server state (used when a server world unloads).</summary>
        public void Clear()
        {
            // Guild, presence, chat and relation services are not reset here. The shutdown
            // sequence unloads guild persistence separately.
            _sessions.Clear();
            _friends.Clear();
            _parties.Clear();
            _readyChecks.Clear();
            _syncTimer = 0;
            _vitalsTimer = 0;
        }

        /// <summary>
        /// Invite and ready-check expiry is checked on every call. Vitals are synced every 0.25 s.
        /// Everything after the early return runs at most once per second; at 60 frames per second
        /// that is roughly every 60 calls.
        /// </summary>
        public void Tick(float deltaTime)
        {
            _parties.PruneExpiredInvites();
            _readyChecks.ExpireDue();
            _vitalsTimer += deltaTime;
            if (_vitalsTimer >= VitalsSyncInterval)
            {
                _vitalsTimer = 0;
                _partySync.SyncVitals();
            }

            _syncTimer += deltaTime;
            if (_syncTimer < SyncInterval) return;
            _syncTimer = 0;

            _guilds.Tick();
            // Time.time is passed so GuildPersistence can decide for itself whether a save is due.
            GuildPersistence.SaveIfDue(Time.time);
            _parties.PruneInviteCooldowns();
            _parties.ExpireReservations();
            _presence.PublishChanges();
            // Positions are shared only when the config option is on, whereas vitals are synced
            // regardless.
            if (SocialConfig.SharePartyPositions)
                _partySync.SyncPositions();
        }

        /// <summary>
        /// Each case reads exactly the fields its op carries, in the order the client writes them.
        /// Op values with no case fall through and are ignored.
        /// </summary>
        private void Dispatch(ServerSession session, ClientOp op, ZPackage pkg)
        {
            switch (op)
            {
                case ClientOp.SetPresence:
                    _presence.SetStatus(session, pkg.ReadInt());
                    break;

                case ClientOp.WatchFriends:
                    _friends.OnWatchFriends(session, pkg);
                    break;

                case ClientOp.FriendRequest:
                    // On failure, name resolution has already sent the requester a notice, so
                    // nothing more is done here.
                    if (TryResolveByName(session, pkg.ReadString(), out var friendTarget))
                        _friends.OnRequest(session, friendTarget!);
                    break;

                case ClientOp.FriendRespond:
                {
                    var requesterId = pkg.ReadLong();
                    var accept = pkg.ReadBool();
                    _friends.OnRespond(session, requesterId, accept);
                    break;
                }

                case ClientOp.FriendRemove:
                    _friends.OnRemove(session, pkg.ReadLong());
                    break;

                case ClientOp.PartyInviteByName:
                    if (TryResolveByName(session, pkg.ReadString(), out var partyTarget))
                        _parties.OnInvite(session, partyTarget!);
                    break;

                case ClientOp.PartyInviteById:
                    if (TryResolveById(session, pkg.ReadLong(), out var target))
                        _parties.OnInvite(session, target!);
                    break;

                case ClientOp.PartyRespond:
                {
                    var inviterId = pkg.ReadLong();
                    var accept = pkg.ReadBool();
                    _parties.OnRespond(session, inviterId, accept);
                    break;
                }

                case ClientOp.PartyLeave:
                    _parties.OnLeave(session);
                    break;

                case ClientOp.PartyKick:
                    _parties.OnKick(session, pkg.ReadLong());
                    break;

                case ClientOp.PartyPromote:
                    _parties.OnPromote(session, pkg.ReadLong());
                    break;

                case ClientOp.DirectMessage:
                {
                    var recipient = pkg.ReadLong();
                    var text = pkg.ReadString();
                    _chat.OnDirectMessage(session, recipient, text);
                    break;
                }

                case ClientOp.PartyChat:
                    _chat.OnPartyChat(session, pkg.ReadString());
                    break;

                case ClientOp.SetInviteFilter:
                    // The raw int is sanitized before it is stored on the session.
                    session.InviteFilter = PartyService.SanitizeInviteFilter(pkg.ReadInt());
                    break;

                case ClientOp.ReadyCheckStart:
                    // The party is looked up from the requester's own player id, so a client can
                    // only start a check for its own party.
                    _readyChecks.Start(session, _parties.GetParty(session.PlayerId));
                    break;

                case ClientOp.ReadyCheckRespond:
                {
                    var id = pkg.ReadInt();
                    var ready = pkg.ReadBool();
                    _readyChecks.Respond(session, _parties.GetParty(session.PlayerId), id, ready);
                    break;
                }

                case ClientOp.GuildChat:
                    _chat.OnGuildChat(session, pkg.ReadString());
                    break;

                // All guild ops go to GuildService with the package positioned just after the op
                // int, and GuildService reads the remaining fields.
                case ClientOp.GuildCreate:
                case ClientOp.GuildInviteById:
                case ClientOp.GuildInviteByName:
                case ClientOp.GuildRespond:
                case ClientOp.GuildLeave:
                case ClientOp.GuildKick:
                case ClientOp.GuildSetRank:
                case ClientOp.GuildTransfer:
                case ClientOp.GuildSetMessage:
                case ClientOp.GuildDisband:
                case ClientOp.GuildAdmin:
                case ClientOp.GuildContribute:
                case ClientOp.GuildElectionPetition:
                case ClientOp.GuildElectionStand:
                case ClientOp.GuildElectionVote:
                    _guilds.Handle(session, op, pkg);
                    break;
            }
        }

        /// <summary>
        /// All three fields are read before any check, so a rejected Hello still consumes the whole
        /// payload.
        /// </summary>
        private void OnHello(long sessionId, ZNetPeer? peer, ZPackage pkg)
        {
            var playerId = pkg.ReadLong();
            var name = pkg.ReadString();
            var status = PresenceService.SanitizeChosenStatus(pkg.ReadInt());
            // A player id of 0 is refused.
            if (playerId == 0) return;
            // For a remote peer, the name and platform id come from the connection, not from the
            // packet. The packet name is used only for the local host.
            name = peer is not null ? peer.m_playerName : name;
            var platformId = peer is not null ? PlatformIds.Of(peer) : PlatformIds.OfHost();

            // Covers the case where the same character is already bound to a different session.
            if (_sessions.TryGetByPlayer(playerId, out var existing) && existing!.SessionId != sessionId)
            {
                // Replacement is allowed only when the new account is the character's guild
                // account and the existing session's account is not. For example, existing account
                // A, new account B, guild account B replaces A. A second login from A, or from any
                // account other than the guild account, is rejected.
                if (!_guilds.IsAccountOf(playerId, platformId) || _guilds.IsAccountOf(playerId, existing.PlatformId))
                {
                    Plugin.Log.LogWarning(
                        $"Rejected social session for '{name}': character {playerId} is already online.");
                    return;
                }

                // The same character logging in again from the account of its guild membership
                // replaces the older session.
                Plugin.Log.LogWarning(
                    $"Character {playerId} ('{name}') logged in again from the account of its guild membership; " +
                    "the other session ends.");
                // The older session is fully torn down first so that Bind below starts clean.
                EndSession(existing.SessionId);
            }

            // Handles a repeated Hello on a session that is already bound.
            if (_sessions.TryGetBySession(sessionId, out var old))
            {
                // Same character again: only the status is updated, and presence and party state
                // are resent without rebinding.
                if (old!.PlayerId == playerId)
                {
                    old.Status = status;
                    _presence.Publish(old);
                    _parties.SendPartyState(old);
                    return;
                }

                // A different character on the same session ends the old binding before the new
                // one is made.
                EndSession(sessionId);
            }

            var character = new CharacterRef(playerId, name);
            // The session kind follows the peer: Remote with a peer, Local for the host.
            var newSession = peer is not null
                ? ServerSession.Remote(sessionId, peer, character)
                : ServerSession.Local(sessionId, character);
            newSession.Status = status;
            newSession.PlatformId = platformId;
            Bind(newSession);
        }

        /// <summary>
        /// The shared entry path for every session kind. It adds the session to the registry before
        /// publishing presence and notifying parties and guilds.
        /// </summary>
        private void Bind(ServerSession session)
        {
            _sessions.Add(session);
            _presence.Publish(session);
            _parties.OnConnected(session);
            _guilds.OnConnected(session);
        }

        /// <summary>
        /// Adds a virtual character through the same Bind path as real players. It returns false
        /// with a readable error instead of replacing anything.
        /// </summary>
        public bool TryAddVirtualSession(
            long sessionId,
            CharacterRef character,
            PresenceStatus status,
            int level,
            int prestige,
            MemberVitals vitals,
            Appearance appearance,
            System.Action<ZPackage> receiver,
            System.Func<Vector3> position,
            out string error)
        {
            // Refused if the session id or the character's player id is already registered.
            if (_sessions.TryGetBySession(sessionId, out _) || _sessions.IsConnected(character.PlayerId))
            {
                error = $"'{character.Name}' is already online.";
                return false;
            }

            // A virtual character may share its name with an online player; name lookups have to
            // stay unique or invites would be ambiguous.
            if (_sessions.IsNameOnline(character.Name))
            {
                error = $"A character named '{character.Name}' is already online; name lookups would be ambiguous.";
                return false;
            }

            var session = ServerSession.Virtual(sessionId, character, receiver, position);
            session.PlatformId = PlatformIds.OfVirtual(character.Name);
            // The status goes through the same sanitizing as a Hello.
            session.Status = PresenceService.SanitizeChosenStatus((int)status);
            session.VirtualLevel = level;
            session.VirtualPrestige = prestige;
            session.VirtualVitals = vitals;
            session.VirtualAppearance = appearance;
            Bind(session);
            // error is null only on success.
            error = null;
            return true;
        }

        public void SetVirtualProgression(long sessionId, int level, int prestige)
        {
            // Only applies to virtual sessions. The presence republish makes the new level and
            // prestige visible to others.
            if (!TryGetVirtualSession(sessionId, out var session)) return;
            session!.VirtualLevel = level;
            session.VirtualPrestige = prestige;
            _presence.Publish(session);
        }

        public void SetVirtualVitals(long sessionId, MemberVitals vitals)
        {
            // Unlike progression, vitals are stored without publishing anything.
            if (TryGetVirtualSession(sessionId, out var session))
                session!.VirtualVitals = vitals;
        }

        public void RemoveVirtualCharacterFromParty(long playerId)
        {
            _parties.RemoveVirtualCharacter(playerId);
        }

        /// <summary>
        /// True only when the session exists and is of the Virtual kind.
        /// </summary>
        private bool TryGetVirtualSession(long sessionId, out ServerSession? session) =>
            _sessions.TryGetBySession(sessionId, out session)
            && session!.Kind == SessionKind.Virtual;

        /// <summary>
        /// The delegate form handed to GuildService. It returns null after the failure notice has
        /// been sent.
        /// </summary>
        private ServerSession? ResolveByName(ServerSession? requester, string name) =>
            TryResolveByName(requester, name, out var session) ? session : null;

        private bool TryResolveByName(ServerSession? requester, string name, out ServerSession? target)
        {
            target = null;
            // A null name is treated as empty and triggers the enter-name notice.
            var trimmed = (name ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                _messenger.Notice(requester, "socialsystem_msg_enter_name");
                return false;
            }

            var matches = 0;
            foreach (var session in _sessions.All)
            {
                // Invisible sessions can't be found by name, except by the requester searching for
                // itself.
                if (session != requester && session.Status == PresenceStatus.Invisible) continue;
                // The match ignores case, so "Bob" and "bob" count as the same name.
                if (!string.Equals(session.Character.Name, trimmed, System.StringComparison.OrdinalIgnoreCase)) continue;
                target = session;
                matches++;
            }

            // Exactly one match is required. With "Bob" and "bob" both online, matches is 2 and
            // the ambiguous-name notice is sent.
            if (matches == 1) return true;
            // The loop may have left target pointing at the last match, so it is cleared before
            // returning false.
            target = null;
            _messenger.Notice(
                requester,
                matches == 0 ? "socialsystem_msg_player_not_online" : "socialsystem_msg_name_ambiguous",
                trimmed);
            return false;
        }

        private bool TryResolveById(ServerSession? requester, long playerId, out ServerSession? target)
        {
            // Uses the same invisibility rule as the name lookup: an invisible player is found
            // only by themselves.
            if (_sessions.TryGetByPlayer(playerId, out target) && (target == requester || target!.Status != PresenceStatus.Invisible))
                return true;

            target = null;
            _messenger.Notice(requester, "socialsystem_msg_target_not_online");
            return false;
        }
    }
}
