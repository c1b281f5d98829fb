/*
 * Enforces the server's guild rules on top of a shared guild book, which holds the roster, invites
 * and elections. Client requests enter through Handle and pass the enabled check and a per-session
 * action budget before they are applied to the book. Each change takes a Snapshot first and hands
 * it to Commit, which compares it with the guild as it is afterwards. Membership lookups go
 * through two player-id dictionaries that EnsureIndex rebuilds whenever the store exposes a
 * different book object. A member counts only when its stored platform id matches the session's.
 * Tick runs the book's timed work, flushes held-back contribution changes, checks elections at
 * most once a minute and broadcasts a flagged directory, while the connection hooks and admin
 * commands reuse the same snapshot-and-commit path.
 */
using System.Collections.Generic;
using System.Linq;
using SocialSystem.Core;
using SocialSystem.Core.Guilds;
using SocialSystem.Networking;
using UnityEngine;

namespace SocialSystem.Server
{
    /// <summary>
    /// Owns the guild rules: who may found, change, join or leave one.
    /// The roster itself lives in the shared <see cref="GuildBook"/>.
    /// </summary>
    internal sealed partial class GuildService
    {
        /// <summary>
        /// Both values go to session.TryConsumeGuildBudget as the burst and the window, in game
        /// seconds. A refused request gets a too-fast notice, and any payment it carried is
        /// answered as not accepted.
        /// </summary>
        private const int ActionBurst = 10;
        private const float ActionWindowSeconds = 10f;
        // Elections need no deadline to the second: they are weeks away at the
        // quickest. The once a minute pass also picks up standing changes.
        private const float ElectionTickSeconds = 60f;
        /// <summary>
        /// The session registry is used for lookups by player id, for connection checks and for
        /// iterating every connected session.
        /// </summary>
        private readonly SessionRegistry _sessions;
        private readonly ServerMessenger _messenger;
        // Resolves a global character name among those connected.
        private readonly System.Func<ServerSession, string, ServerSession> _resolveByName;

        /// <summary>
        /// The book object that _members and _guildOf were built from. EnsureIndex compares it by
        /// reference with the store's current book and rebuilds both dictionaries when the two
        /// differ.
        /// </summary>
        private SocialSystem.Core.Guilds.GuildBook _indexedBook;
        /// <summary>
        /// Maps a player id to its member record across all guilds, offline members included. A
        /// record found here still means membership only when its platform id matches the asking
        /// session's.
        /// </summary>
        private readonly Dictionary<long, GuildMember> _members = new Dictionary<long, GuildMember>();
        /// <summary>
        /// Maps a player id to the guild holding that member. Reindex fills it in the same loop as
        /// _members, so the two share their keys.
        /// </summary>
        private readonly Dictionary<long, Guild> _guildOf = new Dictionary<long, Guild>();
        /// <summary>
        /// Scratch lists for Book.Tick: promoted player ids and invitees whose invite expired. Both
        /// are cleared before each call, so they hold only that pass's results.
        /// </summary>
        private readonly List<long> _promoted = new List<long>();
        private readonly List<long> _expiredInvitees = new List<long>();
        // A guild changes after every coin a member spends, and the directory
        // travels to everybody: the book is written again but the push waits
        // for the next tick, so it carries the standings gained in between
        // instead of one size per contribution. One pending change per guild.
        private readonly Dictionary<int, Snapshot> _pendingProgress = new Dictionary<int, Snapshot>();
        /// <summary>
        /// A copy of the pending guild ids, taken in Tick, so the flush loop never enumerates
        /// _pendingProgress while Commit runs.
        /// </summary>
        private readonly List<int> _pendingIds = new List<int>();
        /// <summary>
        /// When set, the next Tick builds the whole directory once, sends it to every connected
        /// session and clears the flag.
        /// </summary>
        private bool _directoryDirty;
        /// <summary>
        /// The Time.time value from which the next election pass may run. Zero makes the next Tick
        /// run one.
        /// </summary>
        private float _nextElectionCheck;
        /// <summary>
        /// The Unix time of the previous election pass. CheckElections uses it as the lower edge of
        /// the window in which it looks for rests that ended or members who became eligible.
        /// </summary>
        private long _electionCheckedAt;

        // What a push (directory, election, levels) is judged by: who a member
        // is, what the board says about a guild and the election as a whole.
        private sealed class Snapshot
        {
            /// <summary>
            /// A snapshot of a null guild keeps id 0 and empty strings.
            /// </summary>
            public int Id { get; private set; }
            public string Name { get; private set; } = string.Empty;
            public string Message { get; private set; } = string.Empty;
            public long Total { get; private set; }
            /// <summary>
            /// Per player id, the fields a change is judged by. They are copied into value tuples,
            /// so later edits to the live member records leave the snapshot as it was.
            /// </summary>
            public Dictionary<long, (SocialSystem.Core.Guilds.GuildRank Rank, string Name, long LastSeen, long Contributed, int Level)> Members { get; } =
                new Dictionary<long, (SocialSystem.Core.Guilds.GuildRank, string, long, long, int)>();
            /// <summary>
            /// Ids of the players holding an invite to this guild when the snapshot was taken.
            /// </summary>
            public List<long> Invitees { get; } = new List<long>();
            // Which contest a guild is in: a pass can open one while nobody has
            // voted in the old one, and that is a change to show.
            private SocialSystem.Core.Guilds.GuildElection _election;
            private SocialSystem.Core.Guilds.ElectionPhase _phase;

            /// <summary>
            /// A null guild gives an empty snapshot with no members, no invitees and no election.
            /// Create and a failed lookup in Respond rely on this, so everything the guild holds
            /// afterwards differs from it.
            /// </summary>
            public static Snapshot Of(SocialSystem.Core.Guilds.Guild guild)
            {
                if (guild == null)
                    return new Snapshot();

                // The election is kept as a reference together with its phase, so ElectionMovedIn
                // can tell a replaced contest from one that only advanced.
                var snapshot = new Snapshot
                {
                    Id = guild.Id,
                    Name = guild.Name,
                    Message = guild.Message,
                    Total = guild.TotalContributed,
                    _election = guild.Election,
                    _phase = guild.Election == null ? SocialSystem.Core.Guilds.ElectionPhase.None : guild.Election.Phase
                };
                foreach (var member in guild.Members)
                    snapshot.Members[member.PlayerId] = (member.Rank, member.Name, member.LastSeen, member.Contributed, member.Level);
                // Scans every invite in the book, so the cost grows with all open invites, not
                // only this guild's.
                foreach (var invite in GuildService.Book.Invites)
                    if (invite.GuildId == guild.Id)
                        snapshot.Invitees.Add(invite.PlayerId);
                return snapshot;
            }

