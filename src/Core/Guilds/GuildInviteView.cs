namespace SocialSystem.Core.Guilds
{
    /// <summary>An invitation: which guild, who sent it, and when it runs out.</summary>
    public readonly struct GuildInviteView
    {
        /// <summary>
        /// Holds the invitee-facing details only; the platform id kept by GuildInvite does not
        /// appear here.
        /// </summary>
        public GuildInviteView(int guildId, string guildName, CharacterRef inviter, long expiresAt)
        {
            GuildId = guildId;
            GuildName = guildName;
            Inviter = inviter;
            ExpiresAt = expiresAt;
        }

        public int GuildId { get; }

        public string GuildName { get; }

        public CharacterRef Inviter { get; }

        public long ExpiresAt { get; }
    }
}
