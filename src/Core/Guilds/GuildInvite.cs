namespace SocialSystem.Core.Guilds
{
    /// <summary>
    /// An open invitation: who the invite is for, what guild, from whom, and how long it stands.
    /// Answered or cancelled, it simply ceases to exist.
    /// </summary>
    public readonly struct GuildInvite
    {
        public GuildInvite(int guildId, long playerId, long inviterId, long expiresAt, string platformId)
        {
            GuildId = guildId;
            PlayerId = playerId;
            InviterId = inviterId;
            ExpiresAt = expiresAt;
            // Null becomes empty, so GuildFile.Write never has to write a null string.
            PlatformId = platformId ?? string.Empty;
        }

        public int GuildId { get; }

        public long PlayerId { get; }

        public long InviterId { get; }

        public long ExpiresAt { get; }

        /// <summary>The platform id the invite belongs to - empty when none was given.</summary>
        public string PlatformId { get; }

        public bool IsExpired(long now)
        {
            // Expired from exactly ExpiresAt on.
            return now >= ExpiresAt;
        }
    }
}