            /// <summary>
            /// True when the guild now holds a different election object, or the same one in
            /// another phase. No election counts as phase None. Example: a snapshot with no
            /// election against a guild that has just opened one gives differing references, so the
            /// result is true.
            /// </summary>
            public bool ElectionMovedIn(SocialSystem.Core.Guilds.Guild guild)
            {
                return !ReferenceEquals(guild.Election, _election)
                    || (guild.Election == null ? SocialSystem.Core.Guilds.ElectionPhase.None : guild.Election.Phase) != _phase;
            }

            /// <summary>
            /// Rewrites only the rank of one entry. The player id must already be in Members, or
            /// the indexer throws KeyNotFoundException.
            /// </summary>
            public void SetRank(long playerId, SocialSystem.Core.Guilds.GuildRank rank)
            {
                var (_, name, lastSeen, contributed, level) = Members[playerId];
                Members[playerId] = (rank, name, lastSeen, contributed, level);
            }
        }

        /// <summary>
        /// Four notice keys, in the order newcomer, member, officer, then the new-jarl key.
        /// </summary>
        private static readonly string[] RankChangedKeys =
        {
            "socialsystem_msg_guild_rank_newcomer", "socialsystem_msg_guild_rank_member",
            "socialsystem_msg_guild_rank_officer", "socialsystem_msg_guild_new_jarl"
        };

        /// <summary>
        /// resolveByName receives the asking session and the typed name and returns a connected
        /// session or null. The invite-by-name case stops silently on null.
        /// </summary>
        public GuildService(SessionRegistry sessions, ServerMessenger messenger,
            System.Func<ServerSession, string, ServerSession> resolveByName)
        {
            _sessions = sessions;
            _messenger = messenger;
            _resolveByName = resolveByName;
            // Turning the election off must show it right away, not a minute from now.
            SocialConfig.GuildElectionsChanged += () => _nextElectionCheck = 0f;
        }

        /// <summary>The two characters' relation may have changed.</summary>
        public event System.Action<long, long> RelationChanged;

        /// <summary>
        /// The store is read from GuildPersistence on every access, so a reload that swaps the
        /// store or its book is seen on the next call. EnsureIndex is what notices the swap.
        /// </summary>
        private static GuildStore Store
        {
            get { return GuildPersistence.Current; }
        }

        private static SocialSystem.Core.Guilds.GuildBook Book
        {
            get { return Store.Book; }
        }

