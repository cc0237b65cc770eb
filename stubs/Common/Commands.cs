// Stand-in for the game's API (Vintage Story is not available here): chat commands, their arguments, privileges and dispatch.
#nullable disable

namespace Vintagestory.API.Common
{
    public static class Privilege
    {
        public const string controlserver = "controlserver";
        public const string chat = "chat";
    }

    public enum EnumCommandStatus { Success, Error }

    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage = "";

        public static TextCommandResult Success(string message = "") => new() { Status = EnumCommandStatus.Success, StatusMessage = message };
        public static TextCommandResult Error(string message) => new() { Status = EnumCommandStatus.Error, StatusMessage = message };
    }

    /// <summary>Who runs a command: the player (null for the console) and the privileges the caller holds.</summary>
    public class Caller
    {
        public IPlayer Player;
        public string[] CallerPrivileges = Array.Empty<string>();
        public bool HasPrivilege(string privilege) => Array.IndexOf(CallerPrivileges, privilege) >= 0;
    }

    public class TextCommandCallingArgs
    {
        public Caller Caller = null!;
        public object[] Parsers = Array.Empty<object>();
        /// <summary>The parsed value of the index-th argument.</summary>
        public object this[int index] => Parsers[index];
    }

    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    public interface ICommandArgumentParser
    {
        /// <summary>Reads the token (null when none is left); the error text when it cannot.</summary>
        string TryParse(string token, out object value);
    }

    public class CommandArgumentParsers
    {
        public ICommandArgumentParser OptionalInt(string argName, int defaultValue = 0) => new OptionalIntParser(argName, defaultValue);

        sealed record OptionalIntParser(string ArgumentName, int DefaultValue) : ICommandArgumentParser
        {
            public string TryParse(string token, out object value)
            {
                value = token == null ? DefaultValue : int.TryParse(token, out int parsed) ? parsed : null;
                return value == null ? $"'{token}' is not a whole number for {ArgumentName}." : null;
            }
        }
    }

    public interface IChatCommandApi
    {
        IChatCommand Create(string commandName);
        CommandArgumentParsers Parsers { get; }
    }

    public interface IChatCommand
    {
        IChatCommand WithDescription(string description);
        /// <summary>Subcommands inherit the privilege.</summary>
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand RequiresPlayer();
        IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
        IChatCommand HandleWith(OnCommandDelegate handler);
        IChatCommand BeginSubCommand(string name);
        /// <summary>Returns the parent command.</summary>
        IChatCommand EndSubCommand();
    }

    /// <summary>One side's commands: Create registers, Execute runs a line ("name sub args") for a caller.</summary>
    public class StandInChatCommands : IChatCommandApi
    {
        readonly Dictionary<string, Command> commands = new(StringComparer.OrdinalIgnoreCase);

        public CommandArgumentParsers Parsers { get; } = new();

        public IChatCommand Create(string commandName) => commands[commandName] = new Command(null);

        public TextCommandResult Execute(string line, Caller caller)
        {
            var tokens = new Queue<string>(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            if (tokens.Count == 0 || !commands.TryGetValue(tokens.Dequeue(), out var command))
                return TextCommandResult.Error("No such command.");
            string privilege = command.Privilege;
            bool requiresPlayer = command.PlayerOnly;
            while (tokens.Count > 0 && command.Subs.TryGetValue(tokens.Peek(), out var sub))
            {
                tokens.Dequeue();
                command = sub;
                privilege = command.Privilege ?? privilege;
                requiresPlayer |= command.PlayerOnly;
            }
            if (privilege != null && !caller.HasPrivilege(privilege))
                return TextCommandResult.Error($"You need the {privilege} privilege.");
            if (requiresPlayer && caller.Player == null) return TextCommandResult.Error("Only a player can run this.");
            if (command.Handler == null)
                return TextCommandResult.Error($"Choose one of: {string.Join(", ", command.Subs.Keys)}.");
            var values = new object[command.Args.Length];
            for (int i = 0; i < values.Length; i++)
            {
                string error = command.Args[i].TryParse(tokens.Count > 0 ? tokens.Dequeue() : null, out values[i]);
                if (error != null) return TextCommandResult.Error(error);
            }
            return command.Handler(new TextCommandCallingArgs { Caller = caller, Parsers = values });
        }

        sealed class Command : IChatCommand
        {
            public readonly Command Parent;
            public readonly Dictionary<string, Command> Subs = new(StringComparer.OrdinalIgnoreCase);
            public string Privilege;
            public bool PlayerOnly;
            public ICommandArgumentParser[] Args = Array.Empty<ICommandArgumentParser>();
            public OnCommandDelegate Handler;

            public Command(Command parent) { Parent = parent; }

            /// <summary>
            /// The description is ignored in this stub, whereas the game stores it and shows it in
            /// the command's help text.
            /// </summary>
            public IChatCommand WithDescription(string description) => this;
            public IChatCommand RequiresPrivilege(string privilege) { Privilege = privilege; return this; }
            public IChatCommand RequiresPlayer() { PlayerOnly = true; return this; }
            public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { Args = parsers; return this; }
            public IChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
            public IChatCommand BeginSubCommand(string name) => Subs[name] = new Command(this);
            public IChatCommand EndSubCommand() => Parent ?? throw new InvalidOperationException("EndSub without BeginSub.");
        }
    }
}

namespace Vintagestory.API.Common.CommandAbbr
{
    public static class CommandAbbreviations
    {
        public static IChatCommand BeginSub(this IChatCommand command, string name) => command.BeginSubCommand(name);
        public static IChatCommand EndSub(this IChatCommand command) => command.EndSubCommand();
    }
}
