/*
 * Saves the presence status in the character's custom data. Only Invisible is stored; any other
 * status removes the key.
 */
using System.Globalization;
using SocialSystem.Core;

namespace SocialSystem.Client
{
    /// <summary>
    /// Хранит выбранный статус присутствия в данных персонажа. Сохраняется только «Невидим»;
    /// все остальное читается как «В сети».
    /// </summary>
    internal static class PresenceStorage
    {
        private const string Key = "SocialSystem.Status";

        /// <summary>
        /// A missing key, unparsable text or any stored number other than Invisible all load as
        /// Online.
        /// </summary>
        public static PresenceStatus Load(Player player) =>
            player?.m_customData != null
            && player.m_customData.TryGetValue(Key, out var raw)
            && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var status)
            && status == (int)PresenceStatus.Invisible
                ? PresenceStatus.Invisible
                : PresenceStatus.Online;

        public static void Save(Player player, PresenceStatus status)
        {
            if (player == null)
                return;

            player.m_customData ??= new System.Collections.Generic.Dictionary<string, string>();
            // Removing the key for every other status keeps the data free of the key whenever the
            // player is visible.
            if (status == PresenceStatus.Invisible)
            {
                player.m_customData[Key] = ((int)status).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                player.m_customData.Remove(Key);
            }
        }
    }
}
