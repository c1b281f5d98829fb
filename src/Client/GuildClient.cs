/*
 * Keeps the client's view of its own guild and turns player actions into server requests. Action
 * methods such as Create, Contribute, Kick or Vote write their arguments through the injected
 * _send delegate. Server replies come back through Handle, which routes each ServerOp to a handler
 * that rebuilds the cached state and usually calls _raiseChanged. The Can* checks read the cached
 * Guild, the local player's rank and the config switches, so their answers follow the last package
 * received. Reset clears everything, including the first-reply flags, so the next state and
 * election packages count as login replies again.
 */
using System;
using System.Collections.Generic;
using SocialSystem.Core;
using SocialSystem.Core.Guilds;
using SocialSystem.Networking;

namespace SocialSystem.Client
{
    /// <summary>
    /// Своя гильдия со стороны клиента: состав, приглашения, чат, взносы и выборы.
    /// Здесь же решается, чье присутствие скрыто от игрока в зависимости от званий.
    /// </summary>
    internal sealed class GuildClient
    {
        /// <summary>
        /// Takes an operation and a callback that writes its payload; Leave and Disband pass null
        /// for the callback.
        /// </summary>
        private readonly Action<ClientOp, Action<ZPackage>> _send;
        private readonly Action _raiseChanged;

        /// <summary>
        /// Maps a player id to that player's guild entry. The whole dictionary is replaced on each
        /// GuildDirectory package, and CanInvite refuses any player listed here.
        /// </summary>
        private Dictionary<long, GuildDirectoryEntry> _directory = new Dictionary<long, GuildDirectoryEntry>();
        private Dictionary<int, GuildDirectoryGuild> _guilds = new Dictionary<int, GuildDirectoryGuild>();
        /// <summary>
        /// Recomputed on each directory package; CrownGuildId reports 0 in its place while guild
        /// levels are off.
        /// </summary>
        private int _crownGuildId;
        /// <summary>
        /// Stays false until the first GuildState after construction or Reset. That first state
        /// shows the guild message and never counts as a level-up.
        /// </summary>
        private bool _stateReceived;
        /// <summary>
        /// Separates the first election reply, which only reports an election already running, from
        /// later replies that raise phase-change events.
        /// </summary>
        private bool _electionReceived;
        /// <summary>
        /// Read from the directory package; Available also requires guilds to be enabled in config.
        /// </summary>
        private bool _available;

        private readonly List<GuildInviteView> _invites = new List<GuildInviteView>();
        /// <summary>
        /// Guild ids already announced, so a repeated invite list does not raise InviteReceived
        /// again for the same guild.
        /// </summary>
        private readonly HashSet<int> _knownInvites = new HashSet<int>();

        /// <summary>
        /// Replaced by a new GuildView on each state package rather than changed in place.
        /// </summary>
        public GuildView Guild { get; private set; } = GuildView.None;
        public GuildElectionView Election { get; private set; } = GuildElectionView.None;

        public GuildClient(Action<ClientOp, Action<ZPackage>> send, Action raiseChanged)
        {
            _send = send;
            _raiseChanged = raiseChanged;

            // These switches change what Available, ElectionRunning and CrownGuildId return
            // without any package arriving, so listeners are told through the same change
            // callback.
            SocialConfig.GuildElectionsChanged += raiseChanged;
            SocialConfig.GuildsEnabledChanged += raiseChanged;
            SocialConfig.GuildLevelsChanged += raiseChanged;
        }

        /// <summary>Гильдия с короной за высший уровень; 0, если уровни выключены.</summary>
        public int CrownGuildId => SocialConfig.GuildLevelsEnabled ? _crownGuildId : 0;

        /// <summary>Помечена ли гильдия короной.</summary>
        public bool WearsCrown(int guildId)
        {
            // The zero check matters: with levels off, CrownGuildId is 0, and without the check
            // WearsCrown(0) would return true for "no guild".
            return guildId != 0 && guildId == CrownGuildId;
        }

        /// <summary>
        /// Goes up on every directory package and on Reset, never down, so a consumer can detect a
        /// new directory by comparing numbers.
        /// </summary>
        public int DirectoryVersion { get; private set; }

        /// <summary>Выборы включены в настройках и в своей гильдии идут.</summary>
        public bool ElectionRunning => SocialConfig.GuildElectionsEnabled && Election.Phase != ElectionPhase.None;

