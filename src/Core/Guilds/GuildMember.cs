namespace SocialSystem.Core.Guilds
{
    /// <summary>
    /// One character's rank, and with it their stake, in a guild.
    ///
    /// A member of a guild is a <i>character</i>: two characters of the same account may sit in two
    /// different guilds. The name is how the member appears; the character id is the identity.
    /// </summary>
    public sealed class GuildMember
    {
        private string _name;

        public GuildMember(long playerId, string name, string platformId, GuildRank rank, long joinedAt)
        {
            PlayerId = playerId;
            // Goes through the setter, so the name is clipped from the start.
            Name = name;
            PlatformId = platformId;
            Rank = rank;
            JoinedAt = joinedAt;
            // LastSeen starts at the join time, not at zero.
            LastSeen = joinedAt;
        }

        /// <summary>The character's id.</summary>
        public long PlayerId { get; }

        public string Name
        {
            get { return _name; }
            set { _name = GuildRules.CharacterName(value); }
        }

        /// <summary>
        /// The account behind the character.
        /// </summary>
        public string PlatformId { get; }

        /// <summary>
        /// Rank may change; the account and join time never do.
        /// </summary>
        public GuildRank Rank { get; set; }

        public long JoinedAt { get; }

        public long LastSeen { get; set; }

        public long Contributed { get; set; }

        /// <summary>
        /// The character's level as of <see cref="LastSeen"/>; -1 while unknown.
        /// </summary>
        public int Level { get; set; } = PresenceInfo.UnknownLevel;
    }

    /// <summary>Which actions a given rank is permitted, and on whom.</summary>
    public static class GuildRules
    {
        public const int NameMin = 3;
        public const int NameMax = 24;
        public const int MessageMax = 200;

        /// <summary>The longest character name kept.</summary>
        public const int CharacterNameMax = 64;

        /// <summary>Invitations out at once per guild.</summary>
        public const int MaxOpenInvites = 20;

        /// <summary>Members and above may ask somebody in; the invite still has to be accepted.</summary>
        public static bool CanInvite(GuildRank rank)
        {
            return rank >= GuildRank.Member;
        }

        /// <summary>A Jarl may kick anyone but a Jarl; an Officer may kick Members and below.</summary>
        public static bool CanKick(GuildRank actor, GuildRank target)
        {
            switch (actor)
            {
                case GuildRank.Jarl:
                    // The jarl cannot kick a jarl, themselves included.
                    return target != GuildRank.Jarl;
                case GuildRank.Officer:
                    // An Officer cannot kick another Officer.
                    return target <= GuildRank.Member;
                default:
                    return false;
            }
        }

        /// <summary>
        /// No rank may be set to or from Jarl. A Jarl may change any other rank; an Officer only between
        /// Member and below.
        /// </summary>
        public static bool CanSetRank(GuildRank actor, GuildRank from, GuildRank to)
        {
            // Jarl is never given or taken through a rank change, and a no-op change is refused.
            // An Officer cannot promote anyone to Officer.
            if (from == to || from == GuildRank.Jarl || to == GuildRank.Jarl) return false;
            switch (actor)
            {
                case GuildRank.Jarl:
                    return true;
                case GuildRank.Officer:
                    return from <= GuildRank.Member && to <= GuildRank.Member;
                default:
                    return false;
            }
        }

        /// <summary>Officers and above may change the guild message.</summary>
        public static bool CanEditMessage(GuildRank rank)
        {
            return rank >= GuildRank.Officer;
        }

        /// <summary>
        /// Whether the newcomer tag may still be shown on a member: within the newcomer time and not yet
        /// eligible to vote.
        /// </summary>
        public static bool CanBecomeNewcomer(GuildRank rank, long joinedAt, GuildSettings settings, long now)
        {
            // The bound is strict. A Member who becomes eligible loses the tag even inside the
            // newcomer time; a Recruit keeps it for the full time.
            return now - joinedAt < settings.NewcomerSeconds
                && !GuildElections.IsEligible(rank, joinedAt, settings.Election, now);
        }

        /// <summary>Whether a player may see when a member was last seen: both need to be Members or above.</summary>
        public static bool ShowsLastSeen(GuildRank viewer, GuildRank subject)
        {
            return viewer >= GuildRank.Member && subject >= GuildRank.Member;
        }

        /// <summary>
        /// Whether one member beats the best so far as the member to keep the guild going: higher rank
        /// wins, then earlier join, then the lower character id.
        /// </summary>
        public static bool IsBetterSuccessor(GuildRank rank, long joinedAt, long playerId,
                                             GuildRank bestRank, long bestJoinedAt, long bestPlayerId)
        {
            if (rank != bestRank) return rank > bestRank;
            // For example, two Officers who joined at the same time: the lower character id wins.
            return joinedAt != bestJoinedAt ? joinedAt < bestJoinedAt : playerId < bestPlayerId;
        }

        /// <summary>Members and above may see other members' details.</summary>
        public static bool SeesDetails(GuildRank rank)
        {
            return rank >= GuildRank.Member;
        }

        /// <summary>Guild names: 3-24 characters without control characters or angle brackets.</summary>
        public static GuildResult ValidateName(string name)
        {
            return IsClean(name, NameMin, NameMax) ? GuildResult.Ok : GuildResult.InvalidName;
        }

        /// <summary>The name cut to at most <see cref="CharacterNameMax"/> characters; empty for null.</summary>
        public static string CharacterName(string name)
        {
            // The cut counts UTF-16 chars, which GuildFile bounds at four bytes each.
            return name != null && name.Length > CharacterNameMax ? name.Substring(0, CharacterNameMax) : name ?? string.Empty;
        }

        /// <summary>
        /// Control characters are stripped, the rest is trimmed and length-clamped.
        /// </summary>
        public static string CleanMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return string.Empty;
            var clean = new System.Text.StringBuilder(message.Length);
            foreach (char c in message)
            {
                // Stripping happens before the trim and the cut, so the 200-char limit counts only
                // what remains.
                if (char.IsControl(c)) continue;
                clean.Append(c);
            }
            string text = clean.ToString().Trim();
            return text.Length > MessageMax ? text.Substring(0, MessageMax) : text;
        }

        /// <summary>The text trimmed; empty for null.</summary>
        public static string Trim(string text)
        {
            return (text ?? string.Empty).Trim();
        }

        private static bool IsClean(string text, int min, int max)
        {
            // Measured after trimming; the check never changes the name it is given.
            string t = Trim(text);
            if (t.Length < min || t.Length > max) return false;
            foreach (char c in t)
            {
                // Names also refuse < and >; messages only lose control characters.
                if (c == '<' || c == '>' || char.IsControl(c)) return false;
            }
            return true;
        }
    }
}
