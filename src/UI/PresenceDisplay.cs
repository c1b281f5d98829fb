// PresenceDisplay.cs - presence status colours and labels, level and biome texts.
using SocialSystem.Client;
using SocialSystem.Core;
using UnityEngine;
using SocialSystem.Localization;

namespace SocialSystem.UI
{
    /// <summary>
    /// Color, label, and client-side presence helpers (level, biome).
    /// </summary>
    internal static class PresenceDisplay
    {
        private static readonly Color Online = new Color(0.45f, 0.85f, 0.35f);

        private static readonly Color Away = new Color(0.95f, 0.72f, 0.25f);

        private static readonly Color Invisible = new Color(0.55f, 0.66f, 0.82f);

        private static readonly Color Offline = new Color(0.45f, 0.45f, 0.45f);

        public static Color ColorOf(PresenceStatus status)
        {
            switch (status)
            {
                case PresenceStatus.Online: return Online;
                case PresenceStatus.Away: return Away;
                case PresenceStatus.Invisible: return Invisible;
                // Offline and any other value share the grey.
                default: return Offline;
            }
        }

        public static string Label(PresenceStatus status)
        {
            switch (status)
            {
                case PresenceStatus.Online: return SocialLocalization.T("socialsystem_ui_status_online");
                case PresenceStatus.Away: return SocialLocalization.T("socialsystem_ui_status_away");
                case PresenceStatus.Invisible: return SocialLocalization.T("socialsystem_ui_status_invisible");
                default: return SocialLocalization.T("socialsystem_ui_status_offline");
            }
        }

        /// <summary>Localized biome name ($biome_meadows etc.), the unknown-location text when unknown.</summary>
        public static string BiomeName(int biomeId)
        {
            // Biome 0 or no game localization yet gives the unknown-location text.
            if (biomeId == 0 || global::Localization.instance == null)
            {
                return SocialLocalization.T("socialsystem_ui_location_unknown");
            }
            // The enum name is lower-cased, so a Meadows value becomes "$biome_meadows"; an id
            // that is not a named member becomes its digits.
            return global::Localization.instance.Localize("$biome_" + ((Heightmap.Biome)biomeId).ToString().ToLowerInvariant());
        }

        /// <summary>False until the local level is known.</summary>
        public static bool LevelsKnown
        {
            // -1 means the local level has not been received yet.
            get { return SocialClient.LocalLevel != -1; }
        }

        /// <summary>Localized level text, empty when the level is unknown (negative).</summary>
        public static string LevelLabel(int level)
        {
            // Level 0 is still shown; only negative levels give an empty text.
            return level >= 0
                ? SocialLocalization.Format("socialsystem_ui_level", level)
                : string.Empty;
        }

        /// <summary>Level text of the player, empty when offline.</summary>
        public static string LevelOf(PresenceInfo presence)
        {
            if (!presence.IsOnline)
            {
                return string.Empty;
            }
            return LevelLabel(presence.Level);
        }

        /// <summary>Biome name of the player, empty when offline or unknown.</summary>
        public static string BiomeOf(PresenceInfo presence)
        {
            // Unlike BiomeName, biome 0 gives an empty text here rather than the unknown-location
            // text.
            if (!presence.IsOnline || presence.BiomeId == 0)
            {
                return string.Empty;
            }
            return BiomeName(presence.BiomeId);
        }
    }
}
