// Game stand-in: the client's tesselator, entity texture atlas and mesh upload; nothing is drawn, each reports what it took.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.Client.NoObf
{
    public class Tesselator(ClientSide side) : ITesselatorAPI
    {
        private static string Describe(Shape shape) =>
            "elements " + string.Join(", ", shape.ElementPaths()) + "; textures " + string.Join(", ", (shape.Textures ?? new()).Select(kv => kv.Key + "=" + kv.Value));

        public void TesselateShape(CollectibleObject textureSourceCollectible, Shape shape, out MeshData modeldata)
        {
            side.Print($"client: tesselated {textureSourceCollectible.Code}: {Describe(shape)}");
            modeldata = new MeshData { ElementNames = shape.ElementPaths().ToArray() };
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
            if (textureSubId >= 0) { texPos = new TextureAtlasPosition(); return true; }
            if (!side.Assets.Exists(path)) return false;
            textures.Add(path);
            textureSubId = textures.Count - 1;
            texPos = new TextureAtlasPosition();
            return true;
        }
    }

    public partial class RenderAPI
    {
        public ClientSide Side;
        private int nextMesh = 1;

        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data)
        {
            var meshRef = new MultiTextureMeshRef { Id = nextMesh++ };
            Side.Print($"client: uploaded mesh #{meshRef.Id} ({string.Join(", ", data.ElementNames)})");
            return meshRef;
        }
    }

    public partial class ClientSide
    {
        /// <summary>One client frame: entities tick, changed entity shapes are tesselated again, and each player's held item is rendered.</summary>
        public void Frame(float dt)
        {
            foreach (var e in World.Entities.Values.ToArray()) e.OnGameTick(dt);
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
