using System;
using System.Collections.Generic;
using System.Linq;
using M2Core.Commands;
using SocialSystem.Core;
using SocialSystem.Core.Guilds;
using SocialSystem.Networking;

namespace SocialSystem.Client
{
    /// <summary>
    /// JoinArguments treats null arguments as none and gives an empty string. Every command below
    /// takes empty input as a request for its usage line.
    /// </summary>
    internal static class ChatCommands
    {
        /// <summary>The arguments joined by single spaces and trimmed.</summary>
        public static string JoinArguments(string[] args)
            => string.Join(" ", args ?? Array.Empty<string>()).Trim();
    }

    /// <summary>
    /// <c>dm &lt;name&gt; &lt;message&gt;</c>. The recipient is matched from the known-names list rather than
    /// taken up to the first space, so a name that contains spaces works without quoting.
    /// </summary>
    internal sealed class DirectMessageCommand : ModCommand
    {
        public override string Name => "dm";
        public override string Help => "Send a direct message to a friend, party member or guildmate: dm <name> <message>";

        /// <summary>
        /// Completion offers every contact's name, which is the same list Run matches the recipient
        /// against.
        /// </summary>
        public override List<string> Options()
            => SocialClient.Instance.Contacts.Select(c => c.Name).ToList();

        public override void Run(CommandInput input) => Run(input.Args);

        private void Run(string[] args)
        {
            var line = ChatCommands.JoinArguments(args);
            if (line.Length == 0)
            {
                Notifications.Show("socialsystem_msg_dm_usage");
                return;
            }

            var client = SocialClient.Instance;
            // The name must be followed by a space and the line must be longer than the name, so a
            // name with no message never matches. The match ignores case. For contacts "Bo" and
            // "Bo Bear", "bo bear hi" matches both and "Bo Bear" is picked.
            var target = client.Contacts
                .Where(f => f.Name.Length > 0 && line.Length > f.Name.Length
                            && line.StartsWith(f.Name + " ", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.Name.Length) // the longest name wins when one name is a prefix of another
                .FirstOrDefault();
            // When nothing matches, FirstOrDefault gives the default value, which is rejected here
            // through IsValid.
            if (!target.IsValid)
            {
                // A first word that is not a known name is most likely a misspelt one, so say that instead of
                // showing the usage line.
                if (args.Length >= 2)
                    Notifications.Show("socialsystem_msg_dm_unknown_friend", args[0]);
                else
                    Notifications.Show("socialsystem_msg_dm_usage");
                return;
            }

            // This skips the name and the one space after it. For "Bo Bear hi", the name has 7
            // characters and the text starts at 8: "hi".
            client.SendDirectMessage(target.PlayerId, line.Substring(target.Name.Length + 1));
        }
    }

    /// <summary>Reply to the last direct message, without the recipient having to be spelled out.</summary>
    internal sealed class ReplyCommand : ModCommand
    {
        public override string Name => "r";
        public override string Help => "Reply to the last direct message: r <message>";

        public override void Run(CommandInput input) => Run(input.Args);

        private void Run(string[] args)
        {
            var client = SocialClient.Instance;
            var target = client.Messages.LastIncomingPartnerId;
            // Nobody to reply to is reported before the message is checked, so an empty "r" with
            // no sender says so rather than showing the usage line.
            if (target == 0)
            {
                Notifications.Show("socialsystem_msg_reply_nobody");
                return;
            }

            var message = ChatCommands.JoinArguments(args);
            if (message.Length == 0)
            {
                Notifications.Show("socialsystem_msg_reply_usage");
                return;
            }

            // The target is read when the command runs. A message that arrives between typing and
            // sending changes who gets the reply.
            client.SendDirectMessage(target, message);
        }
    }

    /// <summary>
    /// <c>p &lt;message&gt;</c>, sent to the sender's own party.
    /// </summary>
    internal sealed class PartyChatCommand : ModCommand
    {
        public override string Name => "p";
        public override string Help => "Send a message to your party: p <message>";

        public override void Run(CommandInput input) => Run(input.Args);

        private void Run(string[] args)
        {
            var text = ChatCommands.JoinArguments(args);
            if (text.Length == 0)
            {
                Notifications.Show("socialsystem_msg_party_chat_usage");
                return;
            }

            SocialClient.Instance.SendPartyChat(text);
        }
    }

    /// <summary>
    /// <c>g &lt;message&gt;</c>, sent to the sender's guild, so there is no guild identifier to get wrong here.
    /// </summary>
    internal sealed class GuildChatCommand : ModCommand
    {
        public override string Name => "g";
        public override string Help => "Send a message to your guild: g <message>";

        public override void Run(CommandInput input) => Run(input.Args);

        private void Run(string[] args)
        {
            var text = ChatCommands.JoinArguments(args);
            if (text.Length == 0)
            {
                Notifications.Show("socialsystem_msg_guild_chat_usage");
                return;
            }

            SocialClient.Instance.Guild.SendChat(text);
        }
    }
}
