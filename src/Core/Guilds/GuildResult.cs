namespace SocialSystem.Core.Guilds
{
    /// <summary>The outcome of a guild rule; every value but Ok is refused with its notice.</summary>
    public enum GuildResult
    {
        Ok,
        InvalidName,
        NameTaken,
        AlreadyInGuild,
        NotInGuild,
        NotAllowed,
        TargetNotMember,
        GuildFull,
        TooManyInvites,
        NoInvite,
        AccountMismatch,
        KickLimit,
        NotLastMember,
        ContributionInvalid,
        ContributionsOff,
        DailyLimit,
        ElectionsOff,
        ElectionRunning,
        ElectionResting,
        ElectionProtected,
        NoElection,
        NotEligible,
        TooFewVoters,
        AlreadyVoted
    }
}