        public bool Available => _available && SocialConfig.GuildsEnabled;
        public bool InGuild => !Guild.IsNone;
        public IReadOnlyList<GuildInviteView> Invites => _invites;
        /// <summary>
        /// Falls back to Newcomer whenever the local player is not among the members, including
        /// when not in a guild.
        /// </summary>
        public GuildRank OwnRank => TryGetMember(SocialClient.LocalPlayerId, out var own) ? own.Rank : GuildRank.Newcomer;

        /// <summary>
        /// Linear scan of the current members; the first row with a matching id is returned.
        /// </summary>
        public bool TryGetMember(long playerId, out GuildMemberView member)
        {
            foreach (var candidate in Guild.Members)
            {
                if (candidate.PlayerId == playerId)
                {
                    member = candidate;
                    return true;
                }
            }
            member = default;
            return false;
        }

        /// <summary>
        /// Excludes the local player, so the rank and kick checks built on it can never target
        /// oneself.
        /// </summary>
        public bool IsGuildmate(long playerId) =>
            playerId != SocialClient.LocalPlayerId && TryGetMember(playerId, out _);

        public bool TryGetGuildOf(long playerId, out GuildDirectoryEntry entry) =>
            _directory.TryGetValue(playerId, out entry);

        public bool TryGetGuildInfo(int guildId, out GuildDirectoryGuild guild) =>
            _guilds.TryGetValue(guildId, out guild);

        /// <summary>Присутствие согильдийца скрыто, если одно из двух званий не позволяет видеть детали.</summary>
        public bool HidesPresenceOf(long playerId) =>
            TryGetMember(playerId, out var member) && playerId != SocialClient.LocalPlayerId &&
            (!GuildRules.SeesDetails(OwnRank) || !GuildRules.SeesDetails(member.Rank));

        /// <summary>
        /// Inviting needs an inviting rank, and the target must be absent from the directory,
        /// meaning in no guild this client knows of.
        /// </summary>
        public bool CanInvite(long playerId) =>
            Available && InGuild && playerId != SocialClient.LocalPlayerId &&
            GuildRules.CanInvite(OwnRank) && !_directory.ContainsKey(playerId);

        /// <summary>Пока идут выборы, участника с правом голоса исключить нельзя.</summary>
        public bool CanKick(long playerId) =>
            IsGuildmate(playerId) && TryGetMember(playerId, out var member) &&
            GuildRules.CanKick(OwnRank, member.Rank) &&
            !(ElectionRunning && GuildElections.IsEligible(member.Rank, member.JoinedAt,
                SocialConfig.GuildSettings.Election, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));

        /// <summary>
        /// Blocked for the whole election. The target rank is the next enum value, and the Jarl
        /// check keeps that step from passing the top rank.
        /// </summary>
        public bool CanPromote(long playerId) =>
            !ElectionRunning && IsGuildmate(playerId) && TryGetMember(playerId, out var member) &&
            member.Rank < GuildRank.Jarl &&
            GuildRules.CanSetRank(OwnRank, member.Rank, member.Rank + 1);

        /// <summary>
        /// The joining-time rule applies only when the step down lands on Newcomer. For example,
        /// demoting from the rank just above Newcomer needs CanBecomeNewcomer, while higher
        /// demotions do not.
        /// </summary>
        public bool CanDemote(long playerId) =>
            // Шаг вниз до новичка подчиняется тем же срокам, что и вступление.
            !ElectionRunning && IsGuildmate(playerId) && TryGetMember(playerId, out var member) &&
            member.Rank > GuildRank.Newcomer &&
            GuildRules.CanSetRank(OwnRank, member.Rank, member.Rank - 1) &&
            (member.Rank - 1 != GuildRank.Newcomer ||
             GuildRules.CanBecomeNewcomer(member.Rank, member.JoinedAt, SocialConfig.GuildSettings,
                 DateTimeOffset.UtcNow.ToUnixTimeSeconds()));

        /// <summary>
        /// Only a Jarl can hand over, and only to someone above Newcomer.
        /// </summary>
        public bool CanTransfer(long playerId) =>
            // Пока идут выборы, власть можно передать только преемнику.
            OwnRank == GuildRank.Jarl && IsGuildmate(playerId) && TryGetMember(playerId, out var member) &&
            member.Rank > GuildRank.Newcomer &&
            (!ElectionRunning || Successor is { } leader && leader.PlayerId == playerId);

