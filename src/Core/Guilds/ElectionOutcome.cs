using System.Collections.Generic;

namespace SocialSystem.Core.Guilds;

/// <summary>
/// Den senaste striden: vilka som ställde upp, med hur många röster var, och vem som fick stolen.
/// </summary>
public sealed class ElectionOutcome
{
    /// <summary>
    /// Stores the candidate list as given.
    /// </summary>
    public ElectionOutcome(IReadOnlyList<CandidateVotes> candidates, long winnerId, int voters, int votes, bool unopposed)
    {
        Candidates = candidates;
        WinnerId = winnerId;
        Voters = voters;
        Votes = votes;
        Unopposed = unopposed;
    }

    public IReadOnlyList<CandidateVotes> Candidates { get; }

    public long WinnerId { get; }

    public int Voters { get; }

    public int Votes { get; }

    /// <summary>Ingen stred mot den sittande jarlen.</summary>
    public bool Unopposed { get; }

    /// <summary>Raden för vinnaren; false om den saknas.</summary>
    public bool TryGetWinner(out CandidateVotes winner)
    {
        // The first row with WinnerId is returned. The result is false when no row has that id.
        foreach (CandidateVotes candidate in Candidates)
        {
            if (candidate.PlayerId == WinnerId)
            {
                winner = candidate;
                return true;
            }
        }
        winner = default;
        return false;
    }
}

public readonly struct CandidateVotes
{
    public CandidateVotes(long playerId, string name, int votes)
    {
        PlayerId = playerId;
        Name = name;
        Votes = votes;
    }

    public long PlayerId { get; }

    public string Name { get; }

    public int Votes { get; }
}
