// Stand-in for the M2Core helper library's commands: a mod command is a class with a name, help,
// completion options and Run; Register puts each into the game's Terminal, so it runs from the
// F5 console and from chat ("/name args").
using System;
using System.Collections.Generic;
using System.Linq;

namespace M2Core.Commands
{
    public sealed class CommandInput
    {
        public CommandInput(string[] args, string fullLine, Terminal context)
        {
            Args = args ?? Array.Empty<string>();
            FullLine = fullLine ?? string.Empty;
            Context = context;
        }

        /// <summary>The words after the command's name.</summary>
        public string[] Args { get; }
        public string FullLine { get; }
        /// <summary>The console or chat the line was typed into.</summary>
        public Terminal Context { get; }
    }

    public abstract class ModCommand
    {
        public abstract string Name { get; }
        public virtual string Help => Name;
        /// <summary>A cheat runs only with devcommands on.</summary>
        public virtual bool IsCheat => false;

        /// <summary>Words offered for tab completion; null for none.</summary>
        public virtual List<string> Options() => null;

        public abstract void Run(CommandInput input);

        public static void Register(params ModCommand[] commands)
        {
            foreach (ModCommand command in commands)
            {
                new Terminal.ConsoleCommand(command.Name, command.Help,
                    args => command.Run(new CommandInput(args.Args.Skip(1).ToArray(), args.FullLine, args.Context)),
                    isCheat: command.IsCheat,
                    optionsFetcher: () => command.Options() ?? new List<string>());
            }
        }
    }
}