        /// <summary>Лучший преемник среди остальных членов гильдии.</summary>
        public GuildMemberView? Successor
        {
            // The first other member becomes the best candidate. Each later member replaces it
            // when IsBetterSuccessor ranks that member higher. Returns null when nobody else is in
            // the guild.
            get
            {
                GuildMemberView? best = null;
                foreach (var member in Guild.Members)
                {
                    if (member.PlayerId == SocialClient.LocalPlayerId)
                        continue;
                    if (best is not { } leader || GuildRules.IsBetterSuccessor(
                            member.Rank, member.JoinedAt, member.PlayerId,
                            leader.Rank, leader.JoinedAt, leader.PlayerId))
                        best = member;
                }
                return best;
            }
        }

        public bool CanEditMessage => InGuild && GuildRules.CanEditMessage(OwnRank);

        /// <summary>Распустить гильдию может только глава, оставшийся в ней один.</summary>
        public bool CanDisband => InGuild && OwnRank == GuildRank.Jarl && Guild.Members.Count == 1;

        /// <summary>Основать гильдию, оплатив взнос за основание, если он задан.</summary>
        public void Create(string name)
        {
            // With a founding cost of zero or less, no coins are taken and GuildPayment.None is
            // sent.
            int cost = SocialConfig.GuildFoundingCost;
            GuildPayment payment = GuildPayment.None;
            // TryPay has already shown the reason for a failure, so this returns without sending
            // anything.
            if (cost > 0 && !TryPay(cost, contribution: false, out payment)) return;

            _send(ClientOp.GuildCreate, pkg =>
            {
                // A null name goes out as an empty string.
                pkg.Write(name ?? string.Empty);
                PackageCodec.WritePayment(pkg, payment);
            });
        }

        public void Contribute(int amount)
        {
            if (!InGuild)
            {
                Notifications.Show("socialsystem_msg_guild_not_in_guild");
                return;
            }
            // The Min to Max range is checked before any coins are taken, and the message shows
            // the same bounds.
            if (amount < GuildContributions.Min || amount > GuildContributions.Max)
            {
                Notifications.Show("socialsystem_msg_guild_contribution_invalid", GuildContributions.Min, GuildContributions.Max);
                return;
            }
            // Coins are reserved locally before sending. The payment id in the package ties this
            // request to its later GuildPaymentResult.
            if (!TryPay(amount, contribution: true, out var payment)) return;

            _send(ClientOp.GuildContribute, pkg => PackageCodec.WritePayment(pkg, payment));
        }

        public void Invite(long playerId) =>
            _send(ClientOp.GuildInviteById, pkg => pkg.Write(playerId));

        public void InviteByName(string name) =>
            _send(ClientOp.GuildInviteByName, pkg => pkg.Write(name ?? string.Empty));

        public void Respond(int guildId, bool accept) =>
            _send(ClientOp.GuildRespond, pkg =>
            {
                pkg.Write(guildId);
                pkg.Write(accept);
            });

        public void Leave() => _send(ClientOp.GuildLeave, null);

        public void Kick(long playerId) => _send(ClientOp.GuildKick, pkg => pkg.Write(playerId));

        public void SetRank(long playerId, GuildRank rank) =>
            _send(ClientOp.GuildSetRank, pkg =>
            {
                pkg.Write(playerId);
                pkg.Write((int)rank);
            });

        public void Transfer(long playerId) => _send(ClientOp.GuildTransfer, pkg => pkg.Write(playerId));

        /// <summary>
        /// The message is passed through GuildRules.CleanMessage before it is written.
        /// </summary>
        public void SetMessage(string text) =>
            _send(ClientOp.GuildSetMessage, pkg => pkg.Write(GuildRules.CleanMessage(text)));

        public void Disband() => _send(ClientOp.GuildDisband, null);

        public void Petition(bool on) => _send(ClientOp.GuildElectionPetition, p => p.Write(on));

        public void Stand(bool on) => _send(ClientOp.GuildElectionStand, p => p.Write(on));

        public void Vote(long candidateId) => _send(ClientOp.GuildElectionVote, p => p.Write(candidateId));

