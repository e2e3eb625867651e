/*
 * Controls placement, drops, interaction and attacks for settlement marker blocks. On the server,
 * CanPlaceBlock and TryPlaceBlock both ask the mod for a placement decision and refuse with a
 * message when it says Refuse. CanPlaceBlock also rejects any spot whose territory overlaps a
 * registered marker, using the radius of the tier variant the decision picks. After a successful
 * placement, TryPlaceBlock sets up the new entity and either binds it and swaps it to the chosen
 * variant, or reports it as unbound. Drops from a bound marker can carry its settlement Id.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace belvarex.SettlementNotifier;

public class NotifierBlock : Block
{
    private SettlementNotifierMod Mod => api.ModLoader.GetModSystem<SettlementNotifierMod>();

    // ───────────────────── вариант и расстояние ─────────────────────

    /// <summary>Вариант тира блока; null, если его нет.</summary>
    internal static string? VariantOf(Block? block) =>
        block?.Variant != null && block.Variant.TryGetValue("tier", out var tier) ? tier : null;

    /// <summary>Радиус территории по варианту: из Attributes блока этого варианта, иначе из своих.</summary>
    int RadiusOf(IWorldAccessor world, string? variant)
    {
        // A null variant or this block's own variant uses its own radius; another variant looks up
        // that tier's block and falls back to this block's radius if that block or its attributes
        // are missing.
        if (variant == null || variant == VariantOf(this)) return Attributes["radius"].AsInt();
        var variantRadius = world.GetBlock(CodeWithVariant("tier", variant))?.Attributes?["radius"].AsInt();
        return variantRadius ?? Attributes["radius"].AsInt();
    }

    /// <summary>Решение о размещении для предмета игрока.</summary>
    PlacementDecision Decide(IPlayer byPlayer, ItemStack? stack) =>
        Mod.DecidePlacement(byPlayer, stack, VariantOf(this));

    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
    {
        PlacementDecision? decision = null;
        // Decisions are made only on the server with a player; the client and placements with no
        // player go straight to the base placement.
        if (world.Side == EnumAppSide.Server && byPlayer != null)
        {
            decision = Mod.DecidePlacement(byPlayer, itemstack, VariantOf(this));
            if (decision.Kind == PlacementKind.Refuse)
            {
                failureCode = "notifier-refused";
                Mod.SendRefusal(byPlayer, decision.Refusal);
                return false;
            }
        }

        if (!base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode)) return false;

        // Placement still succeeds when no marker entity is found at the position.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not NotifierBlockEntity entity) return true;

        entity.OwnerUid = byPlayer?.PlayerUID;
        entity.SettlementName = "Название поселения";
        entity.IsSuz = false;
        // радиус и тир берутся из Attributes блока на сервере и клиенте

        entity.MarkDirty(true);

        // The decision is non-null only on the server, so binding happens only there.
        if (decision is { Kind: PlacementKind.Bind })
        {
            Mod.BindPlaced(byPlayer!, entity, decision, this);
            // The swap happens only if binding took effect and the chosen variant differs from the
            // placed block's variant.
            if (entity.IsBound && decision.Variant != VariantOf(this)) entity.ExchangeToVariant(decision.Variant!);
        }
        else if (world.Side == EnumAppSide.Server)
        {
            // Covers server placements that were not a Bind, including those with no player and so
            // no decision.
            Mod.ReportUnboundPlacement(byPlayer, entity);
        }

        return true;
    }

    public override bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
    {
        string? variant = null;
        if (world.Side == EnumAppSide.Server)
        {
            if (byPlayer != null)
            {
                // The active hotbar stack is what the player is placing, and its decision's
                // variant sets the radius used below.
                var decision = Decide(byPlayer, byPlayer.InventoryManager?.ActiveHotbarSlot?.Itemstack);
                if (decision.Kind == PlacementKind.Refuse)
                {
                    failureCode = "notifier-refused";
                    Mod.SendRefusal(byPlayer, decision.Refusal);
                    return false;
                }
                variant = decision.Variant;
            }
        }
        else if (NotifierTiers.IsAutomatedVariant(VariantOf(this)))
        {
            // On the client, automated variants skip the spacing check entirely; other variants
            // check it with their own radius.
            return base.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode);
        }

        int radius = RadiusOf(world, variant);

        var position = blockSel.Position;
        // Each registered marker is tested with its own radius against the candidate's radius, and
        // entries without a position are skipped; Refusal yields null when nothing overlaps.
        var blocked = NotifierSpacing.Refusal(Mod.Registry.GetAll().Exists(entity => entity?.Pos != null && NotifierSpacing.Overlaps(entity.Pos.X, entity.Pos.Z, position.X, position.Z, entity.Radius, radius)));
        if (blocked != null)
        {
            // Only the server sets the failure code and messages the player; the client just
            // refuses.
            if (world.Side == EnumAppSide.Server)
            {
                failureCode = "notifier-too-close";
                Mod.SendRefusal(byPlayer, blocked.Value);
            }
            return false;
        }

        return base.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        var drops = base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier);
        if (world.Side != EnumAppSide.Server || drops == null) return drops;
        if (world.BlockAccessor.GetBlockEntity(pos) is not NotifierBlockEntity entity || !entity.IsBound) return drops;
        // Only stacks of this block type get the settlement Id, and only when the server finds a
        // bound entity and CarriesBinding approves.
        if (!Mod.CarriesBinding(byPlayer, entity)) return drops;

        foreach (var dropped in drops)
            if (dropped?.Collectible is NotifierBlock)
                dropped.Attributes.SetString("settlement_id", entity.SettlementId);

        return drops;
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // Shift-clicks and players without a UID fall through to the default interaction.
        if (byPlayer == null || byPlayer.PlayerUID == null || byPlayer.Entity?.Controls.ShiftKey == true)
            return base.OnBlockInteractStart(world, byPlayer, blockSel);

        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not NotifierBlockEntity entity)
            return base.OnBlockInteractStart(world, byPlayer, blockSel);

        bool isOwner = !string.IsNullOrEmpty(entity.OwnerUid) && byPlayer.PlayerUID == entity.OwnerUid;
        // Permission depends on the binding state, the controlserver privilege and ownership,
        // where an empty OwnerUid never matches.
        if (!NotifierPermissions.MayClaimInteract(entity.IsBound, byPlayer.HasPrivilege(Vintagestory.API.Server.Privilege.controlserver), isOwner))
            return base.OnBlockInteractStart(world, byPlayer, blockSel);

        if (world.Side == EnumAppSide.Server && byPlayer is IServerPlayer player)
            Mod.TryOpenDialog(player, entity);

        // Returns true on both sides so the interaction is consumed, though only the server opens
        // the dialog.
        return true;
    }

    public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling)
    {
        // The default attack action is always prevented; for an unbound marker, a non-owner
        // outside creative mode gets Handled instead before the base call.
        handling = EnumHandHandling.PreventDefaultAction;
        var entity = blockSel?.Block?.GetBlockEntity<NotifierBlockEntity>(blockSel);

        if (entity is not null && byEntity is EntityPlayer { Player: { } plr })
            if (!entity.IsBound && plr.PlayerUID != entity.OwnerUid && plr.WorldData.CurrentGameMode != EnumGameMode.Creative)
                handling = EnumHandHandling.Handled;

        base.OnHeldAttackStart(slot, byEntity, blockSel, entitySel, ref handling);
    }
}
