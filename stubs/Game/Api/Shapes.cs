// Game stand-in: shapes, textures and meshes as data (nothing is drawn), and the array helper.
using Newtonsoft.Json;
using Vintagestory.API.Client;

namespace Vintagestory.API.Common
{
    public class ShapeElement
    {
        public string Name;
        public string StepParentName;
        public ShapeElement[] Children;
        public ShapeElement Clone() => new() { Name = Name, StepParentName = StepParentName, Children = Children?.Select(c => c.Clone()).ToArray() };
    }

    /// <summary>A model as its JSON file has it: named elements (with children) and texture codes.</summary>
    public class Shape
    {
        public ShapeElement[] Elements = [];
        public Dictionary<string, AssetLocation> Textures = new();

        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath)
        {
            var asset = api.Assets.TryGet(shapePath);
            if (asset == null) return null;
            try { return asset.ToObject<Shape>(); }
            catch (JsonException e) { api.Logger.Error("Shape {0} does not parse: {1}", shapePath, e.Message); return null; }
        }

        public Shape Clone() => new() { Elements = Elements?.Select(e => e.Clone()).ToArray(), Textures = Textures == null ? null : new(Textures) };

        public void RemoveElements(string[] elementNames)
        {
            ShapeElement[] Strip(ShapeElement[] elems) => elems?.Where(e => !elementNames.Contains(e.Name)).Select(e => { e.Children = Strip(e.Children); return e; }).ToArray();
            Elements = Strip(Elements);
        }

        public ShapeElement GetElementByName(string name)
        {
            ShapeElement Find(ShapeElement[] elems) => elems?.Select(e => e.Name == name ? e : Find(e.Children)).FirstOrDefault(e => e != null);
            return Find(Elements);
        }

        /// <summary>Grafts the elements of childShape under the elements their StepParentName names (at the root when none is found).</summary>
        public bool StepParentShape(Shape childShape, string childLocationForLogging, string parentLocationForLogging, ILogger logger, Action<string, AssetLocation> onTexture)
        {
            foreach (var elem in childShape.Elements ?? [])
            {
                var parent = elem.StepParentName != null ? GetElementByName(elem.StepParentName) : null;
                if (parent == null && elem.StepParentName != null) logger.Warning("Step parent {0} of {1} not found in {2}", elem.StepParentName, childLocationForLogging, parentLocationForLogging);
                if (parent != null) parent.Children = [.. parent.Children ?? [], elem];
                else Elements = [.. Elements ?? [], elem];
            }
            foreach (var (code, loc) in childShape.Textures ?? new())
            {
                Textures ??= new();
                if (!Textures.ContainsKey(code)) { Textures[code] = loc; onTexture?.Invoke(code, loc); }
            }
            return true;
        }

        /// <summary>The element names, children as parent/child, for what a tesselator reports.</summary>
        public IEnumerable<string> ElementPaths()
        {
            IEnumerable<string> Walk(ShapeElement[] elems, string prefix) => (elems ?? []).SelectMany(e => new[] { prefix + e.Name }.Concat(Walk(e.Children, prefix + e.Name + "/")));
            return Walk(Elements, "");
        }
    }

    public class BakedCompositeTexture
    {
        public AssetLocation BakedName;
        public AssetLocation[] TextureFilenames;
        public int TextureSubId;
    }

    public class CompositeTexture
    {
        public AssetLocation Base;
        public BakedCompositeTexture Baked;
        public CompositeTexture() { }
        public CompositeTexture(AssetLocation Base) { this.Base = Base; }

        /// <summary>Resolves the image file: textures/BASE.png.</summary>
        public void Bake(IAssetManager assetManager)
        {
            // Only Base is turned into a file path here, and the asset manager argument is not
            // used; the game's CompositeTexture also folds overlays and alternate textures into
            // what it bakes.
            var file = Base.WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png");
            Baked = new BakedCompositeTexture { BakedName = file, TextureFilenames = [file] };
        }
    }

    public class EntityClientProperties
    {
        public AssetLocation Shape;
        public Dictionary<string, CompositeTexture> Textures = new();
    }
}

namespace Vintagestory.API.Client
{
    public class MultiTextureMeshRef : IDisposable
    {
        public int Id;
        /// <summary>
        /// Dispose does nothing in this stub; the game's MultiTextureMeshRef frees the GPU meshes
        /// it holds when disposed.
        /// </summary>
        public void Dispose() { }
    }

    public class TextureAtlasPosition { }
}

namespace Vintagestory.API.Util
{
    public static class ArrayExtensions
    {
        public static T[] Append<T>(this T[] array, T value) => [.. array ?? [], value];
    }
}
