/*
 * Formats guild data for display: localized rank names and icons, name colours from contribution
 * totals, compact coin amounts, escaped user text, and relative or absolute times. All members are
 * static, and the only state is a cached coin sprite. Relative times are measured against the
 * current UTC clock, and absolute dates are shown in local time.
 */
using System;
using SocialSystem.Client;
using SocialSystem.Core.Guilds;
using SocialSystem.Localization;
using M2Core.Content;
using UnityEngine;

namespace SocialSystem.UI
{
    // Представление данных гильдии: ранги, цвета, относительное время, текст пользователя.
    // Чистые функции — их используют разные страницы и подсказки.
    internal static class GuildDisplay
    {
        /// <summary>
        /// Relative times switch to dates at 48 hours.
        /// </summary>
        private const long HoursLimit = 48;
        private static readonly string[] RankKeys = {
            "socialsystem_ui_guild_rank_newcomer", "socialsystem_ui_guild_rank_member",
            "socialsystem_ui_guild_rank_officer", "socialsystem_ui_guild_rank_jarl" };

        // Цвет названия по ступени вклада; ступени выше последней берут последний цвет.
        private static readonly Color[] MilestoneColors = {
            new Color(0.84f, 0.81f, 0.74f),
            new Color(0.93f, 0.50f, 0.42f),
            new Color(0.70f, 0.62f, 0.36f),
            new Color(0.60f, 0.69f, 0.80f),
            new Color(0.93f, 0.95f, 1.00f),
            new Color(0.47f, 0.76f, 0.62f),
            new Color(1.00f, 0.36f, 0.16f),
        };

        /// <summary>
        /// RankKeys is indexed by the enum's numeric value, so the rank order must match the four
        /// keys.
        /// </summary>
        public static string RankName(GuildRank rank) => SocialLocalization.T(RankKeys[(int)rank]);

        public static Color NameColor(long totalContributed)
            => MilestoneColors[Math.Min(MilestoneTier(totalContributed), MilestoneColors.Length - 1)];

        // Ступень по уровню гильдии; без уровней — нулевая.
        public static int MilestoneTier(long totalContributed)
            => SocialConfig.GuildLevelsEnabled
                ? GuildLevels.MilestoneTier(GuildLevels.LevelFor(totalContributed))
                : 0;

        private static Sprite _coinIcon;
        /// <summary>
        /// The icon is loaded on first use and cached. A null result is not cached, so the lookup
        /// is retried on the next access.
        /// </summary>
        public static Sprite CoinIcon => _coinIcon != null ? _coinIcon : _coinIcon = ItemCosts.Icon("Coins");

        // Короткая сумма: до 10000 как есть, дальше "12.5k", из миллионов — "2.4M".
        public static string ShortAmount(long amount)
        {
            if (amount < 10000) return amount.ToString();
            // Example: 9999 stays 9999, 12500 gives 12.5k and 2400000 gives 2.4M.
            return amount < 1000000 ? (amount / 1000d).ToString("0.#") + "k" : (amount / 1000000d).ToString("0.#") + "M";
        }

        public static Sprite RankIcon(GuildRank rank)
        {
            switch (rank)
            {
                case GuildRank.Jarl: return SocialIcons.RankJarl;
                case GuildRank.Officer: return SocialIcons.RankOfficer;
                case GuildRank.Member: return SocialIcons.RankMember;
                // Newcomer, and any other value, has no icon.
                default: return null;
            }
        }

        /// <summary>
        /// Null becomes an empty string. The filtered text is then escaped so it cannot carry
        /// rich-text tags.
        /// </summary>
        public static string UserText(string text) => RichText.Escape(SocialClient.FilterUserText(text ?? string.Empty, 0));

        public static string LastSeen(long unixSeconds)
        {
            // Future timestamps clamp to 0 seconds ago. Example: 90 seconds shows 1 minute (the
            // minimum is 1), 7200 seconds shows 2 hours, and 48 hours or more shows the date.
            long ago = Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - unixSeconds);
            if (ago < 3600) return SocialLocalization.Format("socialsystem_ui_last_seen_minutes", Math.Max(1, ago / 60));
            return ago < HoursLimit * 3600 ? SocialLocalization.Format("socialsystem_ui_last_seen_hours", ago / 3600) : Date(unixSeconds);
        }

        public static string TimeLeft(long untilUnix)
        {
            long left = Math.Max(0, untilUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // Hours round up: 3601 seconds left shows 2 hours, and no time left shows 0.
            return left < HoursLimit * 3600
                ? SocialLocalization.Format("socialsystem_ui_time_left_hours", (left + 3599) / 3600)
                : SocialLocalization.Format("socialsystem_ui_until_date", Date(untilUnix));
        }

        public static string ElectionStatus(GuildElectionView election)
            => election.Phase == ElectionPhase.None ? string.Empty
                : SocialLocalization.Format("socialsystem_ui_guild_election_status",
                    StepName(election.Phase), TimeLeft(election.PhaseEndsAt));

        public static string StepName(ElectionPhase phase)
            => SocialLocalization.T(phase == ElectionPhase.Candidacy ? "socialsystem_ui_guild_election_candidacy"
                : phase == ElectionPhase.Voting ? "socialsystem_ui_guild_election_voting"
                : "socialsystem_ui_guild_election_petitions");

        public static string Date(long unixSeconds)
            => SocialLocalization.Format("socialsystem_ui_date_short", DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime);

        public static string LongDate(long unixSeconds)
            => SocialLocalization.Format("socialsystem_ui_date_long", DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime);
    }
}
