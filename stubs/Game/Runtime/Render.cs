// Game stand-in: the client's shader programs, textures and meshes. Nothing is drawn; a frame that draws
// something other than the last one prints what it drew.
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf
{
    public class Shader(EnumShaderType type) : IShader
    {
        public EnumShaderType Type => type;
        public string Code { get; set; }
    }

    /// <summary>A shader program: its sources are set or come from the assets (shaders/NAME.vsh and .fsh), its uniforms are kept.</summary>
    public class ShaderProgram(ClientSide side) : IShaderProgram
    {
        public string PassName;
        public string AssetDomain { get; set; }
        public IShader VertexShader { get; set; }
        public IShader FragmentShader { get; set; }
        public bool Disposed { get; private set; }
        public readonly Dictionary<string, object> Uniforms = new();

        public bool Compile()
        {
            foreach (var (shader, ext) in new[] { (VertexShader, "vsh"), (FragmentShader, "fsh") })
            {
                // A memory program's sources were set by the caller; a file program's come from the assets.
                if (shader?.Code != null) continue;
                var loc = new AssetLocation(AssetDomain, "shaders/" + PassName + "." + ext);
                var asset = side.Assets.TryGet(loc);
                if (shader == null || asset == null) { side.Logger.Error("Shader program {0}: {1} not found", PassName, loc); return false; }
                shader.Code = asset.ToText();
            }
            return true;
        }

        public void Use() => side.Render.CurrentProgram = this;
        public void Stop() => side.Render.CurrentProgram = null;
        public void Uniform(string uniformName, float value) => Uniforms[uniformName] = value;
        public void Uniform(string uniformName, int value) => Uniforms[uniformName] = value;
        public void Uniform(string uniformName, Vec2f value) => Uniforms[uniformName] = value;
        public void Uniform(string uniformName, Vec3f value) => Uniforms[uniformName] = value;
        public void Uniform(string uniformName, Vec4f value) => Uniforms[uniformName] = value;
        public void UniformMatrix(string uniformName, float[] matrix) => Uniforms[uniformName] = matrix;
        public void Dispose() => Disposed = true;
    }

    public class ShaderAPI(ClientSide side) : IShaderAPI
    {
        public IShaderProgram NewShaderProgram() => new ShaderProgram(side);
        public IShader NewShader(EnumShaderType shaderType) => new Shader(shaderType);
        public int RegisterFileShaderProgram(string name, IShaderProgram program) { ((ShaderProgram)program).PassName = name; return 1; }
        public int RegisterMemoryShaderProgram(string name, IShaderProgram program) { ((ShaderProgram)program).PassName = name; return 1; }
    }

    public partial class RenderAPI(ClientSide side) : IRenderAPI
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, while the game reports the size of its current
        /// window.
        /// </summary>
        public int FrameWidth => 1920;
        public int FrameHeight => 1080;
        public float[] CurrentProjectionMatrix { get; } = Mat4f.Create();
        public float[] CameraMatrixOriginf { get; } = Mat4f.Create();
        public ShaderProgram CurrentProgram;
        private readonly Dictionary<AssetLocation, int> textures = new();
        private readonly List<string> draws = [];
        private Dictionary<string, string> lastUniforms = new(), frameUniforms = new();
        private string lastFrame = "";

        public void GetOrLoadTexture(AssetLocation name, ref LoadedTexture intoTexture)
        {
            if (!textures.TryGetValue(name, out int id))
            {
                if (side.Assets.TryGetMedia(name, ".png") == null) return;
                textures[name] = id = textures.Count + 1;
            }
            intoTexture.TextureId = id;
        }

        /// <summary>
        /// These GL calls do nothing in this stub, while the game passes them on to OpenGL.
        /// </summary>
        public void BindTexture2d(int textureid) { }
        public void GlGenerateTex2DMipmaps() { }
        public void GlToggleBlend(bool blend) { }
        public void GlDisableCullFace() { }
        public void GlEnableCullFace() { }
        public void GLDepthMask(bool on) { }
        public void GLDisableDepthTest() { }
        public void GLEnableDepthTest() { }
        public MeshRef UploadMesh(MeshData data) => new() { VerticesCount = data.VerticesCount, IndicesCount = data.IndicesCount };

        /// <summary>Records the draw with the program in use and its number uniforms.</summary>
        public void RenderMesh(MeshRef meshRef)
        {
            if (meshRef == null || meshRef.Disposed) return;
            draws.Add($"{CurrentProgram?.PassName ?? "no shader"} mesh of {meshRef.VerticesCount} vertices");
            foreach (var (name, value) in CurrentProgram?.Uniforms ?? [])
                if (value is float or int) frameUniforms[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Ends a frame: prints what it drew, with the uniforms that held still since the frame before, when that changed.</summary>
        public void EndFrame()
        {
            var still = frameUniforms.Where(kv => lastUniforms.TryGetValue(kv.Key, out var v) && v == kv.Value).OrderBy(kv => kv.Key).Select(kv => kv.Key + " " + kv.Value);
            var frame = draws.Count == 0 ? "nothing drawn" : "draws " + string.Join(", ", draws.GroupBy(d => d).Select(g => g.Count() + "x " + g.Key)) + " (" + string.Join(", ", still) + ")";
            if (frame != lastFrame && (lastFrame != "" || draws.Count > 0)) side.Print("client: " + frame);
            lastFrame = frame;
            lastUniforms = frameUniforms;
            frameUniforms = new();
            draws.Clear();
        }
    }
}

namespace Vintagestory.Client.NoObf
{
    using Vintagestory.API.Common.Entities;

    /// <summary>Takes shapes and reports what it took; the mesh it makes holds no vertices.</summary>
    public class Tesselator(ClientSide side) : ITesselatorAPI
    {
        private static string Describe(Shape shape) =>
            "elements " + string.Join(", ", shape.ElementPaths()) + "; textures " + string.Join(", ", (shape.Textures ?? new()).Select(kv => kv.Key + "=" + kv.Value));

        public void TesselateShape(CollectibleObject textureSourceCollectible, Shape shape, out MeshData modeldata)
        {
            side.Print($"client: tesselated {textureSourceCollectible.Code}: {Describe(shape)}");
            modeldata = new MeshData(0, 0);
        }

        /// <summary>The entity renderer's step: the entity's shape, handed to its behaviours, then tesselated.</summary>
        public void TesselateEntity(Entity entity)
        {
            var path = entity.Properties.Client?.Shape;
            var shape = (path == null ? null : Shape.TryGet(side.Api, path.WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"))) ?? new Shape();
            bool cloned = false;
            string[] willDelete = null;
            foreach (var b in entity.SidedBehaviors.ToArray()) b.OnTesselation(ref shape, path?.ToString(), ref cloned, ref willDelete);
            side.Print($"client: tesselated {entity.Code} of {entity.GetName()}: {Describe(shape)}");
        }
    }

    public class EntityTextureAtlas(ClientSide side) : ITextureAtlasAPI
    {
        private readonly List<AssetLocation> textures = [];

        public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos)
        {
            texPos = null;
            textureSubId = textures.IndexOf(path);
            // Every position given here is a blank TextureAtlasPosition, while the game gives the
            // texture's place in the atlas.
            if (textureSubId >= 0) { texPos = new TextureAtlasPosition(); return true; }
            if (side.Assets.TryGetMedia(path) == null) return false;
            textures.Add(path);
            textureSubId = textures.Count - 1;
            texPos = new TextureAtlasPosition();
            return true;
        }
    }

    public partial class RenderAPI
    {
        private int nextMesh = 1;

        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data)
        {
            var meshRef = new MultiTextureMeshRef { Id = nextMesh++ };
            side.Print($"client: uploaded mesh #{meshRef.Id}");
            return meshRef;
        }
    }

    public partial class ClientSide
    {
        public void TickEntities(float dt)
        {
            foreach (var e in World.Entities.Values.ToArray()) e.OnGameTick(dt);
        }

        /// <summary>The players in a frame: a changed shape is tesselated again, and each held item is rendered.</summary>
        public void RenderPlayers()
        {
            foreach (var e in World.Entities.Values.OfType<EntityPlayer>().ToArray())
            {
                if (e.shapeModified) { e.shapeModified = false; Tess.TesselateEntity(e); }
                var stack = e.RightHandItemSlot?.Itemstack;
                if (stack?.Collectible == null) continue;
                var info = new ItemRenderInfo();
                stack.Collectible.OnBeforeRender(Api, stack, EnumItemRenderTarget.HandTp, ref info);
            }
        }
    }
}
