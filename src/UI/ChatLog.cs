/*
 * Formats social messages with a localization key, colors them per channel and adds them to
 * Valheim's chat. If no chat exists, the message is dropped. Incoming messages also reveal the
 * chat window unless the player is in combat.
 */
using SocialSystem.Client;
using SocialSystem.Core.Guilds;
using SocialSystem.Localization;
using UnityEngine;

namespace SocialSystem.UI
{
    /// <summary>
    /// Echoes conversations (direct, party, guild) and guild news into Valheim's chat.
    /// </summary>
    internal static class ChatLog
    {
        private const string DirectMessageColor = "#d8a6ff";
        private const string PartyColor = "#9fb4ff";
        private const string GuildColor = "#a8e0a0";

        public static void AppendDirectMessage(string partnerName, string text, bool outgoing)
            => Append(DirectMessageColor, outgoing ? "socialsystem_chat_dm_outgoing" : "socialsystem_chat_dm_incoming", partnerName, text, !outgoing);

        public static void AppendPartyMessage(string senderName, string text, bool own)
            => Append(PartyColor, "socialsystem_chat_party", senderName, text, !own);

        public static void AppendGuildMessage(string senderName, string text, bool own)
            => Append(GuildColor, "socialsystem_chat_guild", senderName, text, !own);

        public static void AppendGuildBoard(string message)
            => AppendGuildNews(SocialLocalization.Format("socialsystem_chat_guild_message", GuildDisplay.UserText(message)));

        public static void AppendGuildLevel(int level)
            => AppendGuildNews(SocialLocalization.Format("socialsystem_chat_guild_level", level));

        private static void Append(string color, string key, string name, string text, bool revealWindow)
        {
            if (Chat.instance == null)
            {
                return;
            }

            // The name and text come from players, and they pass through RichText.Escape before
            // going into the localized line and the color tag around it.
            var line = SocialLocalization.Format(key, RichText.Escape(name), RichText.Escape(text));
            Chat.instance.AddString($"<color={color}>{line}</color>");
            // Resetting the chat's hide timer to zero shows the chat again. Outgoing and own
            // messages pass false, so they never reveal it.
            if (revealWindow && !CombatState.IsInCombat)
            {
                // never pop the chat open in combat
                Chat.instance.m_hideTimer = 0f;
            }
        }

        /// <summary>
        /// Unlike Append, this method doesn't escape the line; callers pass a finished line.
        /// </summary>
        public static void AppendGuildNews(string line)
        {
            if (Chat.instance != null)
            {
                Chat.instance.AddString($"<color={GuildColor}>{line}</color>");
            }
        }
    }
}
