namespace SocialSystem.Networking
{
    /// <summary>The subcommands of socialsystem_guild, sent as a number.</summary>
    public enum GuildAdminAction
    {
        List,
        Info,
        Rename,
        Disband,
        Remove,
        SetJarl,
        SetLevel,
        EndElection
    }
}
