namespace SocialSystem.Core.Guilds
{
    /// <summary>
    /// The rules that apply to guilds.
    /// </summary>
    public readonly struct GuildSettings
    {
        public const long SecondsPerDay = 86400L;

        public GuildSettings(int newcomerDays, int inviteDays, int kicksPerDay, bool levelsEnabled,
                             int dailyContributionCap, ElectionSettings election)
        {
            NewcomerDays = newcomerDays;
            InviteDays = inviteDays;
            KicksPerDay = kicksPerDay;
            LevelsEnabled = levelsEnabled;
            DailyContributionCap = dailyContributionCap;
            Election = election;
        }

        /// <summary>
        /// How many days a new member stays a newcomer.
        /// </summary>
        public int NewcomerDays { get; }

        /// <summary>How long an invitation stands before it runs out and must be sent again.</summary>
        public int InviteDays { get; }

        /// <summary>How many members a guild may kick within one day.</summary>
        public int KicksPerDay { get; }

        /// <summary>
        /// Whether a guild's level decides how many members its hall holds.
        /// </summary>
        public bool LevelsEnabled { get; }

        /// <summary>How much contribution is taken in each day.</summary>
        public int DailyContributionCap { get; }

        /// <summary>The election's own rules - see <see cref="ElectionSettings"/>.</summary>
        public ElectionSettings Election { get; }

        /// <summary>
        /// SecondsPerDay is long, so the product is computed in long and cannot overflow. For
        /// example, 3 days gives 259200.
        /// </summary>
        public long NewcomerSeconds => NewcomerDays * SecondsPerDay;

        /// <summary>
        /// Same long arithmetic; for example, 7 days gives 604800.
        /// </summary>
        public long InviteSeconds => InviteDays * SecondsPerDay;
    }
}
