using System;
using System.Collections.Generic;
using SocialSystem.Core;

namespace SocialSystem.Client
{
    internal readonly struct DirectMessage
    {
        public readonly bool Outgoing;
        public readonly string Text;
        /// <summary>
        /// Local time from DateTime.Now, not the server's time.
        /// </summary>
        public readonly DateTime Time;

        public DirectMessage(bool outgoing, string text, DateTime time)
        {
            Outgoing = outgoing;
            Text = text;
            Time = time;
        }
    }

    /// <summary>
    /// The history of one conversation with one character.
    ///
    /// Bounded so that a long conversation cannot grow without limit; only the last messages are kept.
    /// </summary>
    internal sealed class Conversation
    {
        public const int MaxMessages = 100;

        private readonly List<DirectMessage> _messages = new List<DirectMessage>();

        public Conversation(CharacterRef partner)
        {
            Partner = partner;
        }

        public CharacterRef Partner { get; private set; }
        public IReadOnlyList<DirectMessage> Messages => _messages;

        /// <summary>Messages from them that have not been looked at yet.</summary>
        public int UnreadCount { get; private set; }

        /// <summary>Bumped on every change, so a chat window showing this conversation knows to redraw.</summary>
        public int Version { get; private set; }

        public void Add(CharacterRef partner, DirectMessage message)
        {
            // The partner is replaced on every add, so the conversation carries the latest
            // CharacterRef it was given.
            Partner = partner;
            Version++;
            _messages.Add(message);
            // Only the oldest message goes. The 101st message drops the first, so at most 100 are
            // kept.
            if (_messages.Count > MaxMessages) _messages.RemoveAt(0);
            // Trimming does not lower the unread count, so it can be higher than the number of
            // messages kept.
            if (!message.Outgoing) UnreadCount++;
        }

        /// <summary>
        /// Marking a conversation as read does not bump Version.
        /// </summary>
        public void MarkRead() => UnreadCount = 0;
    }

    /// <summary>
    /// Conversations keyed by the other character.
    ///
    /// Kept entirely on the client, a message stops existing once the game is closed.
    /// </summary>
    internal sealed class DirectMessageStore
    {
        /// <summary>
        /// Keyed by PlayerId, so every message to or from one player lands in one conversation.
        /// </summary>
        private readonly Dictionary<long, Conversation> _conversations = new Dictionary<long, Conversation>();

        /// <summary>Who last wrote to us, the target of <c>/r</c>. 0 when nobody has.</summary>
        public long LastIncomingPartnerId { get; private set; }

        public bool TryGet(long partnerId, out Conversation conversation)
            => _conversations.TryGetValue(partnerId, out conversation);

        public int UnreadCount(long partnerId)
            => _conversations.TryGetValue(partnerId, out var conversation) ? conversation.UnreadCount : 0;

        public void Add(CharacterRef partner, bool outgoing, string text)
        {
            if (!_conversations.TryGetValue(partner.PlayerId, out var conversation))
            {
                conversation = new Conversation(partner);
                _conversations[partner.PlayerId] = conversation;
            }

            conversation.Add(partner, new DirectMessage(outgoing, text, DateTime.Now));
            // Sent messages never change the reply target. Only an incoming one does.
            if (!outgoing) LastIncomingPartnerId = partner.PlayerId;
        }

        public void MarkRead(long partnerId)
        {
            if (_conversations.TryGetValue(partnerId, out var conversation)) conversation.MarkRead();
        }

        public void Clear()
        {
            _conversations.Clear();
            LastIncomingPartnerId = 0;
        }
    }
}
