/*
 * Placing this block records the placer as its owner. Using it lets a player who passes
 * GuildPermissions.CanEdit (owner, admin or creative mode) open the guild dialog on the server.
 * Sneaking, a missing player or block entity, or a failed permission check leave the interaction
 * to the base Block behaviour.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace belvarex.SettlementNotifier {
    /// <summary>
    /// Блок гильдии. Владелец, администратор или игрок в творческом режиме
    /// открывает диалог гильдии через SettlementNotifierMod.TryOpenGuildDialog.
    /// </summary>
    public class GuildNotifierBlock : Block {
        private SettlementNotifierMod Mod => api.ModLoader.GetModSystem<SettlementNotifierMod>();

        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack,
            BlockSelection blockSel, ref string failureCode) {
            // If base placement fails, the block entity is not touched and false is returned.
            if (!base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode)) {
                return false;
            }
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is GuildNotifierBlockEntity blockEntity) {
                blockEntity.OwnerUid = byPlayer?.PlayerUID;
                if (world.Side == EnumAppSide.Server && byPlayer is IServerPlayer sp) {
                    // The localized name is set only on the server, from the placer's language.
                    // MarkDirty then sends the updated entity to clients with a redraw.
                    blockEntity.Name = Lang.GetL(sp.LanguageCode, "belvarex:block-guild-notifier");
                }
                blockEntity.MarkDirty(redrawOnClient: true);
            }
            return true;
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) {
            if (byPlayer is null || byPlayer.PlayerUID is null || byPlayer.Entity?.Controls.ShiftKey == true) {
                return base.OnBlockInteractStart(world, byPlayer!, blockSel);
            }
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not GuildNotifierBlockEntity blockEntity) {
                return base.OnBlockInteractStart(world, byPlayer, blockSel);
            }
            var admin = byPlayer.HasPrivilege(Privilege.controlserver);
            // isOwner is false whenever no owner is recorded, even if the player's uid were also
            // empty.
            var isOwner = !string.IsNullOrEmpty(blockEntity.OwnerUid) && byPlayer.PlayerUID == blockEntity.OwnerUid;
            if (!GuildPermissions.CanEdit(admin, byPlayer.WorldData?.CurrentGameMode == EnumGameMode.Creative, isOwner)) {
                return base.OnBlockInteractStart(world, byPlayer, blockSel);
            }
            if (world.Side == EnumAppSide.Server && byPlayer is IServerPlayer sp) {
                Mod.TryOpenGuildDialog(sp, blockEntity);
            }
            // Returns true on both sides once permitted, so the client treats the interaction as
            // handled, while only the server opens the dialog.
            return true;
        }

        public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
            EntitySelection entitySel, ref EnumHandHandling handling) {
            // Starts as PreventDefault. For a player who is not the owner, not in creative mode
            // and lacks controlserver, it is changed to Handled before the base call.
            handling = EnumHandHandling.PreventDefault;
            if (blockSel?.Block?.GetBlockEntity<GuildNotifierBlockEntity>(blockSel) is not GuildNotifierBlockEntity blockEntity ||
                byEntity is not EntityPlayer entityPlayer) {
                base.OnHeldAttackStart(slot, byEntity, blockSel!, entitySel, ref handling);
                return;
            }
            IPlayer player = entityPlayer.Player;
            if (player.PlayerUID != blockEntity.OwnerUid
                && player.WorldData.CurrentGameMode != EnumGameMode.Creative
                && !player.HasPrivilege(Privilege.controlserver)) {
                handling = EnumHandHandling.Handled;
            }
            base.OnHeldAttackStart(slot, byEntity, blockSel, entitySel, ref handling);
        }
    }
}
