/*
 * Replaces a held item's model with a skin mesh on the client when the stack's temp attributes
 * name a skin. The key is split into an entry id and a skin id and looked up in the catalog of the
 * running skin mod system. The skin's shape file is then loaded, tessellated against this
 * collectible and uploaded. The mesh is cached per key for later frames and disposed when the
 * behavior unloads.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace belvarex.Skins
{
    /// <summary>
    /// Held-item render override (client): when the stack carries a skin key in TempAttributes, it
    /// renders with the skin's shape. Inactive for every stack without the attribute.
    /// </summary>
    public class SkinnableCollectibleBehavior : CollectibleBehavior
    {
        private SkinModSystem _system;
        /// <summary>
        /// There is one cache per behavior instance, so per collectible, and it is keyed by the
        /// full skin key.
        /// </summary>
        private readonly Dictionary<string, MultiTextureMeshRef> _cache = new Dictionary<string, MultiTextureMeshRef>();

        public SkinnableCollectibleBehavior(CollectibleObject collObj) : base(collObj)
        {
        }

        public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
        {
            // The instance is fetched on the first render and fetched again while it is still
            // null.
            _system ??= SkinModSystem.Instance;
            if (_system?.Catalog == null) return;
            string skinKey = itemstack.TempAttributes.GetString(SkinModSystem.HeldSkinAttr);
            if (string.IsNullOrEmpty(skinKey)) return;

            if (!_cache.TryGetValue(skinKey, out MultiTextureMeshRef meshRef))
            {
                // Key is "<entryId>/<skinId>".
                int split = skinKey.IndexOf('/');
                // Example: swords/gold splits into swords and gold, while /gold or a key with no
                // slash is rejected. Failures are not cached, so they are retried on every render.
                if (split <= 0) return;
                SkinDef skin = _system.Catalog.GetSkin(skinKey.Substring(0, split), skinKey.Substring(split + 1));
                if (string.IsNullOrEmpty(skin?.Shape)) return;
                Shape shape = Shape.TryGet(capi, new AssetLocation("belvarex", $"shapes/{skin.Shape}.json"));
                if (shape == null)
                {
                    capi.Logger.Warning($"[belvarex skins] held shape missing for {skinKey}");
                    return;
                }
                // The collectible is passed to the tessellator as the source for the shape's
                // textures.
                capi.Tesselator.TesselateShape(collObj, shape, out MeshData meshData);
                meshRef = capi.Render.UploadMultiTextureMesh(meshData);
                _cache[skinKey] = meshRef;
            }
            // Only the model reference is replaced, and every other render setting is kept.
            renderinfo.ModelRef = meshRef;
        }

        public override void OnUnloaded(ICoreAPI api)
        {
            foreach (MultiTextureMeshRef meshRef in _cache.Values)
            {
                meshRef?.Dispose();
            }
            _cache.Clear();
            base.OnUnloaded(api);
        }
    }
}
