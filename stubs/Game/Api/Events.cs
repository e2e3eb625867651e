// Game stand-in: event, network and chat-command API interfaces shared by both sides.
using ProtoBuf;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public interface IEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        long RegisterGameTickListener(Action<IWorldAccessor, BlockPos, float> onGameTick, BlockPos pos, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay, bool permittedWhilePaused);
        long RegisterCallback(Action<IWorldAccessor, BlockPos, float> onDelayedCallback, BlockPos pos, int millisecondDelay);
        void UnregisterCallback(long listenerId);
        void EnqueueMainThreadTask(Action action, string code);
        event EntityDelegate OnEntitySpawn;
        event EntityDelegate OnEntityLoaded;
        event EntityDeathDelegate OnEntityDeath;
        event Vintagestory.API.Server.TestBlockAccessClaimDelegate2 OnTestBlockAccessClaim;
        void PushEvent(string eventName, IAttribute data = null);
        void RegisterEventBusListener(EventBusListenerDelegate OnEvent, double priority = 0.5, string filterByEventName = null);
    }

    public delegate void EntityDelegate(Entity entity);
    public delegate void EntityDeathDelegate(Entity entity, DamageSource damageSource);
    public delegate void EventBusListenerDelegate(string eventName, ref EnumHandling handling, IAttribute data);

    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }

    public enum EnumChannelDeliveryGuarantee { Unreliable, Reliable }

    public interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
        INetworkChannel GetChannel(string channelName);
    }

    public interface INetworkChannel
    {
        string ChannelName { get; }
        INetworkChannel RegisterMessageType(Type type);
        INetworkChannel RegisterMessageType<T>();
    }

    /// <summary>Packet (de)serialisation as the game does it: protobuf-net bytes.</summary>
    public static class SerializerUtil
    {
        public static byte[] Serialize<T>(T data)
        {
            using var ms = new MemoryStream();
            Serializer.Serialize(ms, data);
            return ms.ToArray();
        }
        public static T Deserialize<T>(byte[] data)
        {
            using var ms = new MemoryStream(data);
            return Serializer.Deserialize<T>(ms);
        }
        public static T Deserialize<T>(byte[] data, T defaultValue) => data == null ? defaultValue : Deserialize<T>(data);
    }

    // ---- chat commands ----

    public enum EnumCommandStatus { NoSuchCommand, Success, Error, UnknownSyntax }

    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage;
        public object Data;
        public string ErrorCode;
        public object[] MessageParams;
        public static TextCommandResult Success(string message = "", object data = null) => new() { Status = EnumCommandStatus.Success, StatusMessage = message, Data = data };
        public static TextCommandResult Error(string message, string errorCode = "") => new() { Status = EnumCommandStatus.Error, StatusMessage = message, ErrorCode = errorCode };
        public static TextCommandResult Deferred => new() { Status = EnumCommandStatus.Success };
    }

    public enum EnumCallerType { Player, Console, Block, Entity }

    public class Caller
    {
        public EnumCallerType Type = EnumCallerType.Player;
        public IPlayer Player;
        public Entity Entity;
        public Vec3d Pos;
        public int FromChatGroupId;
        public string[] CallerPrivileges;
        public string CallerRole;
        public bool HasPrivilege(string privilege) =>
            Player?.HasPrivilege(privilege) ?? ((CallerPrivileges?.Contains(privilege) ?? false) || CallerPrivileges?.Contains("*") == true);
        public string GetName() => Player?.PlayerName ?? Type.ToString();
    }

    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    public class TextCommandCallingArgs
    {
        public Caller Caller;
        public string Command;
        public string SubCmdCode;
        public CmdArgs RawArgs;
        public ICommandArgumentParser[] Parsers = [];
        public object[] ParserResults = [];
        public object this[int index] => index < ParserResults.Length ? ParserResults[index] : null;
        public object LastArg => ParserResults.Length > 0 ? ParserResults[^1] : null;
    }

    public class CmdArgs
    {
        private readonly List<string> args;
        public CmdArgs(string joined) { args = (joined ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(); }
        public CmdArgs(IEnumerable<string> a) { args = a.ToList(); }
        public int Length => args.Count;
        public string this[int i] => i < args.Count ? args[i] : null;
        public string PopWord(string defaultValue = null) { if (args.Count == 0) return defaultValue; var w = args[0]; args.RemoveAt(0); return w; }
        public string PeekWord(string defaultValue = null) => args.Count == 0 ? defaultValue : args[0];
        public string PopAll() { var s = string.Join(" ", args); args.Clear(); return s; }
        public int? PopInt(int? defaultValue = null) { var w = PopWord(); return int.TryParse(w, out var v) ? v : defaultValue; }
        /// <summary>
        /// The end character is ignored here and just one word is popped. The game's CmdArgs pops
        /// all text up to that character.
        /// </summary>
        public string PopUntil(char endChar) => PopWord();
        public override string ToString() => string.Join(" ", args);
    }
}
