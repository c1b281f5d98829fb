/*
 * Running state of one election: the phase and when it began, voters fixed at the start, candidate
 * player ids, and each voting account's chosen candidate.
 */
using System.Collections.Generic;

namespace SocialSystem.Core.Guilds;

public sealed class GuildElection
{
    public GuildElection(long phaseStartedAt)
    {
        PhaseStartedAt = phaseStartedAt;
        Phase = ElectionPhase.Candidacy;
    }

    public ElectionPhase Phase { get; set; }

    public long PhaseStartedAt { get; set; }

    public HashSet<string> Voters { get; } = new HashSet<string>();

    public List<long> Candidates { get; } = new List<long>();

    public Dictionary<string, long> Votes { get; } = new Dictionary<string, long>();
}
