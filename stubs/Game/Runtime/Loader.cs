// Game stand-in: the internals both sides share: mod loading, assets, class registry.
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace Vintagestory.Common
{
    public class ModLoaderImpl : IModLoader
    {
        private readonly List<Mod> mods = [];
        private readonly List<ModSystem> systems = [];
        public IEnumerable<Mod> Mods => mods;
        public IEnumerable<ModSystem> Systems => systems;
        public bool IsModEnabled(string modID) => mods.Any(m => m.Info.ModID == modID);
        public Mod GetMod(string modID) => mods.FirstOrDefault(m => m.Info.ModID == modID);
        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem => systems.OfType<T>().FirstOrDefault(s => withInheritance || s.GetType() == typeof(T));
        public ModSystem GetModSystem(string fullName) => systems.FirstOrDefault(s => s.GetType().FullName == fullName);

        /// <summary>Creates every mod system of the given assemblies that should load on this side, in execute order.</summary>
        public void Load(IEnumerable<string> assemblyPaths, ICoreAPI api, Func<Assembly, ModInfo> infoOf, ILogger logger)
        {
            foreach (var path in assemblyPaths)
            {
                var asm = path == typeof(ModLoaderImpl).Assembly.Location ? typeof(ModLoaderImpl).Assembly
                    : System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(ModLoaderImpl).Assembly)!.LoadFromAssemblyPath(path);
                var info = infoOf(asm);
                var mod = new Mod { Info = info, Logger = logger, SourcePath = path };
                var list = new List<ModSystem>();
                foreach (var t in asm.GetTypes().Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
                {
                    var sys = (ModSystem)Activator.CreateInstance(t)!;
                    sys.Mod = mod;
                    if (sys.ShouldLoad(api)) list.Add(sys);
                }
                mod.Systems = list;
                mods.Add(mod);
                systems.AddRange(list);
            }
            var ordered = systems.OrderBy(s => s.ExecuteOrder()).ToList();
            systems.Clear();
            systems.AddRange(ordered);
        }
    }

    public class AssetManagerImpl : IAssetManager
    {
        private readonly Dictionary<AssetLocation, Asset> assets = new();
        private readonly List<string> origins = [];

        /// <summary>Adds an assets folder whose subfolders are domains.</summary>
        public void AddOrigin(string assetsFolder)
        {
            if (!Directory.Exists(assetsFolder)) return;
            origins.Add(assetsFolder);
            foreach (var domainDir in Directory.GetDirectories(assetsFolder)) Scan(Path.GetFileName(domainDir), domainDir);
        }

        private void Scan(string domain, string domainDir)
        {
            foreach (var file in Directory.GetFiles(domainDir, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(domainDir, file).Replace('\\', '/');
                var loc = new AssetLocation(domain, rel.ToLowerInvariant());
                assets[loc] = new Asset(File.ReadAllBytes(file), loc) { FilePath = file };
            }
        }

        public IAsset Get(AssetLocation location) => TryGet(location) ?? throw new FileNotFoundException("Asset not found: " + location);
        public T Get<T>(AssetLocation location) => Get(location).ToObject<T>();
        /// <summary>
        /// This stub ignores loadAsset because every asset's bytes are read when its folder is
        /// scanned, so a found asset always carries its content; the game can return an asset whose
        /// data is not loaded yet.
        /// </summary>
        public IAsset TryGet(AssetLocation location, bool loadAsset = true) => location != null && assets.TryGetValue(new AssetLocation(location.Domain, location.Path.ToLowerInvariant()), out var a) ? a : null;
        public IAsset TryGet(string path, bool loadAsset = true) => TryGet(new AssetLocation(path), loadAsset);
        public bool Exists(AssetLocation location) => TryGet(location) != null;
        /// <summary>
        /// This stub ignores loadAssetContent for the same reason, and the path test is a
        /// case-sensitive prefix match on the stored lower-case path.
        /// </summary>
        public List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAssetContent = true) =>
            assets.Values.Where(a => a.Location.Path.StartsWith(pathBegins) && (domain == null || a.Location.Domain == domain)).OrderBy(a => a.Location.ToString()).Cast<IAsset>().ToList();
        public Dictionary<AssetLocation, T> GetMany<T>(ILogger logger, string pathBegins, string domain = null) =>
            GetMany(pathBegins, domain).ToDictionary(a => a.Location, a => a.ToObject<T>());
        public List<IAsset> GetManyInCategory(string categoryCode, string pathBegins, string domain = null, bool loadAsset = true) => GetMany(categoryCode + "/" + pathBegins, domain);
        public void AddModOrigin(string domain, string fullPath) { if (Directory.Exists(fullPath)) Scan(domain, fullPath); }
        public int Reload(AssetLocation baseLocation)
        {
            foreach (var o in origins) { var d = Path.Combine(o, baseLocation.Domain); if (Directory.Exists(d)) Scan(baseLocation.Domain, d); }
            return GetMany(baseLocation.Path, baseLocation.Domain).Count;
        }
        public List<IAsset> AllAssets => assets.Values.Cast<IAsset>().ToList();

        /// <summary>Set by the side: where a missing texture, image or sound is reported.</summary>
        public ILogger Logger;
        private readonly HashSet<AssetLocation> reported = [];

        /// <summary>A texture, image or sound a mod asks for (the extension appended when the path lacks it); one that no
        /// asset folder holds is logged once, as the game logs a missing asset. The stand-ins hold only a few of the game's
        /// and the Gui framework's own files, so those domains are not reported.</summary>
        public IAsset TryGetMedia(AssetLocation location, string extension = "")
        {
            if (location == null) return null;
            var file = location.WithPathAppendixOnce(extension);
            var asset = TryGet(file);
            if (asset == null && file.Domain is not ("game" or "gui") && reported.Add(file)) Logger?.Warning("Asset {0} not found", file);
            return asset;
        }
    }

    public class ClassRegistryImpl : IClassRegistryAPI
    {
        public Dictionary<string, Type> BlockClassToTypeMapping { get; } = new() { ["Block"] = typeof(Block) };
        public Dictionary<string, Type> ItemClassToTypeMapping { get; } = new() { ["Item"] = typeof(Item) };
        public Dictionary<string, Type> BlockEntityClasses = new();
        public Dictionary<string, Type> BlockBehaviors = new();
        public Dictionary<string, Type> CollectibleBehaviors = new();
        public Dictionary<string, Type> EntityBehaviors = new();
        public Dictionary<string, Type> BlockEntityBehaviorTypes = new();
        public Dictionary<string, Type> Entities = new() { ["EntityAgent"] = typeof(EntityAgent), ["Entity"] = typeof(Entity), ["EntityItem"] = typeof(EntityItem) };
        public Type GetBlockEntity(string className) => className != null && BlockEntityClasses.TryGetValue(className, out var t) ? t : null;
        public string GetBlockEntityClass(Type type) => BlockEntityClasses.FirstOrDefault(kv => kv.Value == type).Key;
        public Type GetBlockBehaviorClass(string code) => BlockBehaviors.GetValueOrDefault(code);
        public Type GetCollectibleBehaviorClass(string code) => CollectibleBehaviors.GetValueOrDefault(code);
        public Type GetEntityBehaviorClass(string code) => EntityBehaviors.GetValueOrDefault(code);
        public BlockEntity CreateBlockEntity(string className) => GetBlockEntity(className) is { } t ? (BlockEntity)Activator.CreateInstance(t)! : null;
        /// <summary>Set by the side: makes an entity of a type with its class and behaviours.</summary>
        public Func<EntityProperties, Entity> EntityFactory;
        public Entity CreateEntity(EntityProperties entityType) => EntityFactory(entityType);
    }

    /// <summary>Reads block, item and entity types and grid recipes from the assets.</summary>
    public static class TypeLoader
    {
        /// <summary>
        /// This stub reads only English lang files, whereas the game loads the files of the
        /// language that is set.
        /// </summary>
        public static void LoadLang(AssetManagerImpl assets)
        {
            foreach (var a in assets.GetMany("lang/en.json"))
                Lang.Load(a.Location.Domain, JObject.Parse(a.ToText()).Properties().ToDictionary(p => p.Name, p => p.Value.ToString()));
        }

        public static void LoadCollectibles(GameWorld world, AssetManagerImpl assets, ClassRegistryImpl reg, ILogger logger)
        {
            world.BlocksById.Add(new Block { Code = new AssetLocation("game:air"), BlockMaterial = EnumBlockMaterial.Air, Id = 0 });
            var patches = assets.GetMany("patches/").SelectMany(p => JArray.Parse(p.ToText()).Cast<JObject>()).ToList();
            foreach (var a in assets.GetMany("blocktypes/")) foreach (var (code, json) in Expand(a, patches)) Add(world, reg, logger, code, json, true);
            foreach (var a in assets.GetMany("itemtypes/")) foreach (var (code, json) in Expand(a, patches)) Add(world, reg, logger, code, json, false);
            foreach (var a in assets.GetMany("entities/"))
            {
                var json = JObject.Parse(a.ToText());
                ApplyPatches(json, a.Location, patches);
                // This stub fills both behaviour lists from one top-level behaviors array, whereas
                // the game's entity files keep them under client and server, so an entity file in
                // the game's layout gets no behaviours here.
                world.EntityTypes.Add(new EntityProperties
                {
                    Code = AssetLocation.Create(json["code"]!.ToString(), a.Location.Domain),
                    Class = json["class"]?.ToString() ?? "EntityAgent",
                    Attributes = new JsonObject(json["attributes"]),
                    ServerBehaviors = (json["behaviors"] as JArray)?.Select(t => new JsonObject(t)).ToArray() ?? [],
                    ClientBehaviors = (json["behaviors"] as JArray)?.Select(t => new JsonObject(t)).ToArray() ?? [],
                    Client = new EntityClientProperties
                    {
                        Shape = json["client"]?["shape"]?["base"] is { } shape ? AssetLocation.Create(shape.ToString(), a.Location.Domain) : null,
                        Textures = (json["client"]?["textures"] as JObject)?.Properties().ToDictionary(p => p.Name, p => new CompositeTexture(AssetLocation.Create(p.Value["base"]!.ToString(), a.Location.Domain))) ?? new(),
                    },
                    Animations = (json["animations"] as JArray)?.Select(t => new AnimationMetaData
                    {
                        Code = t["code"]!.ToString(), Animation = t["animation"]?.ToString() ?? t["code"]!.ToString(),
                        AnimationSpeed = t["animationSpeed"]?.Value<float>() ?? 1, Attributes = new JsonObject(t["attributes"]),
                    }).ToArray() ?? [],
                });
            }
            foreach (var a in assets.GetMany("recipes/grid/"))
            {
                var token = JToken.Parse(a.ToText());
                foreach (var r in token is JArray arr ? arr.Cast<JObject>() : [(JObject)token])
                {
                    var recipe = r.ToObject<GridRecipe>()!;
                    recipe.Name = a.Location;
                    if (recipe.Output?.Code != null && !recipe.Output.Code.ToString().Contains(':')) recipe.Output.Code = new AssetLocation(a.Location.Domain, recipe.Output.Code.Path);
                    world.GridRecipes.Add(recipe);
                }
            }
        }

        /// <summary>JSON patches from any domain: "add" of a value to an array ("/path/-"), "add" or "replace" of an object key of the named file.</summary>
        private static void ApplyPatches(JObject json, AssetLocation file, List<JObject> patches)
        {
            // This stub applies only the add and replace ops and skips every other patch; the
            // game's JSON patching also supports ops such as remove, move and copy.
            foreach (var p in patches.Where(p => p["op"]?.ToString() is "add" or "replace" && new AssetLocation(p["file"]!.ToString().Replace(".json", "") + ".json") == file))
            {
                var parts = p["path"]!.ToString().Trim('/').Split('/');
                JToken target = json;
                foreach (var part in parts[..^1]) target = target[part] ??= new JArray();
                if (parts[^1] == "-") ((JArray)target).Add(p["value"]!.DeepClone());
                else target[parts[^1]] = p["value"]!.DeepClone();
            }
        }

        /// <summary>One entry per variant: the code with each variant state appended.</summary>
        private static IEnumerable<(string code, JObject json)> Expand(IAsset a, List<JObject> patches)
        {
            var json = JObject.Parse(a.ToText());
            ApplyPatches(json, a.Location, patches);
            var baseCode = AssetLocation.Create(json["code"]!.ToString(), a.Location.Domain).ToString();
            var combos = new List<(string code, Dictionary<string, string> variant)> { (baseCode, new()) };
            // This stub multiplies out every state of every group in full; the game's variant
            // options, such as skipVariants, allowedVariants, other combine modes and states
            // loaded from properties, are not read here.
            foreach (var g in (json["variantgroups"] as JArray) ?? [])
            {
                var states = g["states"]!.Select(s => s.ToString()).ToList();
                combos = combos.SelectMany(c => states.Select(s => (c.code + "-" + s, new Dictionary<string, string>(c.variant) { [g["code"]!.ToString()] = s }))).ToList();
            }
            foreach (var (code, variant) in combos)
            {
                var j = (JObject)json.DeepClone();
                j["__variant"] = JObject.FromObject(variant);
                // This stub resolves only top-level ...ByType keys, whereas the game also resolves
                // them nested inside objects such as attributes.
                foreach (var prop in json.Properties().Where(p => p.Name.EndsWith("ByType")))
                {
                    var key = prop.Name[..^6];
                    foreach (var m in ((JObject)prop.Value).Properties())
                        if (new AssetLocation(m.Name.Contains(':') ? m.Name : "*:" + m.Name).WildCardMatch(new AssetLocation(code)) || m.Name == "*")
                        { j[key] = m.Value.DeepClone(); break; }
                }
                yield return (code, j);
            }
        }

        private static void Add(GameWorld world, ClassRegistryImpl reg, ILogger logger, string code, JObject json, bool isBlock)
        {
            var cls = json["class"]?.ToString() ?? (isBlock ? "Block" : "Item");
            var map = isBlock ? reg.BlockClassToTypeMapping : reg.ItemClassToTypeMapping;
            if (!map.TryGetValue(cls, out var type)) { logger.Warning("{0} {1}: class {2} is not registered", isBlock ? "Block" : "Item", code, cls); type = isBlock ? typeof(Block) : typeof(Item); }
            var c = (CollectibleObject)Activator.CreateInstance(type)!;
            c.Code = new AssetLocation(code);
            c.Class = cls;
            c.Attributes = new JsonObject(json["attributes"]);
            c.MaxStackSize = json["maxstacksize"]?.Value<int>() ?? 64;
            c.Durability = json["durability"]?.Value<int>() ?? 0;
            c.MiningSpeed = (json["miningspeed"] as JObject)?.Properties().ToDictionary(p => Enum.Parse<EnumBlockMaterial>(p.Name, true), p => p.Value.Value<float>());
            c.NutritionProps = json["nutritionProps"]?.ToObject<FoodNutritionProperties>();
            c.Variant = json["__variant"]!.ToObject<Dictionary<string, string>>()!;
            var behaviors = new List<CollectibleBehavior>();
            foreach (var bj in (json["behaviors"] as JArray) ?? [])
            {
                var name = bj["name"]!.ToString();
                var bt = isBlock ? reg.GetBlockBehaviorClass(name) ?? reg.GetCollectibleBehaviorClass(name) : reg.GetCollectibleBehaviorClass(name);
                if (bt == null) { logger.Warning("{0}: behavior {1} is not registered", code, name); continue; }
                var b = (CollectibleBehavior)Activator.CreateInstance(bt, c)!;
                b.Initialize(new JsonObject(bj["properties"] ?? new JObject()));
                behaviors.Add(b);
            }
            c.CollectibleBehaviors = behaviors.ToArray();
            if (c is Block block)
            {
                block.EntityClass = json["entityClass"]?.ToString();
                block.BlockBehaviors = behaviors.OfType<BlockBehavior>().ToArray();
                block.CollectibleBehaviors = behaviors.Where(b => b is not BlockBehavior).ToArray();
                if (json["resistance"] != null) block.Resistance = json["resistance"]!.Value<float>();
                if (json["blockmaterial"] != null) block.BlockMaterial = Enum.Parse<EnumBlockMaterial>(json["blockmaterial"]!.ToString(), true);
                block.Drops = json["drops"]?.ToObject<BlockDropItemStack[]>();
                block.BlockEntityBehaviors = (json["entityBehaviors"] as JArray)?.Select(t => new BlockEntityBehaviorType { Name = t["name"]!.ToString(), properties = new JsonObject(t["properties"]) }).ToArray() ?? [];
                block.Id = world.BlocksById.Count;
                world.BlocksById.Add(block);
            }
            else
            {
                c.Id = world.ItemsById.Count + 1;
                world.ItemsById.Add((Item)c);
            }
        }
    }
}
