/*
 * Implements a cheat console command that drives server-side test characters from the chat
 * console. Run checks that this instance is the server and that a local player exists, then reads
 * the subcommand. It handles list, clear and add without looking up a character, and otherwise
 * finds the named character and passes it to RunOn. RunOn applies settings that work while
 * offline, then requires the character to be connected and turns each remaining action into a
 * ClientOp message sent through VirtualCharacters.Send, with a lambda that writes the payload.
 * Pending requests, invitations and ready checks stored on the character are read, cleared and
 * answered by AnswerPending and RunGuild.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using M2Core.Commands;
using SocialSystem.Client;
using SocialSystem.Core;
using SocialSystem.Networking;
using UnityEngine;

namespace SocialSystem.Testing
{
    // Tool for testing friends, parties and guilds on your own. Creates
    // characters that act like real players sending you requests and
    // invitations, without needing anyone else to be logged in.
    internal sealed class FakeCharacterCommand : ModCommand
    {
        /// <summary>
        /// This is the list Options returns. It is not checked against the switches below, so a
        /// name here that Run and RunOn do not handle ends at RunOn's unknown-subcommand message.
        /// </summary>
        private static readonly List<string> Subcommands = new() { "add", "remove", "online", "offline", "status", "request", "invite", "accept", "decline",
            "leave", "readycheck", "kick", "promote", "unfriend", "dm", "say", "vitals", "level", "prestige", "autoaccept", "guild", "list", "clear" };

        /// <summary>
        /// Shared by the Help text and the usage message at the end of RunGuild, so both show the
        /// same guild syntax.
        /// </summary>
        private const string GuildActions = "accept|decline|leave|create <guild>|invite [target]|chat <message>|contribute <coins>|petition|unpetition|stand|unstand|vote [target]";

        public override string Name => "socialsystem_fake";
        public override bool IsCheat => true;

        public override string Help => "Test characters for solo testing of friends and parties." +
            "\nUsage: socialsystem_fake <subcommand> [name] [target]" +
            "\n  add <name>                 create a test character (online)" +
            "\n  remove <name>              delete it" +
            "\n  online|offline <name>      connect or disconnect it (keeps its identity)" +
            "\n  status <name> online|away|invisible   change its presence" +
            "\n  request <name> [target]    it sends a friend request (default target: you)" +
            "\n  invite <name> [target]     it sends a party invitation (default target: you)" +
            "\n  accept|decline <name>      answer its pending invitation/request (with autoaccept off)" +
            "\n  leave <name>               it leaves its party" +
            "\n  readycheck <name>          it starts a ready check (it must be leader)" +
            "\n  kick|promote <name> [target]  it kicks/promotes a party member (it must be leader)" +
            "\n  unfriend <name> [target]   it removes a friend" +
            "\n  dm <name> <message>        it sends you a direct message (you must be friends)" +
            "\n  say <name> <message>       it writes to its party chat" +
            "\n  vitals <name> <health>     set its health out of 100 (0 = dead)" +
            "\n  level <name> <level>       set the level it reports (like SkillsReworked)" +
            "\n  prestige <name> <rank>     set the prestige rank it reports (0 = none)" +
            "\n  guild <name> " + GuildActions +
            "\n  autoaccept <name> on|off   auto-accept requests and invitations (default on)" +
            "\n  list | clear";

        public override List<string> Options() => Subcommands;
        public override void Run(CommandInput input) => Run(input.Args);

        private void Run(string[] args)
        {
            // Stops before any argument parsing when there is no ZNet instance, this instance is
            // not the server, or no local player is spawned.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Player.m_localPlayer == null)
            {
                VirtualCharacters.Print("Test characters need a local or hosted world and a spawned character.");
                return;
            }

            if (args == null || args.Length == 0)
            {
                VirtualCharacters.Print(Help);
                return;
            }

            // Only the subcommand is lowercased, so "ADD" works. The character name in args[1] is
            // passed on as typed, and matching it is left to VirtualCharacters.TryGet.
            string subcommand = args[0].ToLowerInvariant();
            switch (subcommand)
            {
                // list and clear take no name, so they are handled before the check that args[1]
                // exists.
                case "list":
                    PrintList();
                    return;
                case "clear":
                    VirtualCharacters.Print(VirtualCharacters.RemoveAll());
                    return;
            }

            // Every subcommand past this point needs a character name in args[1].
            if (args.Length < 2)
            {
                VirtualCharacters.Print(Help);
                return;
            }

            // add is the only subcommand whose name need not belong to an existing character.
            if (subcommand == "add")
            {
                VirtualCharacters.Print(VirtualCharacters.Add(args[1]));
                return;
            }

            if (!VirtualCharacters.TryGet(args[1], out VirtualCharacter character))
            {
                VirtualCharacters.Print($"No test character named '{args[1]}'. Create one with: socialsystem_fake add {args[1]}");
                return;
            }

            // Everything after the name becomes the target. For example, "request Bob Alice Smith"
            // gives "Alice Smith". With only two arguments the target is your own name. dm and say
            // ignore this value and rebuild their message from the same words.
            string targetName = args.Length >= 3 ? string.Join(" ", args.Skip(2)) : LocalPlayerName;
            RunOn(character, subcommand, targetName, args);
        }

        /// <summary>
        /// The first switch handles settings that apply whether or not the character is connected,
        /// and each case returns. Everything after it acts as the character.
        /// </summary>
        private static void RunOn(VirtualCharacter character, string subcommand, string targetName, string[] args)
        {
            switch (subcommand)
            {
                case "remove":
                    VirtualCharacters.Print(VirtualCharacters.Remove(character));
                    return;
                case "online":
                case "offline":
                    VirtualCharacters.Print(VirtualCharacters.SetOnline(character, subcommand == "online"));
                    return;
                case "autoaccept":
                    SetAutoAccept(character, args);
                    return;
                case "status":
                    SetStatus(character, args);
                    return;
                case "level":
                    SetLevel(character, args);
                    return;
                case "prestige":
                    SetPrestige(character, args);
                    return;
            }

            // Every action below sends a message as this character, so it must be connected first.
            if (!character.IsOnline)
            {
                VirtualCharacters.Print($"'{character.Character.Name}' is offline. Use: socialsystem_fake online {character.Character.Name}");
                return;
            }

            switch (subcommand)
            {
                case "request":
                    // The target name is written as typed and resolved by the receiving side.
                    // kick, promote and unfriend instead resolve it to an id here.
                    VirtualCharacters.Send(character, ClientOp.FriendRequest, w => w.Write(targetName));
                    break;
                case "invite":
                    VirtualCharacters.Send(character, ClientOp.PartyInviteByName, w => w.Write(targetName));
                    break;
                case "accept":
                case "decline":
                    AnswerPending(character, subcommand == "accept");
                    break;
                case "leave":
                    // A null writer sends the op with no payload.
                    VirtualCharacters.Send(character, ClientOp.PartyLeave, null);
                    break;
                case "readycheck":
                    VirtualCharacters.Send(character, ClientOp.ReadyCheckStart, null);
                    break;
                case "kick":
                    // SendWithTargetId prints an error and sends nothing when the target name
                    // matches neither you nor a test character.
                    SendWithTargetId(character, ClientOp.PartyKick, targetName);
                    break;
                case "promote":
                    SendWithTargetId(character, ClientOp.PartyPromote, targetName);
                    break;
                case "unfriend":
                    SendWithTargetId(character, ClientOp.FriendRemove, targetName);
                    break;
                case "dm":
                    // A length below 3 means no words follow the character name, so there is no
                    // message to send.
                    if (args.Length < 3)
                    {
                        VirtualCharacters.Print($"Usage: socialsystem_fake dm {character.Character.Name} <message>");
                        return;
                    }

                    VirtualCharacters.Send(character, ClientOp.DirectMessage, w =>
                    {
                        // A direct message always goes to the local player's id. Its text is every
                        // word after the name, so "dm Bob hi there" sends "hi there".
                        w.Write(SocialClient.LocalPlayerId);
                        w.Write(string.Join(" ", args.Skip(2)));
                    });
                    break;
                case "say":
                    if (args.Length < 3)
                    {
                        VirtualCharacters.Print($"Usage: socialsystem_fake say {character.Character.Name} <message>");
                        return;
                    }

                    VirtualCharacters.Send(character, ClientOp.PartyChat, w => w.Write(string.Join(" ", args.Skip(2))));
                    break;
                case "vitals":
                    SetVitals(character, args);
                    break;
                case "guild":
                    RunGuild(character, args);
                    break;
                default:
                    // Reached only by a subcommand that passed the name lookup but matched neither
                    // switch, such as "foo Bob" when Bob exists.
                    VirtualCharacters.Print($"Unknown subcommand '{subcommand}'. Type: help");
                    break;
            }
        }

        /// <summary>
        /// args[2] is the action and args[3] onward is joined into rest, so "guild Bob create Iron
        /// Wolves" gives the action create and rest "Iron Wolves". Actions with valid input return,
        /// and invalid ones break to the usage line.
        /// </summary>
        private static void RunGuild(VirtualCharacter character, string[] args)
        {
            string name = character.Character.Name;
            string action = args.Length >= 3 ? args[2].ToLowerInvariant() : string.Empty;
            string rest = args.Length >= 4 ? string.Join(" ", args.Skip(3)) : string.Empty;

            switch (action)
            {
                case "accept":
                case "decline":
                    // The pattern match takes the id out of the nullable and fails when no
                    // invitation is stored.
                    if (character.PendingGuildInvite is not int guildId)
                    {
                        VirtualCharacters.Print($"{name} has no guild invitation waiting.");
                        return;
                    }

                    // The invitation is cleared before sending, so a second accept reports that
                    // nothing is waiting instead of answering twice.
                    character.PendingGuildInvite = null;
                    VirtualCharacters.Send(character, ClientOp.GuildRespond, w =>
                    {
                        w.Write(guildId);
                        w.Write(action == "accept");
                    });
                    return;
                case "leave":
                    VirtualCharacters.Send(character, ClientOp.GuildLeave, null);
                    return;
                case "create":
                    if (rest.Length > 0)
                    {
                        VirtualCharacters.Send(character, ClientOp.GuildCreate, w =>
                        {
                            w.Write(rest);
                            // After the guild name, a GuildPayment carrying
                            // SocialConfig.GuildFoundingCost is written through PackageCodec.
                            PackageCodec.WritePayment(w, new GuildPayment(0, SocialConfig.GuildFoundingCost));
                        });
                        return;
                    }

                    break;
                case "invite":
                    VirtualCharacters.Send(character, ClientOp.GuildInviteByName, w =>
                        w.Write(rest.Length > 0 ? rest : LocalPlayerName));
                    return;
                case "chat":
                    if (rest.Length > 0)
                    {
                        VirtualCharacters.Send(character, ClientOp.GuildChat, w => w.Write(rest));
                        return;
                    }

                    break;
                case "contribute":
                    // The whole rest must parse as one integer. "contribute 50" sends 50, while
                    // "contribute" or "contribute 5 0" falls through to the usage line.
                    if (int.TryParse(rest, out int coins))
                    {
                        VirtualCharacters.Send(character, ClientOp.GuildContribute, w => PackageCodec.WritePayment(w, new GuildPayment(0, coins)));
                        return;
                    }

                    break;
                case "petition":
                case "unpetition":
                    // petition and unpetition share one op and differ only in the bool, which is
                    // true for petition.
                    VirtualCharacters.Send(character, ClientOp.GuildElectionPetition, w => w.Write(action == "petition"));
                    return;
                case "stand":
                case "unstand":
                    VirtualCharacters.Send(character, ClientOp.GuildElectionStand, w => w.Write(action == "stand"));
                    return;
                case "vote":
                    // A vote resolves its target to an id like kick does, and defaults to you when
                    // no name is given.
                    SendWithTargetId(character, ClientOp.GuildElectionVote, rest.Length > 0 ? rest : LocalPlayerName);
                    return;
            }

            // Printed for an empty or unknown action, and for create, chat or contribute when
            // their argument is missing or invalid.
            VirtualCharacters.Print($"Usage: socialsystem_fake guild {name} {GuildActions}");
        }

        /// <summary>
        /// Only one pending item is answered per call, checked in this order: ready check, party
        /// invitation, then friend request. With both an invitation and a request waiting, the
        /// first accept answers the invitation and the second answers the request.
        /// </summary>
        private static void AnswerPending(VirtualCharacter character, bool accept)
        {
            if (character.PendingReadyCheck is int checkId)
            {
                character.PendingReadyCheck = null;
                VirtualCharacters.Send(character, ClientOp.ReadyCheckRespond, w =>
                {
                    w.Write(checkId);
                    w.Write(accept);
                });
            }
            else if (character.PendingPartyInvite is CharacterRef inviter)
            {
                character.PendingPartyInvite = null;
                VirtualCharacters.Send(character, ClientOp.PartyRespond, w =>
                {
                    // The answer carries the inviter's player id and the accept flag, and the
                    // stored invitation is already cleared.
                    w.Write(inviter.PlayerId);
                    w.Write(accept);
                });
            }
            else if (character.PendingFriendRequest is CharacterRef requester)
            {
                character.PendingFriendRequest = null;
                VirtualCharacters.Send(character, ClientOp.FriendRespond, w =>
                {
                    w.Write(requester.PlayerId);
                    w.Write(accept);
                });
            }
            else
            {
                VirtualCharacters.Print($"'{character.Character.Name}' has nothing pending. Turn off autoaccept first.");
            }
        }

        // Named players target you or one of your test characters.
        private static void SendWithTargetId(VirtualCharacter character, ClientOp op, string targetName)
        {
            long targetId;
            // Your own name is checked first and ignores case, so a test character with the same
            // name as you cannot be targeted this way.
            if (string.Equals(targetName, LocalPlayerName, StringComparison.OrdinalIgnoreCase))
            {
                targetId = SocialClient.LocalPlayerId;
            }
            else if (VirtualCharacters.TryGet(targetName, out VirtualCharacter other))
            {
                targetId = other.Character.PlayerId;
            }
            else
            {
                VirtualCharacters.Print($"Unknown target '{targetName}'. Use your character name or a test character.");
                return;
            }

            VirtualCharacters.Send(character, op, w => w.Write(targetId));
        }

        private static void SetAutoAccept(VirtualCharacter character, string[] args)
        {
            // on and off are compared exactly, so "ON" prints usage. This only changes the
            // character's flag and sends nothing.
            if (args.Length < 3 || (args[2] != "on" && args[2] != "off"))
            {
                VirtualCharacters.Print($"Usage: socialsystem_fake autoaccept {character.Character.Name} on|off");
                return;
            }

            character.AutoAccept = args[2] == "on";
            VirtualCharacters.Print($"Auto-accept for '{character.Character.Name}' is {args[2]}.");
        }

        private static void SetPrestige(VirtualCharacter character, string[] args)
        {
            // Negative ranks are rejected and 0 is accepted.
            if (args.Length < 3 || !int.TryParse(args[2], out int rank) || rank < 0)
            {
                VirtualCharacters.Print($"Usage: socialsystem_fake prestige {character.Character.Name} <rank>");
                return;
            }

            VirtualCharacters.Print(VirtualCharacters.SetPrestige(character, rank));
        }

        private static void SetLevel(VirtualCharacter character, string[] args)
        {
            // Negative levels are rejected and 0 is accepted.
            if (args.Length < 3 || !int.TryParse(args[2], out int level) || level < 0)
            {
                VirtualCharacters.Print($"Usage: socialsystem_fake level {character.Character.Name} <level>");
                return;
            }

            VirtualCharacters.Print(VirtualCharacters.SetLevel(character, level));
        }

        private static void SetVitals(VirtualCharacter character, string[] args)
        {
            // The value is parsed with the invariant culture, so "50.5" works whatever the system
            // locale. No range is checked here, and the value goes to SetVitals as typed.
            if (args.Length < 3 || !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float health))
            {
                VirtualCharacters.Print($"Usage: socialsystem_fake vitals {character.Character.Name} <health 0-100>");
                return;
            }

            VirtualCharacters.Print(VirtualCharacters.SetVitals(character, health));
        }

        private static void SetStatus(VirtualCharacter character, string[] args)
        {
            PresenceStatus status;
            // The status word is lowercased, so "Away" works, unlike the exact on/off match in
            // SetAutoAccept.
            switch (args.Length >= 3 ? args[2].ToLowerInvariant() : string.Empty)
            {
                case "online":
                    status = PresenceStatus.Online;
                    break;
                case "away":
                    status = PresenceStatus.Away;
                    break;
                case "invisible":
                    status = PresenceStatus.Invisible;
                    break;
                default:
                    VirtualCharacters.Print($"Usage: socialsystem_fake status {character.Character.Name} online|away|invisible");
                    return;
            }

            VirtualCharacters.Print(VirtualCharacters.SetStatus(character, status));
        }

        private static void PrintList()
        {
            // All is copied into a list so it can be checked for empty before printing.
            List<VirtualCharacter> all = VirtualCharacters.All.ToList();
            if (all.Count == 0)
            {
                VirtualCharacters.Print("No test characters. Create one with: socialsystem_fake add <name>");
                return;
            }

            foreach (VirtualCharacter character in all)
            {
                // The enum name is lowercased for display, so PresenceStatus.Away prints as
                // "away".
                VirtualCharacters.Print($"{character.Character.Name}: {(character.IsOnline ? "connected" : "offline")}, " +
                    $"status {character.Status.ToString().ToLowerInvariant()}, autoaccept {(character.AutoAccept ? "on" : "off")}");
            }
        }

        /// <summary>
        /// This name is the default target for request, invite, kick, promote, unfriend and the
        /// guild actions, and it is matched in SendWithTargetId.
        /// </summary>
        private static string LocalPlayerName => SocialClient.LocalPlayerName;
    }
}
