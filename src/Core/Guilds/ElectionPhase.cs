namespace SocialSystem.Core.Guilds
{
    /// <summary>None is the idle phase, in which members petition for an election.</summary>
    public enum ElectionPhase
    {
        None = 0,
        Candidacy = 1,
        Voting = 2
    }
}
