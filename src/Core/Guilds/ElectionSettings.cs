/*
 * Holds the settings for guild leader elections. Phase lengths and rest periods are whole days,
 * and matching properties turn each day count into seconds so it can be compared with timestamps.
 */
namespace SocialSystem.Core.Guilds;

public readonly struct ElectionSettings
{
    public ElectionSettings(bool enabled, int petitionPercent, int candidacyDays, int votingDays,
        int restStayDays, int restChangeDays, int voterDays)
    {
        Enabled = enabled;
        PetitionPercent = petitionPercent;
        CandidacyDays = candidacyDays;
        VotingDays = votingDays;
        RestStayDays = restStayDays;
        RestChangeDays = restChangeDays;
        VoterDays = voterDays;
    }

    /// <summary>
    /// Used when nothing else is configured. Candidacy lasts 2 days and voting 3, followed by a
    /// rest of 14 or 7 days.
    /// </summary>
    public static readonly ElectionSettings Default = new ElectionSettings(
        enabled: true,
        petitionPercent: 33,
        candidacyDays: 2,
        votingDays: 3,
        restStayDays: 14,
        restChangeDays: 7,
        voterDays: 7);

    public bool Enabled { get; }

    public int PetitionPercent { get; }

    public int CandidacyDays { get; }

    public int VotingDays { get; }

    /// <summary>
    /// Rest that GuildBook.Finish applies when the sitting jarl keeps the seat. RestChangeDays
    /// applies when HandOver actually moves the title.
    /// </summary>
    public int RestStayDays { get; }

    public int RestChangeDays { get; }

    public int VoterDays { get; }

    /// <summary>
    /// SecondsPerDay is long, so the product is computed in long and cannot overflow. For example,
    /// 2 days gives 172800 seconds.
    /// </summary>
    public long CandidacySeconds => CandidacyDays * GuildSettings.SecondsPerDay;

    public long VotingSeconds => VotingDays * GuildSettings.SecondsPerDay;

    public long RestStaySeconds => RestStayDays * GuildSettings.SecondsPerDay;

    public long RestChangeSeconds => RestChangeDays * GuildSettings.SecondsPerDay;

    public long VoterSeconds => VoterDays * GuildSettings.SecondsPerDay;
}
