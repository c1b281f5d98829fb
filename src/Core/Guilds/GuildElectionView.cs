using System.Collections.Generic;

namespace SocialSystem.Core.Guilds
{
    /// <summary>The guild's election as seen by one member, for display.</summary>
    public sealed class GuildElectionView
    {
        /// <summary>
        /// The empty view: guild 0, no phase and a null LastElection. Candidates is an empty list
        /// rather than null, so it can be enumerated without a check.
        /// </summary>
        public static readonly GuildElectionView None = new GuildElectionView(0,
            ElectionPhase.None, 0, 0, 0, 0,
            false, PetitionCriteria.None, 0, 0,
            new List<long>(), 0, 0, false, 0, null);

        /// <summary>
        /// The candidates list is stored as given, not copied, so a change made to it through the
        /// caller's reference shows here too.
        /// </summary>
        public GuildElectionView(int guildId, ElectionPhase phase, long phaseEndsAt, long restUntil,
            int petitions, int petitionsNeeded, bool ownPetition, PetitionCriteria criteria,
            long memberFrom, long longEnoughFrom,
            List<long> candidates, int voters, int votes, bool onVoterList, long ownVote,
            ElectionOutcome? lastElection)
        {
            GuildId = guildId;
            Phase = phase;
            PhaseEndsAt = phaseEndsAt;
            RestUntil = restUntil;
            Petitions = petitions;
            PetitionsNeeded = petitionsNeeded;
            OwnPetition = ownPetition;
            // CanPetition compares Criteria with All for equality, so meeting only some of the
            // criteria never allows a petition.
            Criteria = criteria;
            MemberFrom = memberFrom;
            LongEnoughFrom = longEnoughFrom;
            Candidates = candidates;
            Voters = voters;
            Votes = votes;
            OnVoterList = onVoterList;
            OwnVote = ownVote;
            LastElection = lastElection;
        }

        /// <summary>0 when there is no guild to show.</summary>
        public int GuildId { get; }
        public ElectionPhase Phase { get; }
        /// <summary>The server's unix time at which the phase ends.</summary>
        public long PhaseEndsAt { get; }
        public long RestUntil { get; }
        public int Petitions { get; }
        public int PetitionsNeeded { get; }
        public bool OwnPetition { get; }
        /// <summary>Which of the petitioning criteria the viewer meets right now.</summary>
        public PetitionCriteria Criteria { get; }
        /// <summary>Unix time from which the membership criterion is met, 0 when it is not and never is.</summary>
        public long MemberFrom { get; }
        /// <summary>Unix time from which the time criterion is met, 0 when it is not and never is.</summary>
        public long LongEnoughFrom { get; }

        /// <summary>The petition phase is running and the viewer meets every criterion.</summary>
        public bool CanPetition => Phase == ElectionPhase.None && Criteria == PetitionCriteria.All;

        /// <summary>
        /// Views made through WithViewer keep this same list instance, so the original and every
        /// copy share one candidates list.
        /// </summary>
        public List<long> Candidates { get; }
        public int Voters { get; }
        public int Votes { get; }
        public bool OnVoterList { get; }
        public long OwnVote { get; }

        /// <summary>The result of the last election.</summary>
        public ElectionOutcome LastElection { get; }

        /// <summary>A copy with the viewer's own fields replaced.</summary>
        public GuildElectionView WithViewer(bool ownPetition, PetitionCriteria criteria,
            long memberFrom, long longEnoughFrom, bool onVoterList, long ownVote)
            => new GuildElectionView(GuildId, Phase, PhaseEndsAt, RestUntil, Petitions, PetitionsNeeded,
                ownPetition, criteria, memberFrom, longEnoughFrom, Candidates, Voters, Votes, onVoterList, ownVote, LastElection);
    }
}
