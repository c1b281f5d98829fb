/*
 * Owns every guild, open invite and per-account daily contribution total. It applies each player
 * action after a chain of checks that returns the first failing GuildResult. Membership lookups
 * scan all guilds, and Create and Accept refuse anyone already found in one. Election actions
 * first settle any phase whose time has run out through EndPhaseIfOver. For guilds nobody acts on,
 * IsElectionDue and AdvanceElection let the server move things along. Tick promotes newcomers,
 * drops expired invites and forgets contributions from earlier days.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SocialSystem.Core.Guilds;

public sealed class GuildBook
{
    private readonly List<Guild> _guilds = new List<Guild>();
    private readonly List<GuildInvite> _invites = new List<GuildInvite>();
    /// <summary>
    /// Keyed by platform id rather than player id, so the daily cap applies per account. An entry
    /// only counts for the day it records.
    /// </summary>
    private readonly Dictionary<string, DailyContribution> _dailyContributions = new Dictionary<string, DailyContribution>();

    /// <summary>
    /// Id given to the next created guild. It only grows, so ids of disbanded guilds are not handed
    /// out again by this book.
    /// </summary>
    public int NextId { get; private set; } = 1;

    public IReadOnlyList<Guild> Guilds => _guilds;

    public IReadOnlyCollection<GuildInvite> Invites => _invites;

    public IReadOnlyDictionary<string, DailyContribution> DailyContributions => _dailyContributions;

    /// <summary>
    /// Rebuilds a book from stored parts. NextId is raised to at least 1, and a later duplicate key
    /// in dailyContributions overwrites the earlier one instead of throwing.
    /// </summary>
    internal static GuildBook FromParts(int nextId, IEnumerable<Guild> guilds, IEnumerable<GuildInvite> invites,
        IEnumerable<KeyValuePair<string, DailyContribution>> dailyContributions)
    {
        GuildBook book = new GuildBook { NextId = Math.Max(1, nextId) };
        book._guilds.AddRange(guilds);
        book._invites.AddRange(invites);
        foreach (KeyValuePair<string, DailyContribution> pair in dailyContributions)
        {
            book._dailyContributions[pair.Key] = pair.Value;
        }
        return book;
    }

    public Guild Find(int guildId) => _guilds.Find(guild => guild.Id == guildId);

    /// <summary>
    /// Linear scan over every guild and its members. Returns null when the player is in no guild.
    /// </summary>
    public Guild FindByPlayer(long playerId) => _guilds.Find(guild => guild.Find(playerId) != null);

    /// <summary>Skriver upp en ny klan på spelarens namn: spelaren sitter i brevet som jarl.</summary>
    public GuildResult Create(long playerId, string name, string platformId, string guildName, long now, out Guild guild)
    {
        guild = null;
        if (FindByPlayer(playerId) != null)
        {
            return GuildResult.AlreadyInGuild;
        }
        // self is null, so the new name may not match, ignoring case, the name of any existing
        // guild.
        GuildResult valid = ValidateName(guildName, self: null);
        if (valid != GuildResult.Ok)
        {
            return valid;
        }

        // The id is read before NextId is incremented, so the first guild in a fresh book gets id
        // 1.
        guild = new Guild(NextId++, GuildRules.Trim(guildName), now);
        guild.Members.Add(new GuildMember(playerId, name, platformId, GuildRank.Jarl, now));
        _guilds.Add(guild);
        // The new jarl's pending invites from other guilds are dropped, since Accept would refuse
        // them anyway.
        _invites.RemoveAll(invite => invite.PlayerId == playerId);
        return GuildResult.Ok;
    }

    public GuildResult Invite(long actorId, long targetId, string targetPlatformId, GuildSettings settings, long now)
    {
        Guild guild = FindByPlayer(actorId);
        if (guild == null)
        {
            return GuildResult.NotInGuild;
        }
        if (!GuildRules.CanInvite(guild.Find(actorId).Rank))
        {
            return GuildResult.NotAllowed;
        }
        if (FindByPlayer(targetId) != null)
        {
            return GuildResult.AlreadyInGuild;
        }
        if (IsFull(guild, settings))
        {
            return GuildResult.GuildFull;
        }

        // A repeat invite for the same player replaces the old one. It is removed before the cap
        // check, so with the cap full and the target already invited, the count drops by one and
        // the new invite still fits.
        _invites.RemoveAll(invite => invite.GuildId == guild.Id && invite.PlayerId == targetId);
        // Caps a guild at MaxOpenInvites open invites. Expired ones still count until Tick removes them.
        if (_invites.Count(invite => invite.GuildId == guild.Id) >= GuildRules.MaxOpenInvites)
        {
            return GuildResult.TooManyInvites;
        }
        // Expiry is fixed when the invite is made: now plus the InviteSeconds in force at that
        // moment. The target's platform id is stored for the account check in Accept.
        _invites.Add(new GuildInvite(guild.Id, targetId, actorId, now + settings.InviteSeconds, targetPlatformId));
        return GuildResult.Ok;
    }

    public GuildResult Accept(long playerId, string name, string platformId, int guildId, GuildSettings settings, long now)
    {
        // Only the first matching invite is examined. Invite keeps at most one per guild and
        // player.
        int index = _invites.FindIndex(invite => invite.GuildId == guildId && invite.PlayerId == playerId);
        if (index < 0 || _invites[index].IsExpired(now))
        {
            return GuildResult.NoInvite;
        }
        if (_invites[index].PlatformId.Length > 0 && _invites[index].PlatformId != platformId)
        {
            return GuildResult.AccountMismatch;
        }
        if (FindByPlayer(playerId) != null)
        {
            return GuildResult.AlreadyInGuild;
        }
        // A guild that no longer exists gives the same NoInvite result as a missing invite.
        Guild guild = Find(guildId);
        if (guild == null)
        {
            return GuildResult.NoInvite;
        }
        if (IsFull(guild, settings))
        {
            return GuildResult.GuildFull;
        }

        // Joiners start as Newcomer, and Tick raises them to Member once NewcomerSeconds have
        // passed since JoinedAt.
        guild.Members.Add(new GuildMember(playerId, name, platformId, GuildRank.Newcomer, now));
        // Invites from every guild are cleared for the player, not only the one accepted.
        _invites.RemoveAll(invite => invite.PlayerId == playerId);
        return GuildResult.Ok;
    }

    public void Decline(long playerId, int guildId)
        => _invites.RemoveAll(invite => invite.GuildId == guildId && invite.PlayerId == playerId);

    public GuildResult Leave(long playerId)
    {
        Guild guild = FindByPlayer(playerId);
        if (guild == null)
        {
            return GuildResult.NotInGuild;
        }
        // RemoveMember may disband the guild, or pass the jarl title on before the member is
        // removed.
        RemoveMember(guild, guild.Find(playerId));
        return GuildResult.Ok;
    }

    public GuildResult Kick(long actorId, long targetId, GuildSettings settings, long now)
    {
        Guild guild = FindByPlayer(actorId);
        if (guild == null)
        {
            return GuildResult.NotInGuild;
        }
        GuildMember target = guild.Find(targetId);
        // Targeting oneself is reported like a missing target, so a member cannot kick themselves
        // out.
        if (target == null || targetId == actorId)
        {
            return GuildResult.TargetNotMember;
        }
        if (!GuildRules.CanKick(guild.Find(actorId).Rank, target.Rank))
        {
            return GuildResult.NotAllowed;
        }
        if (guild.Election != null && GuildElections.IsProtected(guild.Election, target, settings.Election, now))
        {
            return GuildResult.ElectionProtected;
        }
        // Only targets at or above Member rank count toward the daily limit, and KicksPerDay of
        // zero or less disables it. The counter resets when the day number changes. For example,
        // if SecondsPerDay is 86400, now 172800 is day 2.
        if (target.Rank >= GuildRank.Member && settings.KicksPerDay > 0)
        {
            long today = now / GuildSettings.SecondsPerDay;
            if (guild.KickDay != today)
            {
                guild.KickDay = today;
                guild.KicksToday = 0;
            }
            if (guild.KicksToday >= settings.KicksPerDay)
            {
                return GuildResult.KickLimit;
            }
            // Raised only after the limit check passes, and nothing after it can fail, so refused
            // kicks do not use up the allowance.
            guild.KicksToday++;
        }

        // Drop removes the member and any candidacy. Unlike RemoveMember, it never hands over the
        // title or disbands the guild.
        Drop(guild, target);
        return GuildResult.Ok;
    }

    public GuildResult SetRank(long actorId, long targetId, GuildRank rank, GuildSettings settings, long now)
    {
        Guild guild = FindByPlayer(actorId);
        if (guild == null)
        {
            return GuildResult.NotInGuild;
        }
        GuildMember target = guild.Find(targetId);
        if (target == null)
        {
            return GuildResult.TargetNotMember;
        }
        // Setting a target to Newcomer needs an extra GuildRules check based on when the target
        // joined.
        if (!GuildRules.CanSetRank(guild.Find(actorId).Rank, target.Rank, rank)
            || (rank == GuildRank.Newcomer && !GuildRules.CanBecomeNewcomer(target.Rank, target.JoinedAt, settings, now)))
        {
            return GuildResult.NotAllowed;
        }
        // Checked after the permission test, so a change that is not allowed reports NotAllowed
        // even during an election.
        if (guild.Election != null)
        {
            return GuildResult.ElectionRunning;
        }
        target.Rank = rank;
        return GuildResult.Ok;
    }

    public GuildResult Transfer(long actorId, long targetId)
    {
        Guild guild = FindByPlayer(actorId);
        if (guild == null)
        {
            return GuildResult.NotInGuild;
        }
        GuildMember target = guild.Find(targetId);
        if (target == null)
        {
            return GuildResult.TargetNotMember;
        }
        GuildMember actor = guild.Find(actorId);
        // Only the jarl can transfer, only to someone at Member rank or above, and never to
        // themselves.
        if (actor.Rank != GuildRank.Jarl || target.Rank < GuildRank.Member || target == actor)
        {
            return GuildResult.NotAllowed;
        }
        // During an election the title may only go to the member Successor would pick if the jarl
        // left.
        if (guild.Election != null && target != Successor(guild, actor))
        {
            return GuildResult.ElectionRunning;
        }
        HandOver(guild, target);
        return GuildResult.Ok;
    }

    public GuildResult Disband(long actorId)
    {
        Guild guild = FindByPlayer(actorId);
        if (guild == null)
        {
            return GuildResult.NotInGuild;
        }
        if (guild.Find(actorId).Rank != GuildRank.Jarl)
        {
            return GuildResult.NotAllowed;
        }
        // While others remain, the jarl must transfer first. When the last member calls Leave,
        // RemoveMember disbands the guild instead.
        if (guild.Members.Count > 1)
        {
            return GuildResult.NotLastMember;
        }
        RemoveGuild(guild);
        return GuildResult.Ok;
    }

    public GuildResult Contribute(long playerId, string platformId, int amount, GuildSettings settings, long now)
    {
        Guild guild = FindByPlayer(playerId);
        if (guild == null)
        {
            return GuildResult.NotInGuild;
        }
        GuildMember member = guild.Find(playerId);
        // The platform id must match the one stored when the member joined. It is also the key for
        // the daily total below.
        if (member.PlatformId != platformId)
        {
            return GuildResult.AccountMismatch;
        }
        if (!settings.LevelsEnabled)
        {
            return GuildResult.ContributionsOff;
        }
        if (amount < GuildContributions.Min || amount > GuildContributions.Max)
        {
            return GuildResult.ContributionInvalid;
        }

        long today = now / GuildSettings.SecondsPerDay;
        DailyContribution daily;
        // An entry from an earlier day counts as zero, so the total restarts each day even before
        // Tick removes it. With a cap of 1000 and 700 already spent, adding 400 gives 1100 and is
        // refused, while adding 300 reaches exactly 1000 and passes.
        long spentToday = _dailyContributions.TryGetValue(platformId, out daily) && daily.Day == today ? daily.Amount : 0;
        // A cap of zero or less disables the daily limit.
        if (settings.DailyContributionCap > 0 && spentToday + amount > settings.DailyContributionCap)
        {
            return GuildResult.DailyLimit;
        }
        _dailyContributions[platformId] = new DailyContribution(today, spentToday + amount);

        // TotalContributed feeds both Level and the capacity test in IsFull.
        guild.TotalContributed += amount;
        member.Contributed += amount;
        return GuildResult.Ok;
    }

    public GuildResult SetMessage(long actorId, string message)
    {
        Guild guild = FindByPlayer(actorId);
        if (guild == null)
        {
            return GuildResult.NotInGuild;
        }
        if (!GuildRules.CanEditMessage(guild.Find(actorId).Rank))
        {
            return GuildResult.NotAllowed;
        }
        guild.Message = GuildRules.CleanMessage(message);
        return GuildResult.Ok;
    }

    /// <summary>
    /// Nyanlända som väntat ut sin tid blir medlemmar, utgångna inbjudningar och gårdagens bidrag
    /// försvinner. Returnerar sant om något i boken ändrats.
    /// </summary>
    public bool Tick(GuildSettings settings, long now, List<long> promoted, List<long> expiredInvitees)
    {
        bool dirty = false;
        foreach (Guild guild in _guilds)
        {
            foreach (GuildMember member in guild.Members)
            {
                // Elapsed time is measured against the NewcomerSeconds passed in this call.
                // Lowering that setting promotes waiting newcomers on the next tick.
                if (member.Rank == GuildRank.Newcomer && now - member.JoinedAt >= settings.NewcomerSeconds)
                {
                    member.Rank = GuildRank.Member;
                    promoted.Add(member.PlayerId);
                    dirty = true;
                }
            }
        }
        // Walks backwards so RemoveAt does not shift entries still to be checked. One player id is
        // reported for each removed invite.
        for (int index = _invites.Count - 1; index >= 0; index--)
        {
            if (_invites[index].IsExpired(now))
            {
                expiredInvitees.Add(_invites[index].PlayerId);
                _invites.RemoveAt(index);
                dirty = true;
            }
        }
        long today = now / GuildSettings.SecondsPerDay;
        if (_dailyContributions.Count > 0)
        {
            // Keys are collected first because a Dictionary cannot be changed while it is
            // enumerated. Any day other than today is removed, including a later day number.
            List<string> spent = _dailyContributions.Where(pair => pair.Value.Day != today).Select(pair => pair.Key).ToList();
            foreach (string platformId in spent)
            {
                _dailyContributions.Remove(platformId);
            }
            dirty |= spent.Count > 0;
        }
        return dirty;
    }

    /// <summary>
    /// Does nothing for a player in no guild. A null or empty name, or a negative level, leaves the
    /// stored value unchanged.
    /// </summary>
    public void Touch(long playerId, string name, int level, long now)
    {
        Guild guild = FindByPlayer(playerId);
        GuildMember member = guild?.Find(playerId);
        if (member == null)
        {
            return;
        }
        member.LastSeen = now;
        if (!string.IsNullOrEmpty(name))
        {
            member.Name = name;
        }
        if (level >= 0)
        {
            member.Level = level;
        }
    }

    /// <summary>
    /// Compares the given platform id with the one stored on the member. A player in no guild gets
    /// NotInGuild.
    /// </summary>
    public GuildResult CheckAccount(long playerId, string platformId)
    {
        GuildMember member = FindByPlayer(playerId)?.Find(playerId);
        if (member == null)
        {
            return GuildResult.NotInGuild;
        }
        return member.PlatformId == platformId ? GuildResult.Ok : GuildResult.AccountMismatch;
    }

    public GuildResult Petition(long playerId, bool on, GuildSettings settings, long now)
    {
        Guild guild = FindByPlayer(playerId);
        if (guild == null)
        {
            return GuildResult.NotInGuild;
        }
        if (!settings.Election.Enabled)
        {
            return GuildResult.ElectionsOff;
        }
        // An expired phase is settled first, so the checks below see the current election state.
        EndPhaseIfOver(guild, settings, now);
        GuildMember member = guild.Find(playerId);
        // Withdrawing is allowed at any time, even during an election, and withdrawing when no
        // petition exists does nothing.
        if (!on)
        {
            guild.Petitions.Remove(member.PlatformId);
            return GuildResult.Ok;
        }
        GuildResult check = GuildElections.CheckPetition(guild, member, settings.Election, now);
        // While an election is running the petition is not recorded, but Ok is still returned when
        // CheckPetition passed.
        if (check != GuildResult.Ok || guild.Election != null)
        {
            return check;
        }
        guild.Petitions.Add(member.PlatformId);
        // The new petition can start an election at once if the count now suffices.
        CountPetitions(guild, settings, now);
        return GuildResult.Ok;
    }

    public GuildResult Stand(long playerId, bool on, GuildSettings settings, long now)
    {
        Guild guild = FindByPlayer(playerId);
        if (guild == null)
        {
            return GuildResult.NotInGuild;
        }
        if (!settings.Election.Enabled)
        {
            return GuildResult.ElectionsOff;
        }
        EndPhaseIfOver(guild, settings, now);
        GuildElection election = guild.Election;
        if (election == null || election.Phase != ElectionPhase.Candidacy)
        {
            return GuildResult.NoElection;
        }
        GuildMember member = guild.Find(playerId);
        if (!on)
        {
            // The jarl is entered as a candidate when the election starts and cannot withdraw.
            if (member.Rank == GuildRank.Jarl)
            {
                return GuildResult.NotAllowed;
            }
            election.Candidates.Remove(playerId);
            return GuildResult.Ok;
        }
        // Standing twice returns Ok without adding again, so Candidates holds no duplicates.
        if (election.Candidates.Contains(playerId))
        {
            return GuildResult.Ok;
        }
        // Standing uses the same IsVoter test as voting.
        if (!GuildElections.IsVoter(election, member))
        {
            return GuildResult.NotEligible;
        }
        election.Candidates.Add(playerId);
        return GuildResult.Ok;
    }

    public GuildResult Vote(long playerId, long candidateId, GuildSettings settings, long now)
    {
        Guild guild = FindByPlayer(playerId);
        if (guild == null)
        {
            return GuildResult.NotInGuild;
        }
        if (!settings.Election.Enabled)
        {
            return GuildResult.ElectionsOff;
        }
        EndPhaseIfOver(guild, settings, now);
        GuildElection election = guild.Election;
        if (election == null || election.Phase != ElectionPhase.Voting)
        {
            return GuildResult.NoElection;
        }
        // Only current candidates can receive votes. Drop removes anyone who leaves or is kicked.
        if (!election.Candidates.Contains(candidateId))
        {
            return GuildResult.NotAllowed;
        }
        GuildMember member = guild.Find(playerId);
        if (!GuildElections.IsVoter(election, member))
        {
            return GuildResult.NotEligible;
        }
        // Ballots are keyed by platform id, so each account votes once and cannot change its vote.
        if (election.Votes.ContainsKey(member.PlatformId))
        {
            return GuildResult.AlreadyVoted;
        }

        election.Votes[member.PlatformId] = candidateId;
        // Checked again with the new vote stored, so the phase can end at once if IsPhaseOver now
        // holds.
        EndPhaseIfOver(guild, settings, now);
        return GuildResult.Ok;
    }

    /// <summary>
    /// Något i läget väntar på serverns hand. Servern ringer då upp <see cref="AdvanceElection"/>.
    /// </summary>
    public bool IsElectionDue(Guild guild, GuildSettings settings, long now)
    {
        // With elections off, any leftover election or petition still counts as due, so
        // AdvanceElection can clear it.
        if (!settings.Election.Enabled)
        {
            return guild.Election != null || guild.Petitions.Count > 0;
        }
        if (guild.Election != null)
        {
            return GuildElections.IsPhaseOver(guild.Election, settings.Election, now);
        }
        // One petition that no longer counts is enough to report due, so CountPetitions can prune
        // it.
        foreach (string platformId in guild.Petitions)
        {
            if (!GuildElections.CountsAsPetitioner(guild, platformId, settings.Election, now))
            {
                return true;
            }
        }
        return GuildElections.PetitionsSuffice(guild, settings.Election, now);
    }

    /// <summary>Flyttar läget till nästa besked; sant om boken ändrades.</summary>
    public bool AdvanceElection(Guild guild, GuildSettings settings, long now)
    {
        if (!settings.Election.Enabled)
        {
            bool changed = guild.Election != null || guild.Petitions.Count > 0;
            guild.Election = null;
            guild.Petitions.Clear();
            return changed;
        }
        // A running election moves on only if its phase is over. Otherwise petitions are pruned
        // and may start a new election.
        return guild.Election != null ? EndPhaseIfOver(guild, settings, now) : CountPetitions(guild, settings, now);
    }

    public bool AdminRename(int guildId, string name)
    {
        Guild guild = Find(guildId);
        // Passing the guild itself as self lets it be renamed to a different casing of its own
        // name.
        if (guild == null || ValidateName(name, guild) != GuildResult.Ok)
        {
            return false;
        }
        guild.Name = GuildRules.Trim(name);
        return true;
    }

    public bool AdminSetLevel(int guildId, int level)
    {
        Guild guild = Find(guildId);
        if (guild == null)
        {
            return false;
        }
        // The level is clamped to 1..MaxLevel before it is turned into a total.
        guild.TotalContributed = GuildLevels.TotalFor(Math.Min(Math.Max(1, level), GuildLevels.MaxLevel));
        return true;
    }

    public bool AdminDisband(int guildId)
    {
        Guild guild = Find(guildId);
        if (guild == null)
        {
            return false;
        }
        RemoveGuild(guild);
        return true;
    }

    /// <summary>
    /// Goes through Leave, so removing a jarl hands the title on, and removing the last member
    /// disbands the guild.
    /// </summary>
    public bool AdminRemove(long playerId) => Leave(playerId) == GuildResult.Ok;

    public bool AdminSetJarl(long playerId)
    {
        Guild guild = FindByPlayer(playerId);
        GuildMember member = guild?.Find(playerId);
        // False both for a player in no guild and for one who is already jarl, since HandOver
        // refuses the current holder.
        return member != null && HandOver(guild, member);
    }

    public bool AdminEndElectionPhase(int guildId, GuildSettings settings, long now)
    {
        Guild guild = Find(guildId);
        if (!settings.Election.Enabled || guild?.Election == null)
        {
            return false;
        }
        // Ends the current phase regardless of how long it has run, using the same rules as a
        // natural end.
        EndPhase(guild, settings, now);
        return true;
    }

    private GuildResult ValidateName(string name, Guild self)
    {
        GuildResult basic = GuildRules.ValidateName(name);
        if (basic != GuildResult.Ok)
        {
            return basic;
        }
        string trimmed = GuildRules.Trim(name);
        foreach (Guild guild in _guilds)
        {
            // Ordinal, case-insensitive comparison against the trimmed name. Names set by Create
            // and AdminRename are stored trimmed.
            if (guild != self && string.Equals(guild.Name, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return GuildResult.NameTaken;
            }
        }
        return GuildResult.Ok;
    }

    /// <summary>
    /// At or above capacity, both Invite and Accept answer GuildFull. Capacity depends on the
    /// contributed total and whether levels are enabled.
    /// </summary>
    private static bool IsFull(Guild guild, GuildSettings settings)
        => guild.Members.Count >= GuildLevels.Capacity(guild.TotalContributed, settings.LevelsEnabled);

    /// <summary>
    /// Lämnar jarlen överlämnas titeln till efterträdaren; lämnar den siste upplöses klanen.
    /// </summary>
    private void RemoveMember(Guild guild, GuildMember member)
    {
        if (guild.Members.Count == 1)
        {
            RemoveGuild(guild);
            return;
        }
        if (member.Rank == GuildRank.Jarl)
        {
            // The title is handed over before the member is dropped. Successor skips the leaver by
            // reference, and the leaver is briefly demoted to Officer before being removed.
            HandOver(guild, Successor(guild, member));
        }
        Drop(guild, member);
    }

    private static void Drop(Guild guild, GuildMember member)
    {
        guild.Members.Remove(member);
        // The candidacy is withdrawn as well. Votes already cast for this member stay in Votes.
        guild.Election?.Candidates.Remove(member.PlayerId);
    }

    /// <summary>
    /// Ämbetet byter händer: den avgående jarlen blir officer, nästa blir jarl.
    /// </summary>
    private static bool HandOver(Guild guild, GuildMember next)
    {
        GuildMember current = guild.Jarl;
        // Returns false when next already holds the title, which Finish treats as the seat
        // staying.
        if (next == current)
        {
            return false;
        }
        if (current != null)
        {
            current.Rank = GuildRank.Officer;
        }
        next.Rank = GuildRank.Jarl;
        return true;
    }

    #region Guildeting

    /// <summary>
    /// Prunes petitions that no longer count before checking the threshold. The result is true if
    /// any were pruned or an election started.
    /// </summary>
    private static bool CountPetitions(Guild guild, GuildSettings settings, long now)
    {
        bool changed = guild.Petitions.RemoveWhere(platformId =>
            !GuildElections.CountsAsPetitioner(guild, platformId, settings.Election, now)) > 0;
        if (!GuildElections.PetitionsSuffice(guild, settings.Election, now))
        {
            return changed;
        }
        Start(guild, settings, now);
        return true;
    }

    /// <summary>
    /// Voters are fixed when the election starts, so members who join or become eligible later
    /// cannot vote in it. The guild is expected to have a jarl, whose id becomes the first
    /// candidate.
    /// </summary>
    private static void Start(Guild guild, GuildSettings settings, long now)
    {
        GuildElection election = new GuildElection(now);
        foreach (GuildMember member in guild.Members)
        {
            if (GuildElections.IsEligible(member, settings.Election, now))
            {
                election.Voters.Add(member.PlatformId);
            }
        }
        election.Candidates.Add(guild.Jarl.PlayerId);
        guild.Petitions.Clear();
        guild.Election = election;
        // LastElection stays null while an election runs, and Finish sets it again.
        guild.LastElection = null;
    }

    private static bool EndPhaseIfOver(Guild guild, GuildSettings settings, long now)
    {
        if (guild.Election == null || !GuildElections.IsPhaseOver(guild.Election, settings.Election, now))
        {
            return false;
        }
        EndPhase(guild, settings, now);
        return true;
    }

    private static void EndPhase(Guild guild, GuildSettings settings, long now)
    {
        GuildElection election = guild.Election;
        GuildMember jarl = guild.Jarl;
        // A candidacy phase with no challenger ends the election at once, keeping the jarl.
        // Otherwise voting starts, timed from now.
        if (election.Phase == ElectionPhase.Candidacy)
        {
            if (GuildElections.HasChallenger(election, jarl.PlayerId))
            {
                election.Phase = ElectionPhase.Voting;
                election.PhaseStartedAt = now;
            }
            else
            {
                Finish(guild, jarl, unopposed: true, settings, now);
            }
        }
        else
        {
            // After voting, the member returned by GuildElections.Leader wins. If that is null,
            // the sitting jarl is kept.
            Finish(guild, GuildElections.Leader(guild) ?? jarl, unopposed: false, settings, now);
        }
    }

    private static void Finish(Guild guild, GuildMember next, bool unopposed, GuildSettings settings, long now)
    {
        guild.LastElection = GuildElections.Outcome(guild, next, unopposed);
        guild.Election = null;
        // With next null, no hand-over happens and the stay rest applies.
        bool changed = next != null && HandOver(guild, next);
        // With default settings, rest lasts 7 days after the seat changes hands and 14 after the
        // jarl stays.
        guild.ElectionRestUntil = now + (changed ? settings.Election.RestChangeSeconds : settings.Election.RestStaySeconds);
    }

    /// <summary>
    /// Keeps whichever other member GuildRules.IsBetterSuccessor ranks higher, comparing rank, join
    /// time and player id. Returns null when the leaver is alone.
    /// </summary>
    private static GuildMember Successor(Guild guild, GuildMember leaving)
    {
        GuildMember successor = null;
        foreach (GuildMember member in guild.Members)
        {
            if (member == leaving)
            {
                continue;
            }
            if (successor == null || GuildRules.IsBetterSuccessor(member.Rank, member.JoinedAt, member.PlayerId,
                successor.Rank, successor.JoinedAt, successor.PlayerId))
            {
                successor = member;
            }
        }
        return successor;
    }

    #endregion

    /// <summary>
    /// Drops the guild and its invites. Daily totals are keyed by account and are left in place.
    /// </summary>
    private void RemoveGuild(Guild guild)
    {
        _guilds.Remove(guild);
        _invites.RemoveAll(invite => invite.GuildId == guild.Id);
    }
}
