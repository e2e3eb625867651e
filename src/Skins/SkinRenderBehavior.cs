/*
 * Client-side entity behavior that applies each player's chosen skins. On every client tick it
 * writes a combined entry/skin id into the temporary attributes of relevant item stacks, so each
 * stack carries the id of its active skin. During tesselation it walks the character inventory,
 * clones the player shape once, and grafts any replacement shape and overrides textures for every
 * worn item whose entry has a skin in the player's loadout. Both paths read the catalog and the
 * per-player loadout from the SkinModSystem singleton, which may not exist yet at Initialize, so
 * it is looked up again lazily.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace belvarex.Skins;

public class SkinRenderBehavior : EntityBehavior
{
    /// <summary>
    /// Cached singleton; it can still be null after Initialize, which is why OnGameTick and
    /// OnTesselation re-fetch it with ??= before use.
    /// </summary>
    SkinModSystem _system;

    public SkinRenderBehavior(Entity entity) : base(entity)
    {
    }

    public override string PropertyName()
    {
        return "lhguiskinrender";
    }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        _system = SkinModSystem.Instance;
    }

    public override void OnGameTick(float dt)
    {
        base.OnGameTick(dt);

        // Stamping is done only on the client; on the server the tick ends here.
        if (entity.Api is not ICoreClientAPI capi) return;

        _system ??= SkinModSystem.Instance;
        // Nothing is stamped until the catalog is loaded and the entity is a player with an
        // IPlayer bound to it.
        if (_system?.Catalog == null || entity is not EntityPlayer player || player.Player == null) return;

        IReadOnlyDictionary<string, string> loadout = _system.GetLoadout(player.PlayerUID);
        if (player.PlayerUID == capi.World.Player?.PlayerUID)
        {
            // The local player: stamp every stack in the own hotbar and backpack
            IPlayerInventoryManager im = player.Player.InventoryManager;
            StampInventory(im?.GetOwnInventory(GlobalConstants.hotBarInvClassName), loadout);
            StampInventory(im?.GetOwnInventory(GlobalConstants.backpackInvClassName), loadout);
        }
        else
        {
            // Other players: only the right-hand stack is stamped; their other slots are left
            // untouched.
            StampStack(player.RightHandItemSlot?.Itemstack, loadout);
        }
    }

    void StampInventory(IInventory inv, IReadOnlyDictionary<string, string> loadout)
    {
        if (inv == null) return;
        foreach (ItemSlot slot in inv) StampStack(slot?.Itemstack, loadout);
    }

    /// <summary>
    /// Stamps (or clears, if no skin is active) the skin id on one stack - idempotent.
    /// </summary>
    void StampStack(ItemStack stack, IReadOnlyDictionary<string, string> loadout)
    {
        if (stack?.Collectible?.Code == null) return;

        SkinCatalogEntry entry = _system.Catalog.Resolve(stack.Collectible.Code);
        string active = null;
        if (entry != null && loadout.TryGetValue(entry.Id, out string skinId))
        {
            // Example: entry id "sword" with loadout value "gold" gives "sword/gold". A stack
            // whose entry has no loadout value gets null, which removes the attribute below.
            active = entry.Id + "/" + skinId;
        }

        string current = stack.TempAttributes.GetString("belvarexSkinId");
        // Returns early when the stamp already matches, so running this every tick writes nothing
        // once the value has settled.
        if (active == current) return;

        if (active == null) stack.TempAttributes.RemoveAttribute("belvarexSkinId");
        else stack.TempAttributes.SetString("belvarexSkinId", active);
    }

    /// <summary>
    /// For each character-inventory stack that has an active skin, swaps its shape, its textures,
    /// or both, on the player model being built.
    /// </summary>
    public override void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
    {
        _system ??= SkinModSystem.Instance;
        if (_system == null || entity is not EntityPlayer player) return;
        if (entity.Api is not ICoreClientAPI capi) return;

        IReadOnlyDictionary<string, string> loadout = _system.GetLoadout(player.PlayerUID);
        // With an empty loadout the incoming shape is neither cloned nor touched.
        if (loadout.Count == 0) return;

        IInventory inv = player.Player?.InventoryManager?.GetOwnInventory(GlobalConstants.characterInvClassName);
        if (inv == null) return;

        foreach (ItemSlot slot in inv)
        {
            ItemStack stack = slot?.Itemstack;
            if (stack?.Collectible?.Code == null) continue;

            SkinCatalogEntry entry = _system.Catalog.Resolve(stack.Collectible.Code);
            if (entry == null || !loadout.TryGetValue(entry.Id, out string skinId)) continue;

            SkinDef skin = _system.Catalog.GetSkin(entry.Id, skinId);
            if (skin == null) continue;

            // A skin may carry shape, textures, or both. Clone the shape once per tesselation
            bool hasShape = !string.IsNullOrEmpty(skin.Shape);
            bool hasTextures = skin.Textures != null && skin.Textures.Count > 0;
            if (!hasShape && !hasTextures) continue;

            // The flag comes in by ref, so setting it here keeps later skinned items in this loop,
            // and later code, from cloning a second time.
            if (!shapeIsCloned)
            {
                entityShape = entityShape.Clone();
                shapeIsCloned = true;
            }

            // Shape swap first, so the direct texture overrides apply on top of it
            if (hasShape) ApplyShapeSwap(capi, entityShape, stack, skin, shapePathForLogging);

            if (hasTextures)
            {
                foreach (var (code, value) in skin.Textures)
                {
                    // Direct texture paths are always resolved in the belvarex domain, whatever
                    // the item's domain.
                    OverrideTexture(capi, entityShape, code, new AssetLocation("belvarex", value));
                }
            }
        }
    }

    /// <summary>
    /// Grafts the skin's replacement shape onto the cloned player shape. It deletes same-named
    /// elements, steps the replacement in, then rebinds the replacement's texture codes to textures
    /// found for the worn item.
    /// </summary>
    void ApplyShapeSwap(ICoreClientAPI capi, Shape entityShape, ItemStack stack, SkinDef skin, string shapePathForLogging)
    {
        // Example: skin Shape "armor/chest" loads belvarex:shapes/armor/chest.json.
        AssetLocation location = new AssetLocation("belvarex", "shapes/" + skin.Shape + ".json");
        Shape replacement = Shape.TryGet(capi, location)?.Clone();
        // A missing or element-less shape is only logged; the player shape stays as it was.
        if (replacement?.Elements == null || replacement.Elements.Length == 0)
        {
            capi.Logger.Warning($"[belvarex skins] skin shape not found or empty: {location}");
            return;
        }

        // Resolve the replacement's texture codes from the item, the stack's custom textures, or the current shape
        Dictionary<string, AssetLocation> resolved = new Dictionary<string, AssetLocation>();
        if (replacement.Textures != null)
        {
            ITreeAttribute customTextures = stack.Attributes?.GetTreeAttribute("textures");
            foreach (string code in replacement.Textures.Keys)
            {
                // Priority per code: the stack's custom "textures" attribute beats the item's own
                // texture base. The current player shape's texture is used only when neither
                // supplied one, and a code with no source at all is left out.
                AssetLocation loc = null;
                if (stack.Item?.Textures != null && stack.Item.Textures.TryGetValue(code, out CompositeTexture itemTexture) && itemTexture?.Base != null) loc = itemTexture.Base;
                if (customTextures != null && customTextures.HasAttribute(code)) loc = new AssetLocation(customTextures.GetString(code));
                if (loc == null && entityShape.Textures != null && entityShape.Textures.TryGetValue(code, out AssetLocation shapeLoc)) loc = shapeLoc;
                if (loc != null) resolved[code] = loc;
            }
        }

        // Remove the elements the replacement redefines before grafting it
        List<string> stripped = new List<string>();
        foreach (ShapeElement e in replacement.Elements)
        {
            if (!string.IsNullOrEmpty(e?.Name)) stripped.Add(e.Name);
        }
        // Existing elements that share a name with a replacement element are deleted first, so the
        // replacement takes their place instead of sitting beside them.
        if (stripped.Count > 0) entityShape.RemoveElements(stripped.ToArray());

        // Graft the replacement
        entityShape.StepParentShape(replacement, location.ToShortString(), shapePathForLogging, capi.Logger, (string _, AssetLocation __) => { });

        // Then apply the resolved textures
        foreach (var (code, loc) in resolved)
        {
            if (skin.Textures != null && skin.Textures.ContainsKey(code)) continue; // the direct override wins over the inherited one
            OverrideTexture(capi, entityShape, code, loc);
        }
    }

    /// <summary>
    /// Points one texture code at a new image. It replaces the entity's client texture entry, bakes
    /// it, inserts it into the entity atlas and stores the sub-id, then records the path in the
    /// shape so both agree.
    /// </summary>
    void OverrideTexture(ICoreClientAPI capi, Shape entityShape, string code, AssetLocation location)
    {
        CompositeTexture tex = entity.Properties.Client.Textures[code] = new CompositeTexture(location);
        tex.Bake(capi.Assets);

        // Only the first baked file name is inserted into the atlas.
        if (!capi.EntityTextureAtlas.GetOrInsertTexture(tex.Baked.TextureFilenames[0], out int subId, out TextureAtlasPosition _))
        {
            capi.Logger.Warning($"[belvarex skins] texture not found: {location}");
        }

        tex.Baked.TextureSubId = subId;
        entityShape.Textures[code] = location;
    }
}
