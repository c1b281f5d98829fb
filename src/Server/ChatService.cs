/*
 * Handles direct, party and guild chat on the server. Each handler trims and caps the text at 200
 * characters, charges the sender's message budget and finds the recipients through the session
 * registry, party service or guild service. It then sends the sender's character followed by the
 * text. All three channels call the same budget method on the sending session, and a refused send
 * gets a too-fast notice. The guild handler fills a recipient list that the instance keeps and
 * reuses.
 */
using SocialSystem.Core;
using SocialSystem.Networking;
using UnityEngine;

namespace SocialSystem.Server
{
    internal sealed class ChatService
    {
        /// <summary>
        /// Burst size and window length, passed to the session's budget check with the current time
        /// on every chat message.
        /// </summary>
        private const int MessageBurst = 5;
        private const float MessageWindowSeconds = 5f;

        private readonly SessionRegistry _sessions;
        private readonly ServerMessenger _messenger;
        private readonly PartyService _parties;
        private readonly GuildService _guilds;
        private readonly RelationService _relations;

        /// <summary>
        /// Scratch list that the guild service fills for each guild message. It is cleared before
        /// every fill, so members from an earlier call are not carried into the next one.
        /// </summary>
        private readonly System.Collections.Generic.List<ServerSession> _recipients = new System.Collections.Generic.List<ServerSession>();

        public ChatService(SessionRegistry sessions, ServerMessenger messenger, PartyService parties, GuildService guilds,
            RelationService relations)
        {
            _relations = relations;
            _sessions = sessions;
            _messenger = messenger;
            _parties = parties;
            _guilds = guilds;
        }

        public void OnDirectMessage(ServerSession sender, long recipientId, string text)
        {
            string message = Clean(text, 200);
            if (message.Length == 0)
                return;
            // The budget is charged before the recipient is looked up, so a message to an offline,
            // invisible or non-friend target still uses one of the sender's slots.
            if (!TryConsumeBudget(sender))
                return;
            if (!_sessions.TryGetByPlayer(recipientId, out ServerSession recipient) || recipient.Status == PresenceStatus.Invisible)
            {
                // Invisible players get the same notice as offline ones, so they cannot be found out by messaging them.
                _messenger.Notice(sender, "socialsystem_msg_target_not_online");
                return;
            }
            if (!_relations.CanMessage(sender, recipient))
            {
                _messenger.Notice(sender, "socialsystem_msg_dm_friends_only");
                return;
            }

            // The recipient gets the sender's character and the text. The sender then gets a
            // confirmation that carries the recipient's character and the same text.
            _messenger.Send(recipient, ServerOp.DirectMessageReceived, pkg =>
            {
                PackageCodec.WriteCharacter(pkg, sender.Character);
                pkg.Write(message);
            });
            _messenger.Send(sender, ServerOp.DirectMessageSent, pkg =>
            {
                PackageCodec.WriteCharacter(pkg, recipient.Character);
                pkg.Write(message); // shown to the sender's own client
            });
        }

        public void OnPartyChat(ServerSession sender, string text)
        {
            string message = Clean(text, 200);
            if (message.Length == 0)
                return;

            // Unlike direct messages, party and guild chat check membership first, so a sender
            // outside any party gets the not-in-party notice without spending budget.
            Party party = _parties.GetParty(sender.PlayerId);
            if (party == null)
            {
                _messenger.Notice(sender, "socialsystem_msg_not_in_party");
                return;
            }

            if (!TryConsumeBudget(sender))
                return;

            ZPackage pkg = ServerMessenger.NewPackage(ServerOp.PartyChatReceived);
            PackageCodec.WriteCharacter(pkg, sender.Character);
            pkg.Write(message);
            _messenger.SendToParty(party, pkg);
        }

        public void OnGuildChat(ServerSession sender, string text)
        {
            string message = Clean(text, 200);
            if (message.Length == 0)
                return;

            _recipients.Clear();
            // A false result is read as not being in a guild. On true, the list holds the sessions
            // to send to.
            if (!_guilds.TryGetOnlineMembers(sender, _recipients))
            {
                _messenger.Notice(sender, "socialsystem_msg_guild_not_in_guild");
                return;
            }

            if (!TryConsumeBudget(sender))
                return;

            ZPackage pkg = ServerMessenger.NewPackage(ServerOp.GuildChatReceived);
            PackageCodec.WriteCharacter(pkg, sender.Character);
            pkg.Write(message);
            // The package is built once and handed to each collected member in turn.
            foreach (ServerSession member in _recipients)
                _messenger.Send(member, pkg);
        }

        private bool TryConsumeBudget(ServerSession sender)
        {
            // Time.time is Unity's seconds since startup, so the window is measured on the game
            // clock.
            if (sender.TryConsumeMessageBudget(Time.time, MessageBurst, MessageWindowSeconds))
                return true;
            _messenger.Notice(sender, "socialsystem_msg_dm_too_fast");
            return false;
        }

        /// <summary>
        /// Null becomes empty and whitespace is trimmed before the length cut. Text padded with
        /// spaces is trimmed first and then cut to its first 200 characters, and an all-whitespace
        /// message ends up empty, which every caller drops.
        /// </summary>
        private static string Clean(string text, int maxLength)
        {
            string cleaned = (text ?? string.Empty).Trim();
            return cleaned.Length > maxLength ? cleaned.Substring(0, maxLength) : cleaned;
        }
    }
}
