// Game stand-in: the core of the modding API (mod systems, the API roots, logging, assets).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    [Flags]
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }

    public static class EnumAppSideExtensions
    {
        public static bool IsServer(this EnumAppSide side) => (side & EnumAppSide.Server) != 0;
        public static bool IsClient(this EnumAppSide side) => (side & EnumAppSide.Client) != 0;
    }

    public abstract class ModSystem
    {
        public Mod Mod { get; internal set; }
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual bool ShouldLoad(ICoreAPI api) => ShouldLoad(api.Side);
        public virtual double ExecuteOrder() => 0.1;
        public virtual void StartPre(ICoreAPI api) { }
        public virtual void Start(ICoreAPI api) { }
        public virtual void AssetsLoaded(ICoreAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public class Mod
    {
        public ModInfo Info { get; set; }
        public ILogger Logger { get; set; }
        public string SourcePath { get; set; }
        public IReadOnlyCollection<ModSystem> Systems { get; set; } = [];
    }

    public class ModInfo
    {
        public string ModID { get; set; }
        public string Name { get; set; }
        public string Version { get; set; } = "1.0.0";
        public EnumAppSide Side { get; set; } = EnumAppSide.Universal;
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class ModInfoAttribute(string name, string modID) : Attribute
    {
        public string Name { get; } = name;
        public string ModID { get; } = modID;
        public string Version { get; set; } = "1.0.0";
    }

    public interface IModLoader
    {
        IEnumerable<Mod> Mods { get; }
        IEnumerable<ModSystem> Systems { get; }
        bool IsModEnabled(string modID);
        Mod GetMod(string modID);
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
        ModSystem GetModSystem(string fullName);
    }

    public enum EnumLogType { Chat, Event, StoryEvent, Build, VerboseDebug, Debug, Notification, Warning, Error, Fatal, Audit, Worldgen }

    public interface ILogger
    {
        void Log(EnumLogType logType, string format, params object[] args);
        void Chat(string format, params object[] args);
        void Event(string format, params object[] args);
        void StoryEvent(string format, params object[] args);
        void Build(string format, params object[] args);
        void VerboseDebug(string format, params object[] args);
        void Debug(string format, params object[] args);
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Warning(Exception e);
        void Error(string format, params object[] args);
        void Error(Exception e);
        void Fatal(string format, params object[] args);
        void Fatal(Exception e);
        void Audit(string format, params object[] args);
    }

    /// <summary>A logger that hands each formatted line to a sink.</summary>
    public class LoggerBase : ILogger
    {
        private readonly Action<EnumLogType, string> sink;
        public LoggerBase(Action<EnumLogType, string> sink) { this.sink = sink; }

        public void Log(EnumLogType logType, string format, params object[] args)
        {
            string text;
            try { text = args == null || args.Length == 0 ? format : string.Format(format, args); }
            catch (FormatException) { text = format; }
            sink(logType, text);
        }
        public void Chat(string format, params object[] args) => Log(EnumLogType.Chat, format, args);
        public void Event(string format, params object[] args) => Log(EnumLogType.Event, format, args);
        public void StoryEvent(string format, params object[] args) => Log(EnumLogType.StoryEvent, format, args);
        public void Build(string format, params object[] args) => Log(EnumLogType.Build, format, args);
        public void VerboseDebug(string format, params object[] args) => Log(EnumLogType.VerboseDebug, format, args);
        public void Debug(string format, params object[] args) => Log(EnumLogType.Debug, format, args);
        public void Notification(string format, params object[] args) => Log(EnumLogType.Notification, format, args);
        public void Warning(string format, params object[] args) => Log(EnumLogType.Warning, format, args);
        public void Warning(Exception e) => Log(EnumLogType.Warning, "{0}", e);
        public void Error(string format, params object[] args) => Log(EnumLogType.Error, format, args);
        public void Error(Exception e) => Log(EnumLogType.Error, "{0}", e);
        public void Fatal(string format, params object[] args) => Log(EnumLogType.Fatal, format, args);
        public void Fatal(Exception e) => Log(EnumLogType.Fatal, "{0}", e);
        public void Audit(string format, params object[] args) => Log(EnumLogType.Audit, format, args);
    }

    public interface ICoreAPICommon
    {
        void RegisterEntity(string className, Type entity);
        void RegisterEntityBehaviorClass(string className, Type entityBehavior);
        void RegisterBlockClass(string className, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
        void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
        void RegisterCollectibleBehaviorClass(string className, Type collectibleBehaviorType);
        void RegisterItemClass(string className, Type itemType);
        void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType);
        T LoadModConfig<T>(string jsonfilename);
        JsonObject LoadModConfig(string filename);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
        void StoreModConfig(JsonObject jobj, string filename);
        string GetOrCreateDataPath(string foldername);
        string DataBasePath { get; }
    }

    public interface ICoreAPI : ICoreAPICommon
    {
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IWorldAccessor World { get; }
        IModLoader ModLoader { get; }
        IAssetManager Assets { get; }
        IEventAPI Event { get; }
        INetworkAPI Network { get; }
        IChatCommandApi ChatCommands { get; }
        IClassRegistryAPI ClassRegistry { get; }
        IXPlatformInterface Forms { get; }
        Dictionary<string, object> ObjectCache { get; }
    }

    public interface IXPlatformInterface { }

    public interface IClassRegistryAPI
    {
        Dictionary<string, Type> BlockClassToTypeMapping { get; }
        Dictionary<string, Type> ItemClassToTypeMapping { get; }
        Type GetBlockEntity(string className);
        string GetBlockEntityClass(Type type);
        Type GetBlockBehaviorClass(string code);
        Type GetCollectibleBehaviorClass(string code);
        Type GetEntityBehaviorClass(string code);
        BlockEntity CreateBlockEntity(string className);
        Entity CreateEntity(EntityProperties entityType);
    }

    public class AssetLocation : IEquatable<AssetLocation>, IComparable<AssetLocation>
    {
        public string Domain { get; set; }
        public string Path { get; set; }

        public AssetLocation() { Domain = "game"; Path = ""; }
        public AssetLocation(string domainAndPath)
        {
            domainAndPath ??= "";
            int i = domainAndPath.IndexOf(':');
            if (i > 0) { Domain = domainAndPath[..i].ToLowerInvariant(); Path = domainAndPath[(i + 1)..]; }
            else { Domain = "game"; Path = i == 0 ? domainAndPath[1..] : domainAndPath; }
        }
        public AssetLocation(string domain, string path) { Domain = string.IsNullOrEmpty(domain) ? "game" : domain.ToLowerInvariant(); Path = path; }

        public static AssetLocation Create(string domainAndPath, string defaultDomain = "game")
            => domainAndPath.Contains(':') ? new AssetLocation(domainAndPath) : new AssetLocation(defaultDomain, domainAndPath);

        public string FirstCodePart() => Path.Split('-')[0];
        public string FirstPathPart(int posFromLeft = 0) => Path.Split('/')[posFromLeft];
        public string EndVariant() => Path.Contains('-') ? Path[(Path.LastIndexOf('-') + 1)..] : "";
        public bool IsWildCard => Path.Contains('*') || Path.StartsWith("@");
        public bool Valid => !string.IsNullOrEmpty(Path);
        public AssetLocation Clone() => new(Domain, Path);
        public AssetLocation CopyWithPath(string path) => new(Domain, path);
        public AssetLocation WithPathPrefixOnce(string prefix) => Path.StartsWith(prefix) ? Clone() : new(Domain, prefix + Path);
        public AssetLocation WithPathAppendixOnce(string appendix) => Path.EndsWith(appendix) ? Clone() : new(Domain, Path + appendix);
        public AssetLocation WithPathPrefix(string prefix) { Path = prefix + Path; return this; }
        public bool BeginsWith(string domain, string partialPath) => Domain == domain && Path.StartsWith(partialPath);
        public bool PathStartsWith(string partialPath) => Path.StartsWith(partialPath);

        public bool WildCardMatch(AssetLocation other)
        {
            if (other == null) return false;
            if (Domain != other.Domain && Domain != "*") return false;
            if (!IsWildCard) return Path == other.Path;
            // A path beginning with "@" counts as a wildcard, but this stub escapes it and matches
            // it literally, widening only "*". The game reads such a path as a regular expression.
            var pattern = "^" + System.Text.RegularExpressions.Regex.Escape(Path).Replace("\\*", ".*") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(other.Path, pattern);
        }

        public override string ToString() => Domain + ":" + Path;
        public string ToShortString() => Domain == "game" ? Path : ToString();
        public bool Equals(AssetLocation other) => other is not null && Domain == other.Domain && Path == other.Path;
        public override bool Equals(object obj) => obj is AssetLocation a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public int CompareTo(AssetLocation other) => string.CompareOrdinal(ToString(), other?.ToString());
        public static bool operator ==(AssetLocation a, AssetLocation b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(AssetLocation a, AssetLocation b) => !(a == b);
        public static implicit operator AssetLocation(string s) => s == null ? null : new AssetLocation(s);
        public static implicit operator string(AssetLocation a) => a?.ToString();
    }

    public interface IAsset
    {
        string Name { get; }
        AssetLocation Location { get; }
        byte[] Data { get; set; }
        bool IsLoaded();
        string ToText();
        T ToObject<T>(JsonSerializerSettings settings = null);
    }

    public class Asset : IAsset
    {
        public Asset(byte[] data, AssetLocation location) { Data = data; Location = location; }
        public string Name => System.IO.Path.GetFileName(Location.Path);
        public AssetLocation Location { get; }
        public byte[] Data { get; set; }
        public string FilePath { get; set; }
        public bool IsLoaded() => Data != null;
        public string ToText() => System.Text.Encoding.UTF8.GetString(Data ?? []).TrimStart('\uFEFF');
        public T ToObject<T>(JsonSerializerSettings settings = null) => JsonConvert.DeserializeObject<T>(ToText(), settings);
    }

    public enum AssetCategory { blocktypes, itemtypes, entities, config, lang, recipes, shapes, textures, sounds, shaders, fonts, patches }

    public interface IAssetManager
    {
        IAsset Get(AssetLocation location);
        T Get<T>(AssetLocation location);
        IAsset TryGet(AssetLocation location, bool loadAsset = true);
        IAsset TryGet(string path, bool loadAsset = true);
        bool Exists(AssetLocation location);
        List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAssetContent = true);
        Dictionary<AssetLocation, T> GetMany<T>(ILogger logger, string pathBegins, string domain = null);
        List<IAsset> GetManyInCategory(string categoryCode, string pathBegins, string domain = null, bool loadAsset = true);
        void AddModOrigin(string domain, string fullPath);
        int Reload(AssetLocation baseLocation);
        List<IAsset> AllAssets { get; }
    }
}
