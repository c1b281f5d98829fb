using System;
using System.Collections.Generic;

namespace SocialSystem.Core.Guilds
{
    /// <summary>
    /// Who may vote and who may run, and the whole election between two talks.
    /// </summary>
    public static class GuildElections
    {
        /// <summary>The fewest petitions that can ever start an election.</summary>
        public const int MinPetitions = 2;

        public static bool IsEligible(GuildMember member, ElectionSettings settings, long now)
        {
            return IsEligible(member.Rank, member.JoinedAt, settings, now);
        }

        /// <summary>
        /// Eligible means at least Member and in the guild long enough. A Recruit never qualifies,
        /// however long they have been in.
        /// </summary>
        public static bool IsEligible(GuildRank rank, long joinedAt, ElectionSettings settings, long now)
        {
            return rank >= GuildRank.Member && IsLongEnough(joinedAt, settings, now);
        }

        public static bool IsLongEnough(long joinedAt, ElectionSettings settings, long now)
        {
            // The bound is inclusive. For example, joined at 1000 with VoterSeconds 86400 gives
            // eligible from 87400 on, not after it.
            return now - joinedAt >= settings.VoterSeconds;
        }

        /// <summary>When a member may first stand and vote - for their row.</summary>
        public static long LongEnoughFrom(GuildMember member, ElectionSettings settings)
        {
            // Same threshold as IsLongEnough, so the time shown on the row is the very second the
            // check starts passing.
            return member.JoinedAt + settings.VoterSeconds;
        }

        /// <summary>When a <c>recruit</c> stops being one - for their row.</summary>
        public static long MemberFrom(GuildMember member, GuildSettings settings)
        {
            // Zero for anyone who is not a Newcomer: the row then has no date to show.
            return member.Rank == GuildRank.Newcomer ? member.JoinedAt + settings.NewcomerSeconds : 0L;
        }

        public static int EligibleAccounts(Guild guild, ElectionSettings settings, long now)
        {
            // With null, the only members skipped are those whose own platform id is null.
            return EligibleAccounts(guild, settings, now, null);
        }

        /// <summary>
        /// Counted over accounts, not characters: one account with two eligible characters counts once.
        /// </summary>
        private static int EligibleAccounts(Guild guild, ElectionSettings settings, long now, string exceptPlatformId)
        {
            // A set, so each account is counted once however many eligible characters it has.
            HashSet<string> accounts = new HashSet<string>();
            foreach (GuildMember member in guild.Members)
            {
                if (member.PlatformId != exceptPlatformId && IsEligible(member, settings, now))
                {
                    accounts.Add(member.PlatformId);
                }
            }
            return accounts.Count;
        }

        public static int PetitionsNeeded(int eligibleAccounts, ElectionSettings settings)
        {
            // The percentage is rounded up, never down, and never falls below MinPetitions. For
            // example, 9 accounts at 25% gives (225+99)/100 = 3, and 0 accounts still gives 2.
            return Math.Max(MinPetitions, (eligibleAccounts * settings.PetitionPercent + 99) / 100);
        }

        /// <summary>What must hold before you may petition: every rule, no matter what the vote screen greys.</summary>
        public static PetitionCriteria Criteria(Guild guild, GuildMember member, ElectionSettings settings, long now)
        {
            // Every flag is worked out on its own, so a screen can show each unmet rule rather
            // than only the first.
            var criteria = PetitionCriteria.None;
            if (member.Rank >= GuildRank.Member) criteria |= PetitionCriteria.Member;
            if (IsLongEnough(member.JoinedAt, settings, now)) criteria |= PetitionCriteria.LongEnough;
            if (member.PlatformId != guild.Jarl.PlatformId) criteria |= PetitionCriteria.NotJarl;
            if (!IsResting(guild, now)) criteria |= PetitionCriteria.NotResting;
            // The jarl's account is left out because it can never petition. At least MinPetitions
            // other accounts must exist, or the threshold could never be reached.
            if (EligibleAccounts(guild, settings, now, guild.Jarl.PlatformId) >= MinPetitions)
            {
                criteria |= PetitionCriteria.EnoughVoters;
            }
            return criteria;
        }