        public void SendChat(string text)
        {
            // The text is trimmed with a limit of 200. Empty results are dropped silently, before
            // the guild check, so blank input shows no notice.
            var message = SocialClient.TrimMessage(text, 200);
            if (message.Length == 0) return;

            if (!InGuild)
            {
                Notifications.Show("socialsystem_msg_guild_not_in_guild");
                return;
            }
            _send(ClientOp.GuildChat, pkg => pkg.Write(message));
        }

        /// <summary>
        /// The count goes first so the reader knows how many strings follow; null entries are
        /// written as empty strings.
        /// </summary>
        public void Admin(GuildAdminAction action, string[] args) =>
            _send(ClientOp.GuildAdmin, pkg =>
            {
                pkg.Write((int)action);
                pkg.Write(args.Length);
                foreach (var arg in args) pkg.Write(arg ?? string.Empty);
            });

        public void Handle(ServerOp op, ZPackage pkg)
        {
            switch (op)
            {
                case ServerOp.GuildState: OnState(pkg); break;
                case ServerOp.GuildDirectory:
                    // The members, the availability flag and the guild table are all replaced from
                    // one package.
                    _directory = PackageCodec.ReadGuildDirectory(pkg, out _available, out _guilds);
                    // The crown holder is recomputed from the fresh guild list.
                    _crownGuildId = GuildLevels.CrownHolder(_guilds.Values);
                    DirectoryVersion++;
                    _raiseChanged();
                    break;
                // C# evaluates arguments left to right, so the int is read before the bool,
                // matching the package layout.
                case ServerOp.GuildPaymentResult: OnPaymentResult(pkg.ReadInt(), pkg.ReadBool()); break;
                case ServerOp.GuildInvites: OnInvites(PackageCodec.ReadGuildInvites(pkg)); break;
                case ServerOp.GuildChatReceived: OnChat(pkg); break;
                case ServerOp.GuildElection: OnElection(PackageCodec.ReadGuildElection(pkg)); break;
            }
        }

        /// <summary>
        /// DirectoryVersion is incremented rather than zeroed, so a consumer still sees a change.
        /// No change callback is raised here.
        /// </summary>
        public void Reset()
        {
            Guild = GuildView.None;
            Election = GuildElectionView.None;
            _directory = new Dictionary<long, GuildDirectoryEntry>();
            _guilds = new Dictionary<int, GuildDirectoryGuild>();
            _invites.Clear();
            _knownInvites.Clear();
            Payments.Reset();
            _crownGuildId = 0;
            DirectoryVersion++;
            _stateReceived = false;
            _electionReceived = false;
            _available = false;
        }

        private void OnState(ZPackage pkg)
        {
            // When full is false, the package is a partial update for the current guild. Members
            // not listed as departed and not resent are carried over.
            PackageCodec.ReadGuildState(pkg, out var full, out var guild, out var members, out var departed);

            var incoming = new GuildView(guild.Id, guild.Name, guild.Message, guild.TotalContributed,
                guild.CreatedAt);
            // A None guild leaves the new view with no members, whatever rows came in.
            if (!guild.IsNone)
            {
                // Example of a partial merge: current A, B, C; package rows [B'] and departed [C].
                // A is carried over, C is dropped and B' is appended, giving A, B'.
                if (!full && guild.Id == Guild.Id)
                {
                    foreach (var member in Guild.Members)
                        if (!departed.Contains(member.PlayerId)
                            && !members.Exists(row => row.PlayerId == member.PlayerId))
                            incoming.Members.Add(member);
                }
                incoming.Members.AddRange(members);
            }

            // This is computed from the old Guild before it is replaced; after the assignment both
            // values would be equal.
            var levelBefore = GuildLevels.LevelFor(Guild.TotalContributed);
            var levelAfter = GuildLevels.LevelFor(incoming.TotalContributed);
            // Only a partial update for the same guild counts, so logging in, joining or switching
            // guilds never raises LevelReached.
            var levelUp = _stateReceived && !full && !guild.IsNone && guild.Id == Guild.Id
                          && levelAfter > levelBefore;

            Guild = incoming;
            // Выборы чужой или прежней гильдии больше не показываются.
            if (Election.GuildId != incoming.Id) Election = GuildElectionView.None;

            // The second argument is what MilestoneBetween returns for the two levels.
            if (levelUp)
                LevelReached?.Invoke(levelAfter, GuildLevels.MilestoneBetween(levelBefore, levelAfter));

            // The guild message is shown once, on the first state after construction or Reset.
            if (!_stateReceived)
            {
                _stateReceived = true;
                if (!string.IsNullOrEmpty(incoming.Message))
                    MessageOnLogin?.Invoke(incoming.Message);
            }
            _raiseChanged();
        }

