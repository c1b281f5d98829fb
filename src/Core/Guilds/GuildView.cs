using System.Collections.Generic;

namespace SocialSystem.Core.Guilds
{
    /// <summary>
    /// What the client may show of its guild.
    /// </summary>
    public sealed class GuildView
    {
        /// <summary>
        /// IsNone tests only the id, so any view with id 0 counts as None.
        /// </summary>
        public static readonly GuildView None = new GuildView(0, string.Empty, string.Empty, 0L, 0L);

        public GuildView(int id, string name, string message, long totalContributed, long createdAt)
        {
            Id = id;
            Name = name;
            Message = message;
            TotalContributed = totalContributed;
            CreatedAt = createdAt;
        }

        public int Id { get; }

        /// <summary>Plain text - HTML escaping happens when a tooltip is built.</summary>
        public string Name { get; }

        public string Message { get; }

        public long TotalContributed { get; }

        public long CreatedAt { get; }

        /// <summary>The roster.</summary>
        public List<GuildMemberView> Members { get; } = new List<GuildMemberView>();

        public bool IsNone => Id == 0;

        /// <summary>
        /// The guild's Jarl, read off the roster - default when the roster holds none.
        /// </summary>
        public GuildMemberView Jarl
        {
            get
            {
                foreach (GuildMemberView member in Members)
                {
                    // If the roster held more than one Jarl, the first in roster order is
                    // returned.
                    if (member.Rank == GuildRank.Jarl) return member;
                }
                return default;
            }
        }

        /// <summary>The <see cref="Jarl"/>'s name - or empty when the roster holds none.</summary>
        public string JarlName => Jarl.Name ?? string.Empty;
    }

    /// <summary>One member as the viewer may see them.</summary>
    public readonly struct GuildMemberView
    {
        public GuildMemberView(long playerId, string name, GuildRank rank, long joinedAt, long lastSeen,
            long contributed, int level)
        {
            PlayerId = playerId;
            Name = name;
            Rank = rank;
            JoinedAt = joinedAt;
            LastSeen = lastSeen;
            Contributed = contributed;
            Level = level;
        }

        /// <summary>The member as a character reference.</summary>
        public CharacterRef Character => new CharacterRef(PlayerId, Name);

        public long PlayerId { get; }

        public string Name { get; }

        public GuildRank Rank { get; }

        public long JoinedAt { get; }

        public long LastSeen { get; }

        public long Contributed { get; }

        /// <summary>The member's last known level - -1 when unknown.</summary>
        public int Level { get; }
    }
}