        /// <summary>
        /// Unix seconds in UTC. Book timestamps such as last seen, invite expiry and election times
        /// use this clock, while cooldowns and tick scheduling use Unity's Time.time.
        /// </summary>
        private static long Now
        {
            get { return System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        }

        /// <summary>
        /// False while the guild config flag is off or the store is missing or not loaded. Public
        /// entry points either return early or answer with a refusal in that case.
        /// </summary>
        public bool Enabled
        {
            get { return SocialConfig.GuildsEnabled && Store != null && Store.Loaded; }
        }

        /// <summary>The guild a character belongs to, or null.</summary>
        public Guild GuildOf(ServerSession session)
        {
            if (!Enabled)
                return null;
            EnsureIndex();
            // A record under the same player id but with a different platform id yields null. A
            // character id seen from another account therefore gets no guild.
            return _members.TryGetValue(session.PlayerId, out var member)
                && member.PlatformId == session.PlatformId
                    ? _guildOf[session.PlayerId]
                    : null;
        }

        public SocialSystem.Core.Guilds.GuildRank? RankOf(ServerSession session)
        {
            // Once GuildOf has returned a guild, the _members entry for this player is known to
            // exist.
            return GuildOf(session) == null ? (SocialSystem.Core.Guilds.GuildRank?)null : _members[session.PlayerId].Rank;
        }

        public bool AreGuildmates(ServerSession a, ServerSession b)
        {
            var ga = GuildOf(a);
            // Guilds are compared by reference. Two sessions that both have no guild give false,
            // because ga is null.
            return ga != null && ga == GuildOf(b);
        }

        public bool IsAccountOf(long playerId, string platformId)
        {
            if (!Enabled)
                return false;
            EnsureIndex();
            // Applies the same platform check as GuildOf, but by raw ids, so it also works for a
            // player who is not connected.
            return _members.TryGetValue(playerId, out var member) && member.PlatformId == platformId;
        }

        /// <summary>Fills <paramref name="into"/> with the connected guildmates of a character.</summary>
        public bool TryGetOnlineMembers(ServerSession session, List<ServerSession> into)
        {
            // Returns false only when the caller has no guild. It returns true with nothing added
            // when no guildmate is connected. The caller itself is added too, since its own record
            // passes the check. The list is appended to and never cleared.
            var guild = GuildOf(session);
            if (guild == null)
                return false;
            foreach (var member in guild.Members)
            {
                ServerSession mate;
                if (TryGetVerifiedSession(member, out mate))
                    into.Add(mate);
            }
            return true;
        }

        // --- roster maintenance -------------------------------------------

        public void OnConnected(ServerSession session)
        {
            if (!Enabled)
            {
                // With guilds off, a connecting client still receives the directory with the
                // disabled flag and an empty list, and nothing more.
                SendDirectory(session);
                return;
            }
            EnsureIndex();

            // The record is read directly rather than through GuildOf, so a platform mismatch can
            // be logged before the character is treated as a non-member.
            if (_members.TryGetValue(session.PlayerId, out var membership))
            {
                var memberGuild = _guildOf[session.PlayerId];
                if (membership.PlatformId == session.PlatformId)
                {
                    // The snapshot is taken before the touch, so the refreshed name, level and
                    // last-seen time show up to Commit as a change.
                    Snapshot before = Snapshot.Of(memberGuild);
                    session.ReadProgression(out int level, out _);
                    Book.Touch(session.PlayerId, session.Character.Name, level, Now);
                    // These are the same leave keys that every path without a kick passes. Nobody
                    // leaves the guild here.
                    Commit(before, memberGuild.Id, "socialsystem_msg_guild_left_self", "socialsystem_msg_guild_left");
                }
                else
                {
                    Plugin.Log.LogWarning($"Guild member {session.Character.Name} ({session.PlayerId}) of '{memberGuild.Name}' logged in "
                        + "with another account; treated as a non-member of the guild.");
                }
            }

            // State, directory and invites are sent in this order to every connecting client,
            // whether a member or not. A non-member receives the empty guild state and an empty
            // election.
            SendState(session);
            SendDirectory(session);
            SendInvites(session);

            // A returning character may change its relation to its guildmates.
            var guild = GuildOf(session);
            if (guild != null)
                RaiseRelations(session.PlayerId, guild.Members.Select(member => member.PlayerId));
        }

        public void OnDisconnected(ServerSession session)
        {
            // GuildOf includes the enabled and platform checks, so only a verified member is
            // touched here.
            var guild = GuildOf(session);
            if (guild == null)
                return;
            Snapshot before = Snapshot.Of(guild);
            session.ReadProgression(out int level, out _);
            // The time of leaving becomes the member's last seen, together with the current name
            // and level.
            Book.Touch(session.PlayerId, session.Character.Name, level, Now);
            Commit(before, guild.Id, "socialsystem_msg_guild_left_self", "socialsystem_msg_guild_left");
        }

        /// <summary>Marks the online guildmates as seen now.</summary>
        public void TouchOnlineMembers()
        {
            if (!Enabled)
                return;
            // One timestamp serves the whole pass, so every online member gets the same last-seen
            // value.
            long now = Now;
            foreach (var session in _sessions.All)
            {
                if (GuildOf(session) == null)
                    continue;
                session.ReadProgression(out int level, out _);
                Book.Touch(session.PlayerId, session.Character.Name, level, now);
            }
            // Only the store is marked dirty. No snapshot is taken and nothing is committed, so
            // this pass pushes nothing to clients.
            Store.MarkDirty(Time.time);
        }

        // --- periodic work ------------------------------------------------

        public void Tick()
        {
            if (!Enabled)
                return;
            EnsureIndex();

            _promoted.Clear();
            _expiredInvitees.Clear();
            // Book.Tick fills the two lists. Its return value gates the promotion commits, the
            // resent invite lists and the dirty mark.
            if (Book.Tick(SocialConfig.GuildSettings, Now, _promoted, _expiredInvitees))
            {
                CommitPromotions();
                foreach (var playerId in _expiredInvitees)
                    if (_sessions.TryGetByPlayer(playerId, out var invitee))
                        SendInvites(invitee);
                Store.MarkDirty(Time.time);
            }

            if (_pendingProgress.Count > 0)
            {
                _pendingIds.Clear();
                // The keys are copied first so the loop does not enumerate the dictionary that
                // Commit may change. TryGetValue skips any id that has disappeared in the
                // meantime.
                _pendingIds.AddRange(_pendingProgress.Keys);
                foreach (var guildId in _pendingIds)
                    if (_pendingProgress.TryGetValue(guildId, out var before))
                        Commit(before, guildId, "socialsystem_msg_guild_left_self", "socialsystem_msg_guild_left");
            }

            // The pass runs at most once per ElectionTickSeconds of game time, or on the first
            // Tick after the config event has zeroed _nextElectionCheck.
            if (Time.time >= _nextElectionCheck)
            {
                _nextElectionCheck = Time.time + ElectionTickSeconds;
                CheckElections(SocialConfig.GuildSettings, Now);
            }

            // This runs last, so any earlier step in this Tick that set the flag is covered by
            // this one broadcast.
            if (_directoryDirty)
            {
                _directoryDirty = false;
                // The package is built once and the same one is sent to every session.
                var package = ServerMessenger.NewPackage(ServerOp.GuildDirectory);
                PackageCodec.WriteGuildDirectory(package, true, Book.Guilds);
                foreach (var session in _sessions.All)
                    _messenger.Send(session, package);
            }
        }

        /// <summary>
        /// Runs once a minute: settles the elections that came due and refreshes
        /// the election views that went stale since the previous pass.
        /// </summary>
        private void CheckElections(SocialSystem.Core.Guilds.GuildSettings settings, long now)
        {
            // The window runs from the previous pass to now. Example: a previous pass at t=1000
            // and this one at t=1060. A guild that is resting at 1000 and no longer resting at
            // 1060 has its members sent a fresh election view.
            long since = _electionCheckedAt;
            _electionCheckedAt = now;
            var guilds = Book.Guilds;
            for (int i = 0; i < guilds.Count; i++)
            {
                var guild = guilds[i];
                // A due election is advanced and committed. The continue skips the staleness
                // check, because the commit already follows this change.
                if (Book.IsElectionDue(guild, settings, now))
                {
                    var before = Snapshot.Of(guild);
                    Book.AdvanceElection(guild, settings, now);
                    Commit(before, guild.Id, "socialsystem_msg_guild_left_self", "socialsystem_msg_guild_left");
                    continue;
                }
                // A guild leaves its rest or gains an eligible member without
                // a change of its own: its members are told.
                if (ViewsWentStale(guild, settings.Election, since, now))
                    SendElection(guild, settings, now);
            }
        }

        private static bool ViewsWentStale(SocialSystem.Core.Guilds.Guild guild, SocialSystem.Core.Guilds.ElectionSettings settings, long since, long now)
        {
            // An open election already warns on its own, on its own timer.
            if (guild.Election != null)
                return false;
            // The rest counts as over only when the guild was resting at the previous pass and is
            // no longer resting now.
            if (SocialSystem.Core.Guilds.GuildElections.IsResting(guild, since)
                && !SocialSystem.Core.Guilds.GuildElections.IsResting(guild, now))
                return true;
            // Eligibility counts as new only for a member whose tenure was too short at the
            // previous pass and long enough now. One such member is enough to refresh the whole
            // guild.
            foreach (var member in guild.Members)
                if (SocialSystem.Core.Guilds.GuildElections.IsLongEnough(member.JoinedAt, settings, now)
                    && !SocialSystem.Core.Guilds.GuildElections.IsLongEnough(member.JoinedAt, settings, since))
                    return true;
            return false;
        }

        // --- packet handling ----------------------------------------------

        public void Handle(ServerSession session, ClientOp op, ZPackage pkg)
        {
            // Admin requests have their own payload and their own permission check, so they skip
            // the budget and the parsing below.
            if (op == ClientOp.GuildAdmin)
            {
                HandleAdmin(session, pkg);
                return;
            }

            // The founder name and the payment are read before any refusal, so every refusal path
            // can still answer the payment id. Requests other than create and contribute carry no
            // payment and use GuildPayment.None.
            string founderName = op == ClientOp.GuildCreate ? pkg.ReadString() : null;
            var payment = op == ClientOp.GuildCreate || op == ClientOp.GuildContribute
                ? PackageCodec.ReadPayment(pkg) : GuildPayment.None;

            if (!Enabled)
            {
                Answer(session, payment, false);
                _messenger.Notice(session, "socialsystem_msg_guilds_disabled");
                return;
            }

            // Every non-admin request spends budget, including a malformed rank change that does
            // nothing.
            if (!session.TryConsumeGuildBudget(Time.time, ActionBurst, ActionWindowSeconds))
            {
                Answer(session, payment, false);
                _messenger.Notice(session, "socialsystem_msg_guild_too_fast");
                return;
            }
            EnsureIndex();

            switch (op)
            {
                case ClientOp.GuildCreate:
                    Create(session, founderName, payment);
                    break;
                case ClientOp.GuildContribute:
                    Contribute(session, payment);
                    break;
                case ClientOp.GuildInviteById:
                {
                    long targetId = pkg.ReadLong();
                    // The target may be offline. Its id is still used, together with a null
                    // session.
                    Invite(session, targetId, _sessions.TryGetByPlayer(targetId, out var target) ? target : null);
                    break;
                }
                case ClientOp.GuildInviteByName:
                {
                    // A name that resolves to nobody ends the request here, with no notice from
                    // this method.
                    var target = _resolveByName(session, pkg.ReadString());
                    if (target != null)
                        Invite(session, target.PlayerId, target);
                    break;
                }
                case ClientOp.GuildRespond:
                {
                    int guildId = pkg.ReadInt();
                    bool accept = pkg.ReadBool();
                    Respond(session, guildId, accept);
                    break;
                }
                case ClientOp.GuildLeave:
                    ChangeOwnGuild(session, guild => Book.Leave(session.PlayerId),
                        "socialsystem_msg_guild_left_self", "socialsystem_msg_guild_left");
                    break;
                case ClientOp.GuildKick:
                {
                    long targetId = pkg.ReadLong();
                    // The target's name is read from the index before the kick runs. It becomes
                    // the subject of any failure notice, such as a protected-election refusal.
                    string targetName = _members.TryGetValue(targetId, out var target) ? target.Name : null;
                    ChangeOwnGuild(session, guild => Book.Kick(session.PlayerId, targetId, SocialConfig.GuildSettings, Now),
                        "socialsystem_msg_guild_kicked", "socialsystem_msg_guild_removed", targetName);
                    break;
                }
                case ClientOp.GuildSetRank:
                {
                    long targetId = pkg.ReadLong();
                    int rank = pkg.ReadInt();
                    // The rank comes off the wire as an int. A value outside 0 to Jarl minus 1 is
                    // dropped without a notice, so leadership can change only through Transfer.
                    if (rank >= 0 && rank < (int)GuildRank.Jarl) // Newcomer | Member | Officer, Jarl excepted
                        ChangeOwnGuild(session, guild => Book.SetRank(session.PlayerId, targetId, (SocialSystem.Core.Guilds.GuildRank)rank, SocialConfig.GuildSettings, Now));
                    break;
                }
                case ClientOp.GuildTransfer:
                {
                    long targetId = pkg.ReadLong();
                    ChangeOwnGuild(session, guild => Book.Transfer(session.PlayerId, targetId));
                    break;
                }
                case ClientOp.GuildSetMessage:
                {
                    string message = pkg.ReadString();
                    ChangeOwnGuild(session, guild => Book.SetMessage(session.PlayerId, message));
                    break;
                }
                case ClientOp.GuildDisband:
                    ChangeOwnGuild(session, guild => Book.Disband(session.PlayerId));
                    break;
                case ClientOp.GuildElectionPetition:
                {
                    bool on = pkg.ReadBool();
                    ChangeOwnGuild(session, guild => Book.Petition(session.PlayerId, on, SocialConfig.GuildSettings, Now));
                    break;
                }
                case ClientOp.GuildElectionStand:
                {
                    bool on = pkg.ReadBool();
                    ChangeOwnGuild(session, guild => Book.Stand(session.PlayerId, on, SocialConfig.GuildSettings, Now));
                    break;
                }
                case ClientOp.GuildElectionVote:
                {
                    long candidateId = pkg.ReadLong();
                    // The voted notice is sent only when the vote succeeded. A failed vote gets
                    // its reason from ChangeOwnGuild instead.
                    if (ChangeOwnGuild(session, guild => Book.Vote(session.PlayerId, candidateId, SocialConfig.GuildSettings, Now)))
                        _messenger.Notice(session, "socialsystem_msg_guild_voted");
                    break;
                }
                default: // GuildAdmin is answered before the switch
                    break;
            }
        }

        private void Create(ServerSession session, string name, GuildPayment payment)
        {
            // The admin-only restriction is checked first, so a non-admin is refused whatever
            // amount was paid.
            if (SocialConfig.GuildCreateAdminOnly && !IsAdmin(session))
            {
                Answer(session, payment, false);
                _messenger.Notice(session, "socialsystem_msg_guild_create_admin_only");
                return;
            }
            int founding = SocialConfig.GuildFoundingCost;
            // The payment must match the cost exactly, so a client holding an older price is
            // refused and told the current one. Example: a founding cost of 500 and a payment of
            // 400 are refused, with 500 in the notice.
            if (payment.Amount != founding)
            {
                Answer(session, payment, false);
                _messenger.Notice(session, "socialsystem_msg_guild_cost_changed", founding.ToString());
                return;
            }
            GuildResult result = Book.Create(session.PlayerId, session.Character.Name, session.PlatformId, name, Now, out var guild);
            if (result != GuildResult.Ok)
            {
                Answer(session, payment, false);
                // For a taken name, the notice shows the trimmed name that the rules compared.
                NoticeResult(session, result, result == GuildResult.NameTaken ? SocialSystem.Core.Guilds.GuildRules.Trim(name) : null);
                return;
            }
            // The payment is answered before the commit, so the client learns that its coins were
            // kept before the guild news arrives.
            Answer(session, payment, true);
            // The empty snapshot makes every part of the new guild differ from it.
            Commit(Snapshot.Of(null), guild.Id, "socialsystem_msg_guild_left_self", "socialsystem_msg_guild_left");
            SendInvites(session); // a replaced invite must leave the client list
            _messenger.Notice(session, "socialsystem_msg_guild_created", guild.Name);
        }

        private void Invite(ServerSession session, long targetId, ServerSession connectedTarget)
        {
            // Only a guild member may invite. Whether the caller may actually invite is decided by
            // Book.Invite.
            if (GuildOf(session) == null)
            {
                NoticeResult(session, GuildResult.NotInGuild);
                return;
            }
            // Unnamed while the target is hidden: the name would let it be found.
            string name = connectedTarget != null && connectedTarget.Status != SocialSystem.Core.PresenceStatus.Invisible
                ? connectedTarget.Character.Name : null;
            // An offline target passes an empty platform id.
            GuildResult result = Book.Invite(session.PlayerId, targetId, connectedTarget?.PlatformId ?? string.Empty, SocialConfig.GuildSettings, Now);
            // Without this branch, NoticeResult would fall back to the already-in-guild text,
            // which speaks of the caller rather than the target.
            if (result == GuildResult.AlreadyInGuild && name == null)
                _messenger.Notice(session, "socialsystem_msg_guild_target_in_guild_unnamed");
            else if (result != GuildResult.Ok)
                NoticeResult(session, result, name);
            else
            {
                // The invite is stored in the book, so the store must be written again. It is
                // pushed at once only to a connected target.
                Store.MarkDirty(Time.time);
                if (name != null)
                    _messenger.Notice(session, "socialsystem_msg_guild_invite_sent", name);
                else
                    _messenger.Notice(session, "socialsystem_msg_guild_invite_sent_offline");
                if (connectedTarget != null)
                    SendInvites(connectedTarget);
            }
        }

        private void Respond(ServerSession session, int guildId, bool accept)
        {
            if (!accept)
            {
                // A decline always marks the store dirty and resends the list, whatever
                // Book.Decline found.
                Book.Decline(session.PlayerId, guildId);
                Store.MarkDirty(Time.time);
                SendInvites(session);
                return;
            }
            var wanted = Book.Find(guildId);
            // The snapshot is of the guild being joined, taken before the join. If the guild is
            // not found, the snapshot is empty.
            var before = Snapshot.Of(wanted);
            GuildResult result = Book.Accept(session.PlayerId, session.Character.Name, session.PlatformId, guildId, SocialConfig.GuildSettings, Now);
            if (result != GuildResult.Ok)
            {
                NoticeResult(session, result);
                // The list is resent on failure too, so an invite that has gone stale or expired
                // leaves the client.
                SendInvites(session);
                return;
            }
            Commit(before, guildId, "socialsystem_msg_guild_left_self", "socialsystem_msg_guild_left");
            SendInvites(session); // every invite left at once
        }

        /// <summary>
        /// Applies an action to the caller's own guild: on failure the caller
        /// is told why, on success the change is committed to the guild.
        /// </summary>
        private bool ChangeOwnGuild(ServerSession session,
            System.Func<SocialSystem.Core.Guilds.Guild, GuildResult> action,
            string leftSelfKey = null, string leftOthersKey = null, string subject = null)
        {
            var guild = GuildOf(session);
            if (guild == null)
            {
                NoticeResult(session, GuildResult.NotInGuild);
                return false;
            }
            // The action runs on the book after the snapshot is taken, so Commit can compare the
            // two states.
            var before = Snapshot.Of(guild);
            GuildResult result = action(guild);
            if (result != GuildResult.Ok)
            {
                NoticeResult(session, result, subject);
                // A pass may have opened or closed the election although the
                // action that followed refused: the guild must not wait for
                // the next tick or the next change to hear about it.
                if (before.ElectionMovedIn(guild))
                    Commit(before, guild.Id, "socialsystem_msg_guild_left_self", "socialsystem_msg_guild_left");
                return false;
            }
            // A null key falls back to the leave keys. Only the kick passes its own.
            Commit(before, guild.Id, leftSelfKey ?? "socialsystem_msg_guild_left_self", leftOthersKey ?? "socialsystem_msg_guild_left");
            return true;
        }

        private void Contribute(ServerSession session, GuildPayment payment)
        {
            // A spam of tiny pouches could turn into full writes of the book.
            if (Time.time - session.LastContributionAt < GuildContributions.CooldownSeconds)
            {
                Answer(session, payment, false);
                _messenger.Notice(session, "socialsystem_msg_guild_contribution_too_fast");
                return;
            }
            // A caller with no guild gets no snapshot, and the book's answer decides the refusal.
            var guild = GuildOf(session);
            // The push waits for the next tick; only the first snapshot since
            // the last push is kept.
            Snapshot before = guild != null && !_pendingProgress.ContainsKey(guild.Id) ? Snapshot.Of(guild) : null;
            // The settings are read once, so the cap shown in a daily-limit notice is the one that
            // was checked.
            SocialSystem.Core.Guilds.GuildSettings settings = SocialConfig.GuildSettings;
            GuildResult result = Book.Contribute(session.PlayerId, session.PlatformId, payment.Amount, settings, Now);
            if (result != GuildResult.Ok)
            {
                Answer(session, payment, false);
                // The cap is passed as the subject, and only the daily-limit notice uses it.
                NoticeResult(session, result, settings.DailyContributionCap.ToString());
                return;
            }
            // The cooldown starts only from a contribution that was accepted. Refused attempts do
            // not push it back.
            session.LastContributionAt = Time.time;
            Answer(session, payment, true);
            // When a snapshot for this guild is already pending, the older one stays, so the push
            // on the next Tick covers every contribution since then.
            if (before != null)
                _pendingProgress[guild.Id] = before;
            Store.MarkDirty(Time.time);
        }

        /// <summary>Tells the client whether its coins were kept; id 0 asks for no answer.</summary>
        private void Answer(ServerSession session, GuildPayment payment, bool accepted)
        {
            // Id 0 means the client expects no reply, so none is sent even for a refusal.
            if (payment.Id == 0)
                return;
            _messenger.Send(session, ServerOp.GuildPaymentResult, pkg =>
            {
                pkg.Write(payment.Id);
                pkg.Write(accepted);
            });
        }

        // --- administration -----------------------------------------------

        private void HandleAdmin(ServerSession session, ZPackage pkg)
        {
            // Admin rights are checked before anything is read from the package.
            if (!IsAdmin(session))
            {
                _messenger.Notice(session, "socialsystem_msg_guild_admin_only");
                return;
            }
            var action = (GuildAdminAction)pkg.ReadInt();
            int count = pkg.ReadInt();
            // At most two text arguments are accepted. A count outside 0 to 2 ends the request
            // silently, and nothing more is read.
            if (count < 0 || count > 2)
                return; // malformed request
            var args = new string[count];
            for (int i = 0; i < args.Length; i++)
                args[i] = pkg.ReadString();

            if (!Enabled)
            {
                _messenger.Notice(session, "socialsystem_msg_guilds_disabled");
                return;
            }
            EnsureIndex();
            // The text result of the command travels as the argument of a single notice.
            _messenger.Notice(session, "socialsystem_msg_guild_admin_result", RunAdmin(action, args));
        }

        private string RunAdmin(GuildAdminAction action, string[] args)
        {
            switch (action)
            {
                case GuildAdminAction.List:
                    // One line per guild. The Jarl part is blank for a guild that has none.
                    return Book.Guilds.Count == 0 ? "No guilds."
                        : string.Join("\n", Book.Guilds.Select(g => $"{g.Id}: {g.Name}, level {g.Level}, {g.Members.Count} member(s), Jarl {g.Jarl?.Name}"));

                case GuildAdminAction.Info:
                {
                    var guild = args.Length == 0 ? null : FindGuild(args[0]);
                    if (guild == null)
                        return "Unknown guild. Use the id or the name from 'list'.";
                    var notes = new System.Text.StringBuilder($"{guild.Id}: {guild.Name}, level {guild.Level}, {guild.TotalContributed} coins");
                    // Members are listed from the highest rank down, with last seen shown in UTC.
                    foreach (var member in guild.Members.OrderByDescending(m => m.Rank))
                        notes.Append($"\n  {member.Name} ({member.PlayerId}) {member.Rank}, {member.Contributed} coins, last seen "
                            + System.DateTimeOffset.FromUnixTimeSeconds(member.LastSeen).UtcDateTime.ToString("yyyy-MM-dd HH:mm") + " UTC");
                    return notes.ToString();
                }

                case GuildAdminAction.Rename:
                {
                    // Both arguments are needed. Without the second, the usage text is returned
                    // even when the guild exists.
                    var guild = args.Length > 1 ? FindGuild(args[0]) : null;
                    if (guild == null)
                        return "Usage: rename <id> <name>";
                    var before = Snapshot.Of(guild);
                    if (!Book.AdminRename(guild.Id, args[1]))
                        return "Name invalid or taken.";
                    Commit(before, guild.Id, "socialsystem_msg_guild_left_self", "socialsystem_msg_guild_left");
                    // The name is read back from the guild, so the reply shows it as the book
                    // stored it.
                    return $"Renamed to {guild.Name}.";
                }

                case GuildAdminAction.Disband:
                {
                    var guild = args.Length == 0 ? null : FindGuild(args[0]);
                    if (guild == null)
                        return "Unknown guild.";
                    var before = Snapshot.Of(guild);
                    // The snapshot was taken first, so the commit sees every member leave. The
                    // guild object can still be read for the reply afterwards.
                    Book.AdminDisband(guild.Id);
                    Commit(before, guild.Id, "socialsystem_msg_guild_left_self", "socialsystem_msg_guild_left");
                    return $"Dissolved {guild.Name}.";
                }

                case GuildAdminAction.SetLevel:
                {
                    var guild = args.Length < 2 ? null : FindGuild(args[0]);
                    if (guild == null)
                        return "Usage: setlevel <id|guild name> <level>";
                    // Levels outside 1 to MaxLevel, or text that is not a whole number, are refused
                    // before anything changes.
                    if (!int.TryParse(args[1], out int level) || level < 1 || level > GuildLevels.MaxLevel)
                        return $"The level is a whole number from 1 to {GuildLevels.MaxLevel}.";
                    var before = Snapshot.Of(guild);
                    Book.AdminSetLevel(guild.Id, level);
                    Commit(before, guild.Id, "socialsystem_msg_guild_left_self", "socialsystem_msg_guild_left");
                    // The reply reads the level and coin total back from the guild after the book
                    // has set them.
                    return $"{guild.Name} is level {guild.Level} now ({guild.TotalContributed} coins).";
                }

                case GuildAdminAction.EndElection:
                {
                    var guild = args.Length == 0 ? null : FindGuild(args[0]);
                    if (guild == null)
                        return "Unknown guild. Use the id or the name from 'list'.";
                    // With elections switched off, no phase is ended, even for a guild that still
                    // has an election.
                    if (!SocialConfig.GuildElectionsEnabled)
                        return "Guild elections are switched off on this server.";
                    var before = Snapshot.Of(guild);
                    if (!Book.AdminEndElectionPhase(guild.Id, SocialConfig.GuildSettings, Now))
                        return $"{guild.Name} has no election.";
                    // The board, the petitions and the verdict may all have changed.
                    Commit(before, guild.Id, "socialsystem_msg_guild_left_self", "socialsystem_msg_guild_left");
                    return $"Election of {guild.Name}: phase ended.";
                }

                case GuildAdminAction.Remove:
                case GuildAdminAction.SetJarl:
                {
                    if (args.Length == 0)
                        return "Name a character.";
                    if (!TryFindMember(args[0], out var target, out var error))
                        return error;
                    // The member came from _members, so its id is also a key in _guildOf.
                    var guild = _guildOf[target.PlayerId];
                    var before = Snapshot.Of(guild);
                    bool changed = action == GuildAdminAction.Remove
                        ? Book.AdminRemove(target.PlayerId)
                        : Book.AdminSetJarl(target.PlayerId);
                    if (!changed)
                        return "Nothing to change.";
                    // Removal and a new Jarl both commit with the kick keys.
                    Commit(before, guild.Id, "socialsystem_msg_guild_kicked", "socialsystem_msg_guild_removed");
                    return action == GuildAdminAction.Remove
                        ? $"Removed {target.Name} from {guild.Name}."
                        : $"{target.Name} leads {guild.Name} now.";
                }

                default:
                    return "Unknown command.";
            }
        }

        private SocialSystem.Core.Guilds.Guild FindGuild(string idOrName)
        {
            // A numeric argument is always taken as an id. A guild whose name is only digits can
            // therefore be found by its id alone.
            return int.TryParse(idOrName, out int id) ? Book.Find(id)
                : Book.Guilds.FirstOrDefault(g => string.Equals(g.Name, idOrName, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Resolves a guild member by name from the roster, so offline members count too.</summary>
        private bool TryFindMember(string name, out GuildMember member, out string error)
        {
            // The search runs over the whole roster, case-insensitively, so offline members can be
            // matched. A name shared by several members is refused rather than guessed.
            var matches = _members.Values.Where(m => string.Equals(m.Name, name, System.StringComparison.OrdinalIgnoreCase)).ToList();
            member = matches.Count == 1 ? matches[0] : null;
            // The error text is set on success too, but it is only meant to be read when the
            // result is false.
            error = matches.Count == 0 ? $"No guild member named {name}."
                : $"Several guild members are named {name}; remove them one by one.";
            return member != null;
        }

        private static bool IsAdmin(ServerSession session)
        {
            // A local session is always an admin. A remote one needs ZNet's admin list, checked by
            // the socket's host name. Any other session kind is refused.
            switch (session.Kind)
            {
                case SessionKind.Local:
                    return true;
                case SessionKind.Remote:
                    return ZNet.instance != null && ZNet.instance.IsAdmin(session.Peer.m_socket.GetHostName());
                default:
                    return false;
            }
        }

        private void CommitPromotions()
        {
            // Every affected guild is announced once, whoever was promoted.
            foreach (var promoted in _promoted.GroupBy(playerId => _guildOf[playerId]))
            {
                // Book.Tick has already raised these ranks, so the snapshot is taken after the
                // promotion and each promoted player is set back to Newcomer in it. Commit then
                // sees the rank change.
                Snapshot before = Snapshot.Of(promoted.Key);
                foreach (long playerId in promoted)
                    before.SetRank(playerId, SocialSystem.Core.Guilds.GuildRank.Newcomer);
                Commit(before, promoted.Key.Id, "socialsystem_msg_guild_left_self", "socialsystem_msg_guild_left");
            }
        }

        private void RaiseRelations(long playerId, IEnumerable<long> others)
        {
            // Nothing is raised when the event has no subscribers or the player is not connected.
            if (RelationChanged == null || !_sessions.IsConnected(playerId))
                return;
            foreach (long other in others)
                if (other != playerId && _sessions.IsConnected(other))
                    RelationChanged(playerId, other);
        }

        // --- replies ------------------------------------------------------

        private void NoticeMembers(SocialSystem.Core.Guilds.Guild guild, string key, string arg, long except = 0)
        {
            // With the default except of 0, no member is left out.
            foreach (var member in guild.Members)
            {
                ServerSession mate;
                if (member.PlayerId != except && TryGetVerifiedSession(member, out mate))
                    _messenger.Notice(mate, key, arg);
            }
        }

        private void NoticeResult(ServerSession session, GuildResult result, string subject = null)
        {
            // A result with no case here, such as Ok, sends nothing.
            switch (result)
            {
                case GuildResult.NotAllowed:
                    _messenger.Notice(session, "socialsystem_msg_guild_not_allowed");
                    break;
                case GuildResult.InvalidName:
                    _messenger.Notice(session, "socialsystem_msg_guild_name_invalid",
                        GuildRules.NameMin.ToString(),
                        GuildRules.NameMax.ToString());
                    break;
                case GuildResult.NameTaken:
                    _messenger.Notice(session, "socialsystem_msg_guild_name_taken", subject);
                    break;
                case GuildResult.ContributionInvalid:
                    _messenger.Notice(session, "socialsystem_msg_guild_contribution_invalid",
                        GuildContributions.Min.ToString(), GuildContributions.Max.ToString());
                    break;
                case GuildResult.DailyLimit:
                    _messenger.Notice(session, "socialsystem_msg_guild_daily_limit", subject);
                    break;
                case GuildResult.ContributionsOff:
                    _messenger.Notice(session, "socialsystem_msg_guild_contributions_off");
                    break;
                case GuildResult.AlreadyInGuild:
                    if (subject != null)
                        _messenger.Notice(session, "socialsystem_msg_guild_target_in_guild", subject);
                    else
                        _messenger.Notice(session, "socialsystem_msg_guild_already_in_guild");
                    break;
                case GuildResult.NotInGuild:
                // An account mismatch is reported as not being in a guild, the same way GuildOf
                // treats it.
                case GuildResult.AccountMismatch:
                    _messenger.Notice(session, "socialsystem_msg_guild_not_in_guild");
                    break;
                case GuildResult.GuildFull:
                    _messenger.Notice(session, "socialsystem_msg_guild_full");
                    break;
                case GuildResult.NoInvite:
                    _messenger.Notice(session, "socialsystem_msg_guild_no_invite");
                    break;
                case GuildResult.TargetNotMember:
                    _messenger.Notice(session, "socialsystem_msg_guild_target_not_member");
                    break;
                case GuildResult.KickLimit:
                    _messenger.Notice(session, "socialsystem_msg_guild_kick_limit");
                    break;
                case GuildResult.NotLastMember:
                    _messenger.Notice(session, "socialsystem_msg_guild_not_last_member");
                    break;
                case GuildResult.TooManyInvites:
                    _messenger.Notice(session, "socialsystem_msg_guild_too_many_invites",
                        GuildRules.MaxOpenInvites.ToString());
                    break;
                case GuildResult.ElectionRunning:
                    _messenger.Notice(session, "socialsystem_msg_guild_election_running");
                    break;
                case GuildResult.ElectionProtected:
                    _messenger.Notice(session, "socialsystem_msg_guild_election_protected", subject);
                    break;
                case GuildResult.NotEligible:
                    _messenger.Notice(session, "socialsystem_msg_guild_not_eligible");
                    break;
                case GuildResult.NoElection:
                    _messenger.Notice(session, "socialsystem_msg_guild_no_election");
                    break;
                case GuildResult.AlreadyVoted:
                    _messenger.Notice(session, "socialsystem_msg_guild_already_voted");
                    break;
                case GuildResult.ElectionResting:
                    _messenger.Notice(session, "socialsystem_msg_guild_election_resting");
                    break;
                case GuildResult.TooFewVoters:
                    _messenger.Notice(session, "socialsystem_msg_guild_election_too_few_voters",
                        GuildElections.MinPetitions.ToString());
                    break;
                case GuildResult.ElectionsOff:
                    _messenger.Notice(session, "socialsystem_msg_guild_elections_off");
                    break;
            }
        }

        private void SendState(ServerSession session)
        {
            var guild = GuildOf(session);
            if (guild == null)
            {
                SendNoGuild(session);
                return;
            }
            // The viewer's rank decides which member fields each entry reveals.
            var viewer = guild.Find(session.PlayerId);
            _messenger.Send(session, ServerOp.GuildState, pkg => PackageCodec.WriteGuildState(pkg,
                Head(guild), true, guild.Members.Select(member => View(member, viewer.Rank)).ToList(), System.Array.Empty<long>()));
            var settings = SocialConfig.GuildSettings;
            long now = Now;
            // The election view follows right after the state, built from the shared part for this
            // one viewer.
            SendElection(session, SocialSystem.Core.Guilds.GuildElections.SharedView(guild, settings.Election, now), guild, viewer, settings, now);
        }

        private void SendNoGuild(ServerSession session)
        {
            _messenger.Send(session, ServerOp.GuildState, pkg => PackageCodec.WriteGuildState(pkg,
                SocialSystem.Core.Guilds.GuildView.None, true, System.Array.Empty<SocialSystem.Core.Guilds.GuildMemberView>(), System.Array.Empty<long>()));
            // The never-in-a-guild state of the election: a client that kept an
            // old sheet open must not go on showing it.
            _messenger.Send(session, ServerOp.GuildElection, pkg => PackageCodec.WriteGuildElection(pkg,
                SocialSystem.Core.Guilds.GuildElectionView.None));
        }

        /// <summary>
        /// The election of a guild, for every connected member of it: the
        /// shared part is built once, the rest per member.
        /// </summary>
        private void SendElection(SocialSystem.Core.Guilds.Guild guild, SocialSystem.Core.Guilds.GuildSettings settings, long now)
        {
            // The shared view is built lazily, only once the first verified member is found
            // online. It is not built at all when nobody is connected.
            SocialSystem.Core.Guilds.GuildElectionView shared = null;
            foreach (var member in guild.Members)
            {
                ServerSession mate;
                if (TryGetVerifiedSession(member, out mate))
                {
                    if (shared == null)
                        shared = SocialSystem.Core.Guilds.GuildElections.SharedView(guild, settings.Election, now);
                    SendElection(mate, shared, guild, member, settings, now);
                }
            }
        }

        private void SendElection(ServerSession session, SocialSystem.Core.Guilds.GuildElectionView shared,
            SocialSystem.Core.Guilds.Guild guild, GuildMember member, SocialSystem.Core.Guilds.GuildSettings settings, long now)
        {
            // The per-member part is added to the shared view for this viewer and sent to that
            // session only.
            var view = SocialSystem.Core.Guilds.GuildElections.ViewFor(shared, guild, member, settings, now);
            _messenger.Send(session, ServerOp.GuildElection, pkg => PackageCodec.WriteGuildElection(pkg, view));
        }

        private void SendDirectory(ServerSession session)
        {
            // A disabled service sends the disabled flag with an empty list rather than the book's
            // guilds.
            _messenger.Send(session, ServerOp.GuildDirectory, pkg => PackageCodec.WriteGuildDirectory(pkg,
                Enabled, Enabled ? Book.Guilds : System.Array.Empty<SocialSystem.Core.Guilds.Guild>()));
        }

        private void SendInvites(ServerSession session)
        {
            long now = Now;
            var invites = new List<SocialSystem.Core.Guilds.GuildInviteView>();
            foreach (var invite in Book.Invites)
            {
                // Only this player's invites that have not expired are kept.
                if (invite.PlayerId != session.PlayerId || invite.IsExpired(now))
                    continue;
                var guild = Book.Find(invite.GuildId);
                // An invite to a guild that no longer exists is dropped.
                if (guild == null)
                    continue;
                // An inviter who has since left the guild appears with an empty name.
                string inviter = guild.Find(invite.InviterId)?.Name ?? string.Empty;
                invites.Add(new SocialSystem.Core.Guilds.GuildInviteView(guild.Id, guild.Name, new SocialSystem.Core.CharacterRef(invite.InviterId, inviter), invite.ExpiresAt));
            }
            // The list is always sent, even when empty, so the client replaces its copy and drops
            // invites that are gone.
            _messenger.Send(session, ServerOp.GuildInvites, pkg => PackageCodec.WriteGuildInvites(pkg, invites));
        }

        private static SocialSystem.Core.Guilds.GuildView Head(SocialSystem.Core.Guilds.Guild guild)
        {
            // The header fields of the guild shared by every member view.
            return new SocialSystem.Core.Guilds.GuildView(guild.Id, guild.Name, guild.Message, guild.TotalContributed, guild.CreatedAt);
        }

        /// <summary>
        /// Hides the attainments that the viewer may not see, so the HUD never
        /// holds a number it would not display.
        /// </summary>
        private static SocialSystem.Core.Guilds.GuildMemberView View(SocialSystem.Core.Guilds.GuildMember member, SocialSystem.Core.Guilds.GuildRank viewer)
        {
            // When the rules hide a member from this viewer, last seen and contributed are sent as
            // 0 and the level as UnknownLevel. Id, name, rank and join time are always sent.
            bool shown = SocialSystem.Core.Guilds.GuildRules.ShowsLastSeen(viewer, member.Rank);
            return new SocialSystem.Core.Guilds.GuildMemberView(member.PlayerId, member.Name, member.Rank, member.JoinedAt,
                shown ? member.LastSeen : 0L, shown ? member.Contributed : 0L, shown ? member.Level : PresenceInfo.UnknownLevel);
        }

        private bool TryGetVerifiedSession(GuildMember member, out ServerSession session)
        {
            // A connected session counts only when its platform id matches the member record's.
            // Another account using the same character id gets no guild traffic.
            return _sessions.TryGetByPlayer(member.PlayerId, out session) && session.PlatformId == member.PlatformId;
        }

        private void EnsureIndex()
        {
            // A missing store gives a null book. That equals a null _indexedBook, so no rebuild
            // happens then.
            if (!ReferenceEquals(Store?.Book, _indexedBook))
            {
                // Pending snapshots describe guilds of the old book, so they are dropped before
                // any of them is committed.
                _pendingProgress.Clear();
                // A (re)load restarts the election checks from now.
                _electionCheckedAt = Now;
                Reindex();
            }
        }

        private void Reindex()
        {
            _members.Clear();
            _guildOf.Clear();
            _indexedBook = Store?.Book;
            // Without a book, both dictionaries stay empty.
            if (_indexedBook == null)
                return;
            foreach (var guild in _indexedBook.Guilds)
                foreach (var member in guild.Members)
                {
                    // If a player id appeared in two guilds, the later guild in the book's order
                    // would win.
                    _members[member.PlayerId] = member;
                    _guildOf[member.PlayerId] = guild;
                }
        }
    }
}