        /// <summary>
        /// The reason petitioning fails, checked in order: the jarl's own account first, then eligibility,
        /// then whether the last election still rests, then whether enough voters exist.
        /// </summary>
        public static GuildResult CheckPetition(Guild guild, GuildMember member, ElectionSettings settings, long now)
        {
            PetitionCriteria criteria = Criteria(guild, member, settings, now);
            // Checked first so the jarl is told NotAllowed, even when some later rule would also
            // fail.
            if ((criteria & PetitionCriteria.NotJarl) == 0) return GuildResult.NotAllowed;
            if ((criteria & (PetitionCriteria.Member | PetitionCriteria.LongEnough)) != (PetitionCriteria.Member | PetitionCriteria.LongEnough)) return GuildResult.NotEligible;
            if ((criteria & PetitionCriteria.NotResting) == 0) return GuildResult.ElectionResting;
            return (criteria & PetitionCriteria.EnoughVoters) != 0 ? GuildResult.Ok : GuildResult.TooFewVoters;
        }

        /// <summary>Whether an account's petition counts: not the jarl's account, and with an eligible character.</summary>
        public static bool CountsAsPetitioner(Guild guild, string platformId, ElectionSettings settings, long now)
        {
            // Compared by account, so every character of the jarl's account is refused, not only
            // the jarl character.
            if (platformId == guild.Jarl.PlatformId) return false;
            foreach (GuildMember member in guild.Members)
            {
                // One eligible character is enough for the whole account to count.
                if (member.PlatformId == platformId && IsEligible(member, settings, now))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether there are enough petitions - never less than two.</summary>
        public static bool PetitionsSuffice(Guild guild, ElectionSettings settings, long now)
        {
            // The needed count is taken over all eligible accounts, the jarl's included.
            return guild.Petitions.Count >= MinPetitions
                && guild.Petitions.Count >= PetitionsNeeded(EligibleAccounts(guild, settings, now), settings);
        }

        /// <summary>Whether the outcome of the last election still rests on the guild.</summary>
        public static bool IsResting(Guild guild, long now)
        {
            // Resting ends exactly at ElectionRestUntil; from that second on a new petition may
            // start.
            return now < guild.ElectionRestUntil;
        }

        /// <summary>Whether this member may vote - their account is named in the election.</summary>
        public static bool IsVoter(GuildElection election, GuildMember member)
        {
            // Being named is not enough: an account whose character has dropped below Member may
            // not vote.
            return member.Rank >= GuildRank.Member && election.Voters.Contains(member.PlatformId);
        }

        /// <summary>
        /// Whether a member is protected during the election: named as a voter and still eligible.
        /// </summary>
        public static bool IsProtected(GuildElection election, GuildMember member, ElectionSettings settings, long now)
        {
            // Unlike IsVoter, this needs full eligibility now, including the time in the guild.
            return election.Voters.Contains(member.PlatformId) && IsEligible(member, settings, now);
        }

        /// <summary>When the current phase's time runs out.</summary>
        public static long PhaseEndsAt(GuildElection election, ElectionSettings settings)
        {
            // Any phase other than Candidacy runs on VotingSeconds.
            return election.PhaseStartedAt + (election.Phase == ElectionPhase.Candidacy
                ? settings.CandidacySeconds : settings.VotingSeconds);
        }

        /// <summary>Whether the phase is over - by its time, or with every Voter having voted.</summary>
        public static bool IsPhaseOver(GuildElection election, ElectionSettings settings, long now)
        {
            // && binds tighter than ||, so the early end when everyone has voted applies only in
            // Voting. Candidacy always runs its full time. Votes are keyed by account, so
            // Votes.Count is the number of accounts that have voted.
            return now >= PhaseEndsAt(election, settings) || election.Phase == ElectionPhase.Voting
                && election.Votes.Count >= election.Voters.Count;
        }

        /// <summary>
        /// A list holding only the jarl has no challenger.
        /// </summary>
        public static bool HasChallenger(GuildElection election, long jarlId)
        {
            foreach (long id in election.Candidates)
            {
                if (id != jarlId) return true;
            }
            return false;
        }

        /// <summary>
        /// The candidate with the most votes; ties go to the jarl, then by rank, join time and character id.
        /// A candidate nobody voted for is no leader: a win needs votes.
        /// </summary>
        public static GuildMember Leader(Guild guild)
        {
            GuildElection election = guild.Election;
            GuildMember jarl = guild.Jarl;
            GuildMember leader = null;
            var bestVotes = 0;
            foreach (long candidateId in election.Candidates)
            {
                int votes = VotesFor(election, candidateId);
                // Zero votes are skipped, so with no votes at all the result is null.
                if (votes == 0 || votes < bestVotes) continue;
                GuildMember candidate = guild.Find(candidateId);
                // A candidate who is no longer in the guild cannot win, as Outcome leaves them out.
                if (candidate == null) continue;
                // The first member candidate with votes always wins outright on votes > 0. WinsTie
                // therefore never sees a null leader.
                if (votes > bestVotes || WinsTie(candidate, leader, jarl))
                {
                    bestVotes = votes;
                    leader = candidate;
                }
            }
            return leader;
        }

        private static int VotesFor(GuildElection election, long candidateId)
        {
            var votes = 0;
            // Each account's single choice counts as one vote.
            foreach (long choice in election.Votes.Values)
            {
                if (choice == candidateId) votes++;
            }
            return votes;
        }

        /// <summary>
        /// The record of an election: its candidates sorted by votes, the winner placed first among equals.
        /// Unopposed, only the winner is listed, without votes.
        /// </summary>
        public static ElectionOutcome Outcome(Guild guild, GuildMember winner, bool unopposed)
        {
            GuildElection election = guild.Election;
            var candidates = new List<CandidateVotes>(unopposed ? 1 : election.Candidates.Count);
            if (unopposed)
            {
                // Unopposed, no votes were cast, so the winner is recorded with 0.
                if (winner != null) candidates.Add(new CandidateVotes(winner.PlayerId, winner.Name, 0));
            }
            else
            {
                foreach (long candidateId in election.Candidates)
                {
                    GuildMember candidate = guild.Find(candidateId);
                    // A candidate who is no longer in the guild is left out of the record.
                    if (candidate == null) continue;
                    var entry = new CandidateVotes(candidateId, candidate.Name, VotesFor(election, candidateId));
                    int at = candidates.Count;
                    // An insertion that keeps the list in descending votes and stable order among
                    // equals. Only the winner moves ahead of those tied with it: with A 3 and B 2
                    // listed, a winner C with 3 lands before A.
                    while (at > 0 && (candidates[at - 1].Votes < entry.Votes || candidates[at - 1].Votes == entry.Votes
                        && candidateId == winner?.PlayerId))
                    {
                        at--;
                    }
                    candidates.Insert(at, entry);
                }
            }
            // The winner id is 0 when nobody won.
            return new ElectionOutcome(candidates, winner?.PlayerId ?? 0L, election.Voters.Count,
                election.Votes.Count, unopposed);
        }

        private static bool WinsTie(GuildMember candidate, GuildMember leader, GuildMember jarl)
        {
            // Once the jarl leads, no tie can unseat them. The jarl takes any tie they meet.
            // Otherwise the usual successor order decides.
            return leader != jarl && (candidate == jarl
                || GuildRules.IsBetterSuccessor(candidate.Rank, candidate.JoinedAt, candidate.PlayerId,
                leader.Rank, leader.JoinedAt, leader.PlayerId));
        }

        /// <summary>The election everyone of the guild sees - from the book, not from a last vote they made.</summary>
        public static GuildElectionView SharedView(Guild guild, ElectionSettings settings, long now)
        {
            GuildElection election = guild.Election;
            if (election == null)
            {
                int eligible = EligibleAccounts(guild, settings, now);
                // With no election running, the shared part carries the petition state. Per-viewer
                // fields stay empty for ViewFor to fill.
                return new GuildElectionView(guild.Id, ElectionPhase.None, 0L, guild.ElectionRestUntil, guild.Petitions.Count,
                    PetitionsNeeded(eligible, settings), false, PetitionCriteria.None, 0L, 0L,
                    new List<long>(), eligible, 0, false, 0L, guild.LastElection);
            }
            // During an election, the petition counts are zeroed, the eligible figure becomes the
            // number of named voters, and no last outcome is sent.
            return new GuildElectionView(guild.Id, election.Phase, PhaseEndsAt(election, settings), guild.ElectionRestUntil,
                0, 0, false, PetitionCriteria.None, 0L, 0L,
                new List<long>(election.Candidates),
                election.Voters.Count, election.Votes.Count, false, 0L, null);
        }

        /// <summary>What one member of the guild sees of it - adds their own part to the shared election.</summary>
        public static GuildElectionView ViewFor(GuildElectionView shared, Guild guild, GuildMember viewer, GuildSettings settings, long now)
        {
            ElectionSettings electionSettings = settings.Election;
            GuildElection election = guild.Election;
            if (election == null)
            {
                // Only outside an election does the viewer get their petition, criteria and dates.
                return shared.WithViewer(guild.Petitions.Contains(viewer.PlatformId), Criteria(guild, viewer, electionSettings, now),
                    MemberFrom(viewer, settings), LongEnoughFrom(viewer, electionSettings), false, 0L);
            }
            // An account that has not voted leaves vote at 0.
            election.Votes.TryGetValue(viewer.PlatformId, out long vote);
            return shared.WithViewer(false, PetitionCriteria.None, 0L, 0L, IsVoter(election, viewer), vote);
        }
    }
}
