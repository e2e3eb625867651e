// Game stand-in: the chat command builder, its argument parsers and the command dispatcher.
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public interface ICommandArgumentParser
    {
        string ArgName { get; }
        bool IsMandatoryArg { get; }
        /// <summary>Takes its value from the words; returns an error text or null.</summary>
        string TryParse(Queue<string> words, Caller caller, out object value);
        /// <summary>The value the last parse gave.</summary>
        object GetValue();
        /// <summary>Whether the last parse found no word for this argument.</summary>
        bool IsMissing { get; }
    }

    public partial class ArgParser(string name, bool mandatory, Func<Queue<string>, Caller, (object, string)> parse) : ICommandArgumentParser
    {
        public string ArgName => name;
        public bool IsMandatoryArg => mandatory;
        private object last;
        public object GetValue() => last ?? Default;
        public bool IsMissing { get; private set; }
        public string TryParse(Queue<string> words, Caller caller, out object value)
        {
            value = last = null;
            IsMissing = words.Count == 0;
            if (words.Count == 0) return mandatory ? "Missing argument " + name : null;
            var (v, err) = parse(words, caller);
            value = last = v;
            return err;
        }
    }

    public class CommandArgumentParsers
    {
        private readonly Func<string, IPlayer> onlinePlayerByName;
        public CommandArgumentParsers(Func<string, IPlayer> onlinePlayerByName) { this.onlinePlayerByName = onlinePlayerByName; }

        public ICommandArgumentParser Word(string argName) => new ArgParser(argName, true, (w, c) => (w.Dequeue(), null));
        public ICommandArgumentParser OptionalWord(string argName) => new ArgParser(argName, false, (w, c) => (w.Dequeue(), null));
        public ICommandArgumentParser All(string argName) => new ArgParser(argName, true, (w, c) => { var s = string.Join(" ", w); w.Clear(); return (s, null); });
        public ICommandArgumentParser OptionalAll(string argName) => new ArgParser(argName, false, (w, c) => { var s = string.Join(" ", w); w.Clear(); return (s, null); });
        public ICommandArgumentParser Int(string argName) => new ArgParser(argName, true, (w, c) =>
            int.TryParse(w.Dequeue(), out var v) ? (v, null) : (null, "Not a number: " + argName));
        public ICommandArgumentParser OptionalInt(string argName, int defaultValue = 0) => new ArgParser(argName, false, (w, c) =>
            int.TryParse(w.Dequeue(), out var v) ? (v, null) : (null, "Not a number: " + argName)) { Default = defaultValue };
        public ICommandArgumentParser Float(string argName) => new ArgParser(argName, true, (w, c) =>
            float.TryParse(w.Dequeue(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? (v, null) : (null, "Not a number: " + argName));
        public ICommandArgumentParser OptionalFloat(string argName, float defaultValue = 0) => new ArgParser(argName, false, (w, c) =>
            float.TryParse(w.Dequeue(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? (v, null) : (null, "Not a number: " + argName)) { Default = defaultValue };
        public ICommandArgumentParser OptionalBool(string argName) => new ArgParser(argName, false, (w, c) =>
            (w.Dequeue() is "1" or "true" or "on" or "yes", null));
        public ICommandArgumentParser OnlinePlayer(string argName) => new ArgParser(argName, true, (w, c) =>
        {
            var name = w.Dequeue();
            var p = onlinePlayerByName(name);
            return p == null ? (null, "No player with name '" + name + "' online") : (p, null);
        });
    }

    public partial class ArgParser
    {
        public object Default;
    }

    public interface IChatCommandApi : IEnumerable<KeyValuePair<string, IChatCommand>>
    {
        CommandArgumentParsers Parsers { get; }
        IChatCommand Create(string name);
        IChatCommand Create();
        IChatCommand Get(string name);
        IChatCommand GetOrCreate(string name);
        IChatCommand this[string name] { get; }
    }

    public interface IChatCommand
    {
        string Name { get; }
        string Description { get; }
        IChatCommand WithName(string name);
        IChatCommand WithDescription(string description);
        IChatCommand WithAdditionalInformation(string detail);
        IChatCommand WithExamples(params string[] examples);
        IChatCommand WithAlias(params string[] name);
        IChatCommand WithRootAlias(string name);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand RequiresPlayer();
        IChatCommand WithArgs(params ICommandArgumentParser[] args);
        IChatCommand HandleWith(OnCommandDelegate handler);
        IChatCommand BeginSubCommand(string name);
        IChatCommand BeginSubCommands(params string[] name);
        IChatCommand EndSubCommand();
        IChatCommand IgnoreAdditionalArgs();
        void Execute(TextCommandCallingArgs callargs, Action<TextCommandResult> onCommandComplete = null);
    }

    public class ChatCommandImpl : IChatCommand
    {
        private readonly ChatCommandImpl parent;
        internal readonly Dictionary<string, ChatCommandImpl> Subs = new(StringComparer.OrdinalIgnoreCase);
        internal readonly List<string> Aliases = [];
        internal string Privilege;
        internal bool PlayerRequired;
        internal ICommandArgumentParser[] Args = [];
        internal OnCommandDelegate Handler;

        public ChatCommandImpl(string name, ChatCommandImpl parent) { Name = name; this.parent = parent; }
        public string Name { get; private set; }
        public string Description { get; private set; }

        public IChatCommand WithName(string name) { Name = name; return this; }
        public IChatCommand WithDescription(string description) { Description = description; return this; }
        /// <summary>
        /// The text and the examples given to these two calls are dropped in this stub, while the
        /// game keeps them for the command's help output.
        /// </summary>
        public IChatCommand WithAdditionalInformation(string detail) => this;
        public IChatCommand WithExamples(params string[] examples) => this;
        public IChatCommand WithAlias(params string[] name)
        {
            Aliases.AddRange(name);
            if (parent != null) foreach (var n in name) parent.Subs[n] = this;
            return this;
        }
        /// <summary>
        /// Here a root alias becomes one more subcommand name under the parent, or, on a command
        /// without a parent, is only kept in Aliases; the game instead makes the command callable
        /// as a top-level command under that name.
        /// </summary>
        public IChatCommand WithRootAlias(string name) => WithAlias(name);
        public IChatCommand RequiresPrivilege(string privilege) { Privilege = privilege; return this; }
        public IChatCommand RequiresPlayer() { PlayerRequired = true; return this; }
        public IChatCommand WithArgs(params ICommandArgumentParser[] args) { Args = args; return this; }
        public IChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
        public IChatCommand BeginSubCommand(string name) { var sub = new ChatCommandImpl(name, this); Subs[name] = sub; return sub; }
        public IChatCommand BeginSubCommands(params string[] name) { var sub = (ChatCommandImpl)BeginSubCommand(name[0]); sub.WithAlias(name.Skip(1).ToArray()); return sub; }
        public IChatCommand EndSubCommand() => parent;
        /// <summary>
        /// Has no effect in this stub, where Execute never looks at leftover words; the game
        /// reports extra arguments as an error unless this was called.
        /// </summary>
        public IChatCommand IgnoreAdditionalArgs() => this;

        internal string EffectivePrivilege => Privilege ?? parent?.EffectivePrivilege;

        public void Execute(TextCommandCallingArgs callargs, Action<TextCommandResult> onCommandComplete = null)
        {
            onCommandComplete ??= _ => { };
            var priv = EffectivePrivilege;
            if (priv != null && !callargs.Caller.HasPrivilege(priv))
            {
                onCommandComplete(TextCommandResult.Error("Sorry, you don't have the privilege to use this command", "noprivilege"));
                return;
            }
            if (PlayerRequired && callargs.Caller.Player == null)
            {
                onCommandComplete(TextCommandResult.Error("This command can only be run by a player", "requiresplayer"));
                return;
            }
            var next = callargs.RawArgs.PeekWord();
            if (next != null && Subs.TryGetValue(next, out var sub))
            {
                callargs.RawArgs.PopWord();
                callargs.SubCmdCode = sub.Name;
                sub.Execute(callargs, onCommandComplete);
                return;
            }
            if (Handler == null)
            {
                var names = string.Join(", ", Subs.Values.Distinct().Select(s => s.Name));
                onCommandComplete(TextCommandResult.Error(Subs.Count > 0 ? "Choose a subcommand: " + names : "No handler", "nohandler"));
                return;
            }
            var words = new Queue<string>(callargs.RawArgs.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
            var results = new object[Args.Length];
            for (int i = 0; i < Args.Length; i++)
            {
                var err = Args[i].TryParse(words, callargs.Caller, out results[i]);
                if (err != null) { onCommandComplete(TextCommandResult.Error(err, "invalidargs")); return; }
                if (results[i] == null && Args[i] is ArgParser ap) results[i] = ap.Default;
            }
            callargs.Parsers = Args;
            callargs.ParserResults = results;
            onCommandComplete(Handler(callargs));
        }
    }

    public class ChatCommandApi(Func<string, IPlayer> onlinePlayerByName) : IChatCommandApi
    {
        private readonly Dictionary<string, ChatCommandImpl> commands = new(StringComparer.OrdinalIgnoreCase);
        public CommandArgumentParsers Parsers { get; } = new(onlinePlayerByName);
        public IChatCommand Create(string name) { var c = new ChatCommandImpl(name, null); commands[name] = c; return new Builder(c, null, this); }
        public IChatCommand Create() => Create("");
        public IChatCommand Get(string name) => commands.TryGetValue(name, out var c) ? c : null;
        public IChatCommand GetOrCreate(string name) => Get(name) ?? Create(name);
        public IChatCommand this[string name] => Get(name);
        internal void AddAlias(string alias, ChatCommandImpl cmd) => commands[alias] = cmd;
        public IEnumerator<KeyValuePair<string, IChatCommand>> GetEnumerator() => commands.Select(kv => new KeyValuePair<string, IChatCommand>(kv.Key, kv.Value)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Runs a typed command line (without its leading slash or dot).</summary>
        public TextCommandResult Dispatch(string line, Caller caller)
        {
            var args = new CmdArgs(line);
            var name = args.PopWord("");
            if (!commands.TryGetValue(name, out var cmd))
                return new TextCommandResult { Status = EnumCommandStatus.NoSuchCommand, StatusMessage = "No such command: " + name };
            TextCommandResult result = null;
            cmd.Execute(new TextCommandCallingArgs { Caller = caller, Command = name, RawArgs = args }, r => result = r);
            return result;
        }

        /// <summary>A command under construction: the root as returned by Create (no parent; WithAlias on it registers a root alias), or a subcommand whose EndSubCommand returns to its parent builder.</summary>
        private sealed class Builder(ChatCommandImpl c, IChatCommand parent, ChatCommandApi owner) : IChatCommand
        {
            public string Name => c.Name;
            public string Description => c.Description;
            public IChatCommand WithName(string name) { c.WithName(name); return this; }
            public IChatCommand WithDescription(string description) { c.WithDescription(description); return this; }
            /// <summary>
            /// As in ChatCommandImpl, the extra information and the examples are dropped here,
            /// while the game keeps them for help output.
            /// </summary>
            public IChatCommand WithAdditionalInformation(string detail) => this;
            public IChatCommand WithExamples(params string[] examples) => this;
            public IChatCommand WithAlias(params string[] name)
            {
                if (parent == null) foreach (var n in name) owner.AddAlias(n, c);
                else c.WithAlias(name);
                return this;
            }
            /// <summary>
            /// On a subcommand's builder this does nothing in this stub, unlike the game, which
            /// also registers the subcommand as a top-level command under that name.
            /// </summary>
            public IChatCommand WithRootAlias(string name) => parent == null ? WithAlias(name) : this;
            public IChatCommand RequiresPrivilege(string privilege) { c.RequiresPrivilege(privilege); return this; }
            public IChatCommand RequiresPlayer() { c.RequiresPlayer(); return this; }
            public IChatCommand WithArgs(params ICommandArgumentParser[] args) { c.WithArgs(args); return this; }
            public IChatCommand HandleWith(OnCommandDelegate handler) { c.HandleWith(handler); return this; }
            public IChatCommand BeginSubCommand(string name) => new Builder((ChatCommandImpl)c.BeginSubCommand(name), this, owner);
            public IChatCommand BeginSubCommands(params string[] name) => new Builder((ChatCommandImpl)c.BeginSubCommands(name), this, owner);
            public IChatCommand EndSubCommand() => parent ?? this;
            public IChatCommand IgnoreAdditionalArgs() => this;
            public void Execute(TextCommandCallingArgs callargs, Action<TextCommandResult> onCommandComplete = null) => c.Execute(callargs, onCommandComplete);
        }
    }
}

namespace Vintagestory.API.Server
{
    public static class Privilege
    {
        public const string build = "build";
        public const string useblock = "useblock";
        public const string buildblockseverywhere = "buildblockseverywhere";
        public const string useblockseverywhere = "useblockseverywhere";
        public const string attackplayers = "attackplayers";
        public const string attackcreatures = "attackcreatures";
        public const string freemove = "freemove";
        public const string gamemode = "gamemode";
        public const string pickingrange = "pickingrange";
        public const string chat = "chat";
        public const string selfkill = "selfkill";
        public const string kick = "kick";
        public const string ban = "ban";
        public const string whitelist = "whitelist";
        public const string setwelcome = "setwelcome";
        public const string announce = "announce";
        public const string readlists = "readlists";
        public const string give = "give";
        public const string claimland = "areamodify";
        public const string areamodify = "areamodify";
        public const string setspawn = "setspawn";
        public const string controlserver = "controlserver";
        public const string tp = "tp";
        public const string time = "time";
        public const string grantrevoke = "grantrevoke";
        public const string root = "root";
        public const string commandplayer = "commandplayer";
        public const string controlplayergroups = "controlplayergroup";
        public const string manageplayergroups = "manageplayergroups";
        public const string worldedit = "worldedit";

        public static string[] AllCodes() => typeof(Privilege).GetFields().Select(f => (string)f.GetValue(null)).Distinct().ToArray();
    }
}
