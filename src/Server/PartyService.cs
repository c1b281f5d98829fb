/*
 * Tracks parties, pending invites, decline cooldowns and held seats of disconnected members on the
 * server, all keyed by player id. An invite is stored per target and checked again when answered,
 * and the inviter gets a party, which they lead, only when an invite is accepted. A disconnecting
 * member keeps their seat for SocialConfig.RejoinSeconds when that is positive; OnConnected
 * releases the hold and ExpireReservations removes those who did not return. Removals all pass
 * through RemoveFromParty, which keeps _parties and _partyByPlayer in step, rebroadcasts state and
 * disbands a party left with one member. PruneExpiredInvites, PruneInviteCooldowns and
 * ExpireReservations compare against Time.time and need to be called regularly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SocialSystem.Core;
using SocialSystem.Networking;
using UnityEngine;

namespace SocialSystem.Server
{
    /// <summary>
    /// Server-side party authority. Invites, party management and disconnect grace.
    /// All methods run on the server thread and send responses directly to clients.
    /// </summary>
    internal sealed class PartyService
    {
        /// <summary>
        /// How long an inviter must wait before inviting the same target again after that target
        /// declined; set in OnRespond and checked in OnInvite.
        /// </summary>
        private const float DeclinedInviteCooldownSeconds = 30f;

        private readonly SessionRegistry _sessions;
        private readonly ServerMessenger _messenger;
        private readonly PresenceService _presence;
        private readonly RelationService _relations;
        private readonly ReadyCheckService _readyChecks;
        private readonly Predicate<long> _isConnected;
        private readonly List<Party> _parties = new List<Party>();
        /// <summary>
        /// Maps each member's player id to their party, including members whose seat is held while
        /// offline. GetParty and every check read this map, so it must be changed together with
        /// Party.Add and Party.Remove.
        /// </summary>
        private readonly Dictionary<long, Party> _partyByPlayer = new Dictionary<long, Party>();
        /// <summary>
        /// Keyed by target, so a target holds at most one invite: a new invite from a different
        /// inviter overwrites the older one.
        /// </summary>
        private readonly Dictionary<long, Invite> _invites = new Dictionary<long, Invite>();
        /// <summary>
        /// The value is the Time.time until which this inviter may not invite this target again.
        /// </summary>
        private readonly Dictionary<(long Inviter, long Target), float> _inviteCooldowns = new Dictionary<(long Inviter, long Target), float>();

        /// <summary>
        /// Disconnected members whose seat is held, mapped to the Time.time at which the hold runs
        /// out.
        /// </summary>
        private readonly Dictionary<long, float> _reservations = new Dictionary<long, float>();
        /// <summary>
        /// Reused for PruneExpiredInvites and RemoveInvitesFrom; each clears it first and removes
        /// keys only after enumerating, since a Dictionary cannot change during enumeration.
        /// </summary>
        private readonly List<long> _inviteeBuffer = new List<long>();
        private readonly List<long> _reservationBuffer = new List<long>();
        private readonly List<(long Inviter, long Target)> _cooldownBuffer = new List<(long Inviter, long Target)>();
        /// <summary>
        /// Starts at 1 and only grows until Clear resets it; 0 is what SendPartyState writes when
        /// there is no party.
        /// </summary>
        private int _nextPartyId = 1;

        public PartyService(
            SessionRegistry sessions,
            ServerMessenger messenger,
            PresenceService presence,
            ReadyCheckService readyChecks,
            RelationService relations)
        {
            _sessions = sessions;
            _messenger = messenger;
            _presence = presence;
            _relations = relations;
            _readyChecks = readyChecks;
            // Stored once as a delegate so each EnsureLeader call reuses it instead of converting
            // the method group again.
            _isConnected = sessions.IsConnected;
        }

        public IReadOnlyList<Party> Parties => _parties;

        /// <summary>
        /// Clamps a client-supplied invite filter to a known value, so a forged packet cannot store an
        /// out-of-range byte that nothing else understands.
        /// </summary>
        public static InviteFilter SanitizeInviteFilter(int raw) =>
            raw < 0 || raw > (int)InviteFilter.Nobody ? InviteFilter.Everyone : (InviteFilter)raw;

        /// <summary>
        /// A member whose seat is held still maps to their party, so this returns it for them too.
        /// </summary>
        public Party GetParty(long playerId) => _partyByPlayer.TryGetValue(playerId, out var party) ? party : null;

        public bool AreInSameParty(long playerA, long playerB)
        {
            // Looks from A's side only; false whenever A has no party.
            Party party = GetParty(playerA);
            return party != null && party.Contains(playerB);
        }

        /// <summary>
        /// The checks run in order and stop at the first failure, each sending one notice to the
        /// inviter. A player without a party may invite; no party exists for them until the invite
        /// is accepted.
        /// </summary>
        public void OnInvite(ServerSession inviter, ServerSession target)
        {
            long inviterId = inviter.PlayerId;
            long targetId = target.PlayerId;
            if (inviterId == targetId)
            {
                _messenger.Notice(inviter, "socialsystem_msg_cannot_target_self");
                return;
            }

            Party inviterParty = GetParty(inviterId);
            if (inviterParty != null && !inviterParty.IsLeader(inviterId))
            {
                _messenger.Notice(inviter, "socialsystem_msg_only_leader");
                return;
            }

            if (GetParty(targetId) != null)
            {
                _messenger.Notice(inviter, "socialsystem_msg_already_in_party", target.Character.Name);
                return;
            }

            // With no party the inviter counts as a party of one, so a solo invite fails here only
            // when MaxPartySize is 1 or less.
            if (IsFull(inviterParty))
            {
                _messenger.Notice(inviter, "socialsystem_msg_party_full");
                return;
            }

            if (!_relations.AcceptsInviteFrom(target, inviter))
            {
                _messenger.Notice(inviter, "socialsystem_msg_invites_blocked", target.Character.Name);
                return;
            }

            // An elapsed cooldown is ignored even before PruneInviteCooldowns removes it.
            if (_inviteCooldowns.TryGetValue((inviterId, targetId), out float cooldownUntil)
                && Time.time < cooldownUntil)
            {
                _messenger.Notice(inviter, "socialsystem_msg_invite_cooldown", target.Character.Name);
                return;
            }

            // Only a live invite from this same inviter blocks; an expired one, or one from
            // someone else, is overwritten below.
            if (_invites.TryGetValue(targetId, out Invite pending)
                && pending.InviterId == inviterId
                && Time.time <= pending.ExpiresAt)
            {
                _messenger.Notice(inviter, "socialsystem_msg_invite_already_pending", target.Character.Name);
                return;
            }

            // Expiry is an absolute Time.time: sent at time 100 with a 60-second timeout, it can
            // be answered until 160.
            _invites[targetId] = new Invite(inviterId, Time.time + SocialConfig.InviteTimeoutSeconds);
            _messenger.Send(target, ServerOp.PartyInviteReceived, pkg =>
            {
                PackageCodec.WriteCharacter(pkg, inviter.Character);
                pkg.Write(SocialConfig.InviteTimeoutSeconds);
            });
            _messenger.Notice(inviter, "socialsystem_msg_party_invite_sent", target.Character.Name);
        }

        /// <summary>
        /// The invite must match both target and inviter and not have expired. The leadership and
        /// size checks run again because the party may have changed while the invite was open.
        /// </summary>
        public void OnRespond(ServerSession invitee, long inviterId, bool accept)
        {
            long inviteeId = invitee.PlayerId;
            if (!_invites.TryGetValue(inviteeId, out Invite invite)
                || invite.InviterId != inviterId
                || Time.time > invite.ExpiresAt)
            {
                _messenger.Notice(invitee, "socialsystem_msg_party_invite_expired");
                return;
            }

            // Removed as soon as it matches, so every outcome below, including a refused accept,
            // uses up the invite.
            _invites.Remove(inviteeId);
            if (!_sessions.TryGetByPlayer(inviterId, out ServerSession inviter))
            {
                _messenger.Notice(invitee, "socialsystem_msg_party_invite_expired");
                return;
            }

            if (!accept)
            {
                // A decline blocks only this inviter and target pair, starting now.
                _inviteCooldowns[(inviterId, inviteeId)] = Time.time + DeclinedInviteCooldownSeconds;
                _messenger.Notice(inviter, "socialsystem_msg_party_invite_declined", invitee.Character.Name);
                return;
            }

            // State may have changed while the target was looking at the dialog.
            if (GetParty(inviteeId) != null)
            {
                _messenger.Notice(invitee, "socialsystem_msg_already_in_party", invitee.Character.Name);
                return;
            }

            // The inviter may have joined another party or lost leadership since inviting; the
            // invite then counts as expired.
            Party party = GetParty(inviterId);
            if (party != null && !party.IsLeader(inviterId))
            {
                _messenger.Notice(invitee, "socialsystem_msg_party_invite_expired");
                return;
            }

            if (IsFull(party))
            {
                _messenger.Notice(invitee, "socialsystem_msg_party_full");
                return;
            }

            // A declined or expired invite therefore never leaves an empty party behind.
            party ??= CreateParty(inviter.Character);
            party.Add(invitee.Character);
            // CreateParty already mapped the inviter; the new member is mapped here alongside
            // Party.Add.
            _partyByPlayer[inviteeId] = party;
            BroadcastPartyState(party);
            _messenger.NoticeParty(party, "socialsystem_msg_member_joined", invitee.Character.Name);
        }

        /// <summary>
        /// Expired invites are already refused by OnRespond; this only drops them so the dictionary
        /// does not keep growing.
        /// </summary>
        public void PruneExpiredInvites()
        {
            _inviteeBuffer.Clear();
            foreach (KeyValuePair<long, Invite> pair in _invites)
            {
                if (Time.time > pair.Value.ExpiresAt)
                {
                    _inviteeBuffer.Add(pair.Key);
                }
            }

            foreach (long inviteeId in _inviteeBuffer)
            {
                _invites.Remove(inviteeId);
            }
        }

        /// <summary>
        /// The early return skips the enumeration when there are no cooldowns; entries leave at the
        /// same moment OnInvite stops honouring them.
        /// </summary>
        public void PruneInviteCooldowns()
        {
            if (_inviteCooldowns.Count == 0)
            {
                return;
            }

            _cooldownBuffer.Clear();
            foreach (KeyValuePair<(long, long), float> pair in _inviteCooldowns)
            {
                if (Time.time >= pair.Value)
                {
                    _cooldownBuffer.Add(pair.Key);
                }
            }

            foreach ((long inviter, long target) in _cooldownBuffer)
            {
                _inviteCooldowns.Remove((inviter, target));
            }
        }

        /// <summary>
        /// Leaving takes effect at once and holds no seat, unlike a disconnect.
        /// </summary>
        public void OnLeave(ServerSession session)
        {
            if (GetParty(session.PlayerId) == null)
            {
                _messenger.Notice(session, "socialsystem_msg_not_in_party");
                return;
            }

            RemoveFromParty(session.PlayerId, Removal.Left);
        }

        /// <summary>
        /// TryGetLedParty sends a notice for each refusal except a target that is not a member,
        /// which fails without one.
        /// </summary>
        public void OnKick(ServerSession leader, long targetId)
        {
            if (TryGetLedParty(leader, targetId, out Party party))
            {
                RemoveFromParty(targetId, Removal.Kicked);
            }
        }

        /// <summary>
        /// A member whose seat is held offline cannot be promoted; the broadcast only happens when
        /// Promote reports a change.
        /// </summary>
        public void OnPromote(ServerSession leader, long targetId)
        {
            if (!TryGetLedParty(leader, targetId, out Party party))
            {
                return;
            }

            if (!_sessions.IsConnected(targetId))
            {
                _messenger.Notice(leader, "socialsystem_msg_target_not_online");
                return;
            }

            if (party.Promote(targetId))
            {
                BroadcastPartyState(party);
                _messenger.NoticeParty(party, "socialsystem_msg_new_leader", LeaderName(party));
            }
        }

        /// <summary>
        /// Takes an in-process virtual character out of its party if it has one. The
        /// disconnect grace period never applies to such a character: no session will ever represent it, so its
        /// seat would stay held forever.
        /// </summary>
        public void RemoveVirtualCharacter(long playerId)
        {
            if (GetParty(playerId) != null)
            {
                RemoveFromParty(playerId, Removal.Left);
            }
        }

        /// <summary>
        /// Only a player whose seat was still held rejoins here: Remove both tests for and clears
        /// the hold. A player whose hold already expired was removed by ExpireReservations and is
        /// not put back.
        /// </summary>
        public void OnConnected(ServerSession session)
        {
            long playerId = session.PlayerId;
            if (!_reservations.Remove(playerId)
                || GetParty(playerId) is not { } party)
            {
                return;
            }

            // The result decides whether the new-leader notice is sent after the rejoin notices.
            bool leaderChanged = party.EnsureLeader(_isConnected);
            BroadcastPartyState(party);
            _messenger.Notice(session, "socialsystem_msg_rejoined_party");
            // Other connected members are told of the return; the returning player got their own
            // notice above.
            foreach (CharacterRef member in party.Members)
            {
                if (member.PlayerId != playerId && _sessions.TryGetByPlayer(member.PlayerId, out ServerSession other))
                {
                    _messenger.Notice(other, "socialsystem_msg_member_rejoined", session.Character.Name);
                }
            }

            if (leaderChanged)
            {
                _messenger.NoticeParty(party, "socialsystem_msg_new_leader", LeaderName(party));
            }
        }

        /// <summary>
        /// Invites to and from the player are dropped whether or not a seat is held. Without a
        /// party, or with RejoinSeconds at 0 or below, removal is immediate and the party sees the
        /// plain member-left notice.
        /// </summary>
        public void OnDisconnected(ServerSession session)
        {
            long playerId = session.PlayerId;
            _invites.Remove(playerId);
            RemoveInvitesFrom(playerId);

            if (!TryReserveSlot(playerId, session.Character))
            {
                RemoveFromParty(playerId, Removal.Disconnected);
            }
        }

        /// <summary>
        /// A hold whose deadline is exactly now expires here, matching the &gt;= test.
        /// RemoveFromParty removes the entry from _reservations, which is why the ids are copied
        /// into a buffer first.
        /// </summary>
        public void ExpireReservations()
        {
            if (_reservations.Count == 0)
            {
                return;
            }

            _reservationBuffer.Clear();
            foreach (KeyValuePair<long, float> pair in _reservations)
            {
                if (Time.time >= pair.Value)
                {
                    _reservationBuffer.Add(pair.Key);
                }
            }

            foreach (long playerId in _reservationBuffer)
            {
                RemoveFromParty(playerId, Removal.NotReturned);
            }
        }

        public void SendPartyState(ServerSession session) => SendPartyState(session, GetParty(session.PlayerId));

        /// <summary>
        /// Resets all tracking without notifying anyone; party ids can repeat afterwards since the
        /// counter restarts at 1.
        /// </summary>
        public void Clear()
        {
            _parties.Clear();
            _partyByPlayer.Clear();
            _invites.Clear();
            _inviteCooldowns.Clear();
            _reservations.Clear();
            _nextPartyId = 1;
        }

        /// <summary>
        /// A null party counts as one member, the would-be leader: with MaxPartySize 4, a solo
        /// inviter is not full while a party of 4 is.
        /// </summary>
        private static bool IsFull(Party party) => (party?.Count ?? 1) >= SocialConfig.MaxPartySize;

        /// <summary>
        /// Empty when the leader id is not found among the members.
        /// </summary>
        private static string LeaderName(Party party) =>
            party.TryGetMember(party.LeaderId, out CharacterRef leader) ? leader.Name : string.Empty;

        /// <summary>
        /// Checks in order that the caller has a party, leads it, is not targeting themselves, and
        /// that the target is a member.
        /// </summary>
        private bool TryGetLedParty(ServerSession leader, long targetId, out Party party)
        {
            long leaderId = leader.PlayerId;
            party = GetParty(leaderId);
            if (party == null)
            {
                _messenger.Notice(leader, "socialsystem_msg_not_in_party");
                return false;
            }

            if (!party.IsLeader(leaderId))
            {
                _messenger.Notice(leader, "socialsystem_msg_only_leader");
                return false;
            }

            if (targetId == leaderId)
            {
                _messenger.Notice(leader, "socialsystem_msg_cannot_target_self");
                return false;
            }

            return party.Contains(targetId);
        }

        /// <summary>
        /// Registers the party and maps its leader; the caller adds and maps further members.
        /// </summary>
        private Party CreateParty(CharacterRef leader)
        {
            var party = new Party(_nextPartyId++, leader);
            _parties.Add(party);
            _partyByPlayer[leader.PlayerId] = party;
            return party;
        }

        /// <summary>
        /// The player stays a member and stays mapped; only a deadline is recorded, which
        /// SendPartyState turns into the seconds left for that member.
        /// </summary>
        private bool TryReserveSlot(long playerId, CharacterRef character)
        {
            Party party = GetParty(playerId);
            if (party == null || SocialConfig.RejoinSeconds <= 0f)
            {
                return false;
            }

            _reservations[playerId] = Time.time + SocialConfig.RejoinSeconds;
            bool leaderChanged = party.EnsureLeader(_isConnected);
            BroadcastPartyState(party);
            // The absent member is taken out of the party's ready check while keeping their seat.
            _readyChecks.RemoveMember(party, playerId);

            // Formats with at most one decimal and a dot whatever the server culture: 2.5 gives
            // "2.5", 3 gives "3".
            string minutes = SocialConfig.RejoinMinutes.ToString("0.#", CultureInfo.InvariantCulture);
            _messenger.NoticeParty(party, "socialsystem_msg_member_disconnected", character.Name, minutes);
            if (leaderChanged)
            {
                _messenger.NoticeParty(party, "socialsystem_msg_new_leader", LeaderName(party));
            }

            return true;
        }

        /// <summary>
        /// Returns without effect when the player has no party or is not in its member list. Any
        /// held seat of the player is released with them.
        /// </summary>
        private void RemoveFromParty(long playerId, Removal reason)
        {
            Party party = GetParty(playerId);
            if (party == null || !party.TryGetMember(playerId, out CharacterRef character))
            {
                return;
            }

            // Captured before the removal so a leadership change it causes can be announced at the
            // end.
            long oldLeader = party.LeaderId;
            party.Remove(playerId);
            _partyByPlayer.Remove(playerId);
            _reservations.Remove(playerId);

            // A departing player who is still connected is sent an empty party state.
            if (_sessions.TryGetByPlayer(playerId, out ServerSession departing))
            {
                SendPartyState(departing, null);
                _messenger.Notice(departing, reason == Removal.Kicked ? "socialsystem_msg_you_were_kicked" : "socialsystem_msg_left_party");
            }

            // A lone remaining member does not keep the party: it is disbanded.
            if (party.Count < 2)
            {
                DisbandParty(party);
                return;
            }

            // The result is not used here; the change is found by comparing with oldLeader below.
            party.EnsureLeader(_isConnected);
            BroadcastPartyState(party);
            // Whoever is left may no longer form their full group.
            _readyChecks.RemoveMember(party, playerId);

            // Left and Disconnected both fall to the default member-left message.
            string message = reason switch
            {
                Removal.Kicked => "socialsystem_msg_member_kicked",
                Removal.NotReturned => "socialsystem_msg_member_not_returned",
                _ => "socialsystem_msg_member_left"
            };
            _messenger.NoticeParty(party, message, character.Name);
            if (party.LeaderId != oldLeader)
            {
                _messenger.NoticeParty(party, "socialsystem_msg_new_leader", LeaderName(party));
            }
        }

        /// <summary>
        /// Remaining members, offline ones with a held seat included, lose their mapping and hold;
        /// connected ones get an empty state.
        /// </summary>
        private void DisbandParty(Party party)
        {
            foreach (CharacterRef member in party.Members)
            {
                _partyByPlayer.Remove(member.PlayerId);
                _reservations.Remove(member.PlayerId);
                if (_sessions.TryGetByPlayer(member.PlayerId, out ServerSession session))
                {
                    SendPartyState(session, null);
                    _messenger.Notice(session, "socialsystem_msg_party_disbanded");
                }
            }

            // The party's ready check is dropped before the party leaves the list.
            _readyChecks.Forget(party);
            _parties.Remove(party);
        }

        /// <summary>
        /// Only invites sent by this player; the invite addressed to them is removed separately in
        /// OnDisconnected.
        /// </summary>
        private void RemoveInvitesFrom(long inviterId)
        {
            _inviteeBuffer.Clear();
            foreach (KeyValuePair<long, Invite> pair in _invites)
            {
                if (pair.Value.InviterId == inviterId)
                {
                    _inviteeBuffer.Add(pair.Key);
                }
            }

            foreach (long inviteeId in _inviteeBuffer)
            {
                _invites.Remove(inviteeId);
            }
        }

        /// <summary>
        /// Offline members are skipped as recipients but still appear in the state and presence
        /// each connected member receives.
        /// </summary>
        private void BroadcastPartyState(Party party)
        {
            foreach (CharacterRef member in party.Members)
            {
                if (!_sessions.TryGetByPlayer(member.PlayerId, out ServerSession session))
                {
                    continue;
                }

                SendPartyState(session, party);
                // Membership just changed, so this member's vitals are sent again on the next sync.
                session.VitalsDirty = true;
                _messenger.Send(session, ServerOp.PresenceUpdate, pkg =>
                {
                    // The recipient came from Members and is skipped below, so Count minus 1
                    // matches the entries written.
                    pkg.Write(party.Count - 1);
                    foreach (CharacterRef other in party.Members)
                    {
                        if (other.PlayerId != member.PlayerId)
                        {
                            PackageCodec.WritePresence(pkg, other.PlayerId, _presence.PresenceOf(other.PlayerId));
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Writes party id, leader id and member count, then per member the character, session id,
        /// online flag and seconds left on a held seat. With no party the first three fields are
        /// written as zeros of the same types.
        /// </summary>
        private void SendPartyState(ServerSession session, Party party)
        {
            _messenger.Send(session, ServerOp.PartyState, pkg =>
            {
                if (party == null)
                {
                    pkg.Write(0);
                    pkg.Write(0L);
                    pkg.Write(0);
                    return;
                }

                pkg.Write(party.Id);
                pkg.Write(party.LeaderId);
                pkg.Write(party.Count);
                foreach (CharacterRef member in party.Members)
                {
                    bool isOnline = _sessions.TryGetByPlayer(member.PlayerId, out ServerSession online);
                    PackageCodec.WriteCharacter(pkg, member);
                    pkg.Write(isOnline ? online.SessionId : 0L);
                    pkg.Write(isOnline);
                    // Clamped at zero for a deadline passed but not yet handled by
                    // ExpireReservations; a deadline of 250 read at 190 gives 60. Online or unheld
                    // members get 0.
                    pkg.Write(!isOnline && _reservations.TryGetValue(member.PlayerId, out float deadline)
                        ? Mathf.Max(0f, deadline - Time.time)
                        : 0f);
                }
            });
        }

        /// <summary>
        /// Immutable; an invite is replaced, never updated.
        /// </summary>
        private readonly struct Invite
        {
            public readonly long InviterId;
            public readonly float ExpiresAt;

            public Invite(long inviterId, float expiresAt)
            {
                InviterId = inviterId;
                ExpiresAt = expiresAt;
            }
        }

        /// <summary>
        /// Picks the notices in RemoveFromParty; Kicked also changes what the departing player is
        /// told.
        /// </summary>
        private enum Removal
        {
            Left,
            Kicked,
            Disconnected,
            NotReturned
        }
    }
}