        public event Action<GuildInviteView>? InviteReceived;

        public event Action<int>? InviteWithdrawn;

        public event Action? ElectionStarted;

        public event Action? VotingStarted;

        public event Action<string>? ElectionEnded;

        public event Action<GuildElectionView>? ElectionRunningOnLogin;

        public event Action<int, bool>? LevelReached;

        private void OnElection(GuildElectionView next)
        {
            var previous = Election;
            // The first reply after construction or Reset only reports an election already in
            // progress and never raises a transition event.
            var firstReply = !_electionReceived;
            _electionReceived = true;
            Election = next;

            if (firstReply)
            {
                if (ElectionRunning)
                    ElectionRunningOnLogin?.Invoke(next);
            }
            else if (SocialConfig.GuildElectionsEnabled && next.GuildId != 0 && next.GuildId == previous.GuildId
                     && next.Phase != previous.Phase)
            {
                // Checked in order: from None means started; otherwise entering Voting means
                // voting; otherwise returning to None means ended, with the current Jarl's name.
                // Any other phase change raises nothing.
                if (previous.Phase == ElectionPhase.None) ElectionStarted?.Invoke();
                else if (next.Phase == ElectionPhase.Voting) VotingStarted?.Invoke();
                else if (next.Phase == ElectionPhase.None) ElectionEnded?.Invoke(Guild.JarlName);
            }
            _raiseChanged();
        }

        private void OnInvites(List<GuildInviteView> invites)
        {
            // Each package carries the full invite list, which replaces the old one.
            _invites.Clear();
            _invites.AddRange(invites);

            var current = new HashSet<int>();
            foreach (var invite in invites)
            {
                current.Add(invite.GuildId);
                // HashSet.Add returns true only for an id not seen before, so each guild's invite
                // is announced once.
                if (_knownInvites.Add(invite.GuildId))
                    InviteReceived?.Invoke(invite);
            }
            // Ids missing from the new list are removed, and InviteWithdrawn is raised for each
            // one.
            _knownInvites.RemoveWhere(guildId =>
            {
                if (current.Contains(guildId)) return false;
                InviteWithdrawn?.Invoke(guildId);
                return true;
            });

            _raiseChanged();
        }

        private bool TryPay(int amount, bool contribution, out GuildPayment payment)
        {
            payment = GuildPayment.None;

            // The cooldown is checked first; only afterwards is Payments asked to take the coins.
            if (Payments.IsCoolingDown)
            {
                Notifications.Show("socialsystem_msg_guild_contribution_too_fast");
                return false;
            }

            // Any refusal from Payments.TryPay is reported as not enough coins.
            if (!Payments.TryPay(amount, contribution, out var paymentId))
            {
                Notifications.Show("socialsystem_msg_guild_not_enough_coins", amount);
                return false;
            }
            payment = new GuildPayment(paymentId, amount);
            return true;
        }

        private void OnPaymentResult(int paymentId, bool accepted)
        {
            // A notice is shown only for an accepted contribution; founding payments settle
            // without one.
            if (Payments.Settle(paymentId, accepted, out var amount, out var contribution) && accepted && contribution)
                Notifications.Show("socialsystem_msg_guild_contributed", amount);
        }

        private void OnChat(ZPackage pkg)
        {
            var author = PackageCodec.ReadCharacter(pkg);
            var text = pkg.ReadString();
            var own = author.PlayerId == SocialClient.LocalPlayerId;
            // The player's own messages skip FilterUserText; everyone else's text is filtered by
            // author id.
            ChatReceived?.Invoke(author, own ? text : SocialClient.FilterUserText(text, author.PlayerId), own);
        }

        public event Action<CharacterRef, string, bool>? ChatReceived;
        public event Action<string>? MessageOnLogin;
        public CoinPayments Payments { get; } = new CoinPayments();
    }
}
