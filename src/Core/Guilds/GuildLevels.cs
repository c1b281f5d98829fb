using System;
using System.Collections.Generic;

namespace SocialSystem.Core.Guilds
{
    /// <summary>
    /// What the contribution earns a guild: levels, and the bigger halls that come with them.
    ///
    /// A level costs a hundred more than the one before: level <c>n</c> is reached at <c>50·n·(n−1)</c>,
    /// the triangular numbers times a hundred.
    /// </summary>
    public static class GuildLevels
    {
        /// <summary>What a level costs more than the one before it.</summary>
        public const int CostPerLevel = 100;

        /// <summary>The hall every guild has from the start.</summary>
        public const int BaseCapacity = 20;

        /// <summary>What a level adds to the hall.</summary>
        public const int PlacesPerLevel = 2;

        /// <summary>The hall no level can exceed.</summary>
        public const int MaxCapacity = 50;

        /// <summary>The level of the first milestone.</summary>
        public const int FirstMilestone = 50;

        /// <summary>Levels per milestone tier after the first.</summary>
        public const int MilestoneStep = 100;

        /// <summary>How high a level can go.</summary>
        public const int MaxLevel = 100000;

        /// <summary>The contribution a level is reached at: <c>50·n·(n−1)</c>, and zero at or below one.</summary>
        public static long TotalFor(int level)
        {
            // Computed in long. For example, level 3 is 300 and level 4 is 600; MaxLevel gives
            // about 5·10^11, which still fits.
            return level <= 1 ? 0L : 50L * level * (level - 1L);
        }

        /// <summary>What a single level costs - what <see cref="GuildView.ProgressNeeded"/> counts against.</summary>
        public static long CostOf(int level)
        {
            // Equal to TotalFor(n) − TotalFor(n−1). For example, CostOf(4) = 600 − 300 = 300.
            return level <= 1 ? 0L : CostPerLevel * (level - 1L);
        }

        /// <summary>The level a contribution has reached - never below one.</summary>
        public static int LevelFor(long total)
        {
            // Anything below 100, negative totals included, is level 1.
            if (total < CostPerLevel) return 1;
            // Inverted from the formula, then corrected: floating point alone is never trusted with
            // what a player pays attention to.
            var level = (int)Math.Floor((1.0 + Math.Sqrt(1.0 + total / 12.5)) / 2.0);
            while (TotalFor(level) > total) level--;
            while (TotalFor(level + 1) <= total) level++;
            // Example: a total of 600 gives (1+√49)/2 = level 4, and 599 is corrected down to 3.
            return level;
        }

        /// <summary>What the contribution buys <i>within</i> its level - what <see cref="GuildView.Progress"/> counts toward the next one.</summary>
        public static long ProgressIn(long total)
        {
            // Negative totals give 0. For example, a total of 650 is level 4, 50 into it, with
            // NeededFor 400.
            return Math.Max(0L, total) - TotalFor(LevelFor(total));
        }

        /// <summary>The cost of the next level.</summary>
        public static long NeededFor(long total)
        {
            return CostOf(LevelFor(total) + 1);
        }

        /// <summary>
        /// How many guild members fit in at this contribution - the hall lets no more in.
        /// With levels turned off the hall is always full: nothing is gated.
        /// </summary>
        public static int Capacity(long total, bool levelsEnabled)
        {
            if (!levelsEnabled)
            {
                return MaxCapacity;
            }
            // For example, level 6 gives 20 + 2·5 = 30. The cap of 50 is first reached at level
            // 16.
            long places = BaseCapacity + (long)PlacesPerLevel * (LevelFor(total) - 1);
            return (int)Math.Min(MaxCapacity, places);
        }

        /// <summary>
        /// Which milestone tier the guild has reached: 0 before <see cref="FirstMilestone"/>,
        /// then one plus a tier for every <see cref="MilestoneStep"/> levels.
        /// </summary>
        public static int MilestoneTier(int level)
        {
            // 49 gives 0, 50–99 give 1, 100 gives 2, 200 gives 3. The first tier is therefore only
            // 50 levels long.
            return level < FirstMilestone ? 0 : 1 + level / MilestoneStep;
        }

        /// <summary>
        /// Whether going from one level to a higher one reaches a new milestone tier.
        /// </summary>
        public static bool MilestoneBetween(int fromExclusive, int toInclusive)
        {
            // False whenever the level does not rise.
            return toInclusive > fromExclusive && MilestoneTier(toInclusive) > MilestoneTier(fromExclusive);
        }

        /// <summary>
        /// Which guild holds the crown - the most contribution, ties going to the lower id. Zero when
        /// no guild has contributed anything.
        /// </summary>
        public static int CrownHolder(IEnumerable<GuildDirectoryGuild> guilds)
        {
            var holder = 0;
            var bestTotal = 0L;
            foreach (GuildDirectoryGuild guild in guilds)
            {
                // Strictly more is needed to take the crown from 0, so a guild with nothing
                // contributed never holds it. The holder != 0 guard keeps zero ties from naming
                // one. Ties on a positive total go to the lower id, in any enumeration order.
                if (guild.TotalContributed > bestTotal || guild.TotalContributed == bestTotal && holder != 0
                    && guild.Id < holder)
                {
                    holder = guild.Id;
                    bestTotal = guild.TotalContributed;
                }
            }
            return holder;
        }
    }
}
