/*
 * Mutable state of one guild: its members, the accounts petitioning for an election, any running
 * election, and the counters GuildBook uses for daily kick limits and the rest after an election.
 */
using System.Collections.Generic;

namespace SocialSystem.Core.Guilds;

public sealed class Guild
{
    public Guild(int id, string name, long createdAt)
    {
        Id = id;
        Name = name;
        CreatedAt = createdAt;
    }

    public int Id { get; }

    public string Name { get; set; }

    public string Message { get; set; } = string.Empty;

    public long CreatedAt { get; }

    public long TotalContributed { get; set; }

    /// <summary>
    /// Recomputed from TotalContributed on every read, so changing the total changes the level at
    /// once.
    /// </summary>
    public int Level => GuildLevels.LevelFor(TotalContributed);

    /// <summary>
    /// Day number of the last counted kick. GuildBook.Kick resets KicksToday when it differs from
    /// today.
    /// </summary>
    public long KickDay { get; set; }

    public int KicksToday { get; set; }

    /// <summary>Pågående strid om ledarstolen, eller null.</summary>
    public GuildElection Election { get; set; }

    public long ElectionRestUntil { get; set; }

    public ElectionOutcome LastElection { get; set; }

    /// <summary>
    /// First member holding the Jarl rank, or null if none does.
    /// </summary>
    public GuildMember Jarl => Members.Find(member => member.Rank == GuildRank.Jarl);

    public List<GuildMember> Members { get; } = new List<GuildMember>();

    /// <summary>
    /// Holds platform ids rather than player ids, so each account petitions at most once.
    /// </summary>
    public HashSet<string> Petitions { get; } = new HashSet<string>();

    public GuildMember Find(long playerId) => Members.Find(member => member.PlayerId == playerId);
}
