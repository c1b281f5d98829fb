namespace SocialSystem.Core.Guilds
{
    /// <summary>Ranks in ascending order; the wire and the guild file store the number (0..3).</summary>
    public enum GuildRank
    {
        Newcomer = 0,
        Member = 1,
        Officer = 2,
        Jarl = 3
    }
}
