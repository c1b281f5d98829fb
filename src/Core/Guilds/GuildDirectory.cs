namespace SocialSystem.Core.Guilds
{
    /// <summary>
    /// What one character holds among all guilds - at most one guild, with a rank within it.
    /// </summary>
    public readonly struct GuildDirectoryEntry
    {
        public GuildDirectoryEntry(int guildId, GuildRank rank)
        {
            GuildId = guildId;
            Rank = rank;
        }

        public int GuildId { get; }

        public GuildRank Rank { get; }
    }

    /// <summary>
    /// One guild as the directory holds it - the name and the total contribution, which decides the
    /// level and the crown.
    /// </summary>
    public readonly struct GuildDirectoryGuild
    {
        /// <summary>
        /// Only the total is stored; the level is derived from it each time it is read.
        /// </summary>
        public GuildDirectoryGuild(int id, string name, long totalContributed)
        {
            Id = id;
            Name = name;
            TotalContributed = totalContributed;
        }

        public int Id { get; }

        public string Name { get; }

        public long TotalContributed { get; }

        /// <summary>
        /// Recomputed on every access from TotalContributed, never cached.
        /// </summary>
        public int Level => GuildLevels.LevelFor(TotalContributed);
    }
}
