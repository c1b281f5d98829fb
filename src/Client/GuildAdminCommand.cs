using System;
using System.Collections.Generic;
using System.Linq;
using M2Core.Commands;
using SocialSystem.Networking;
using UnityEngine;

namespace SocialSystem.Client
{
    /// <summary>
    /// <c>/socialsystem_guild</c>, guild administration for server admins.
    ///
    /// A chat command rather than a button because the situations it is there for are the ones where the
    /// game offers nothing, such as a guild left without a jarl or one whose players have walked away.
    /// </summary>
    internal sealed class GuildAdminCommand : ModCommand
    {
        // The vocabulary, one line per subcommand. The help text and the completion options both come from
        // here, so an added subcommand cannot be left out of either, and the shape on screen is the shape
        // that is typed.
        private static readonly (string Option, GuildAdminAction Action, string Arguments)[] Commands =
        {
            ("list", GuildAdminAction.List, ""),
            ("info", GuildAdminAction.Info, "<id|guild name>"),
            ("rename", GuildAdminAction.Rename, "<id> <new name>"),
            ("disband", GuildAdminAction.Disband, "<id|guild name>"),
            ("remove", GuildAdminAction.Remove, "<character>"),
            ("setjarl", GuildAdminAction.SetJarl, "<character>"),
            ("setlevel", GuildAdminAction.SetLevel, "<id|guild name> <level>"),
            ("endelection", GuildAdminAction.EndElection, "<id|guild name>"),
        };

        /// <summary>
        /// Lookup ignores case. ToDictionary throws on a duplicate key, so every option must differ
        /// even when case is ignored.
        /// </summary>
        private static readonly Dictionary<string, GuildAdminAction> Actions = Commands.ToDictionary(
            command => command.Option, command => command.Action, StringComparer.OrdinalIgnoreCase);

        public override string Name => "socialsystem_guild";
        /// <summary>
        /// TrimEnd drops the trailing space on subcommands without arguments, such as "list".
        /// </summary>
        public override string Help => "Guild commands for server admins:\n" + string.Join("\n",
            Commands.Select(command => ("  " + Name + " " + command.Option + " " + command.Arguments).TrimEnd()));

        public override List<string> Options() => Actions.Keys.ToList();

        public override void Run(CommandInput input)
        {
            var args = input.Args ?? Array.Empty<string>();
            // An unknown or missing subcommand prints the help rather than sending anything.
            if (args.Length == 0 || !Actions.TryGetValue(args[0], out var action))
            {
                Print(Help);
                return;
            }

            if (!TryGetArguments(action, args, out var arguments))
            {
                Print(Help);
                return;
            }

            SocialClient.Instance.Guild.Admin(action, arguments);
        }

        /// <summary>
        /// The arguments each action takes, and the count it insists on. A name of several words is taken
        /// as the rest of the line.
        /// </summary>
        private static bool TryGetArguments(GuildAdminAction action, string[] args, out string[] arguments)
        {
            // Everything after the subcommand, joined by single spaces.
            var rest = string.Join(" ", args.Skip(1)).Trim();
            switch (action)
            {
                case GuildAdminAction.List:
                    // List ignores any extra words.
                    arguments = Array.Empty<string>();
                    return true;
                case GuildAdminAction.Rename:
                    // The id is the first word and the new name is the rest. "rename 12 Iron
                    // Wolves" gives "12" and "Iron Wolves".
                    arguments = args.Length >= 3 ? new[] { args[1], string.Join(" ", args.Skip(2)) } : null;
                    return arguments != null;
                case GuildAdminAction.SetLevel:
                    // The level is the last word and the guild is everything between. "setlevel
                    // Iron Wolves 3" gives "Iron Wolves" and "3". The level is not checked as a
                    // number here.
                    arguments = args.Length >= 3 ? new[] { string.Join(" ", args.Skip(1).Take(args.Length - 2)), args[args.Length - 1] } : null;
                    return arguments != null;
                default:
                    // One argument, the rest of the line, which must not be empty.
                    arguments = new[] { rest };
                    return rest.Length > 0;
            }
        }

        public static void Print(string text)
        {
            var line = "[SocialSystem] " + text;
            Plugin.Log.LogInfo(line);
            // The log always gets the line. The console only gets it when one exists.
            if (Console.instance != null) Console.instance.Print(line);
        }
    }
}
