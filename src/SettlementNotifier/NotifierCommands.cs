/*
 * Registers an admin-only "notifier" chat command with info, bind and unbind subcommands. Each
 * handler runs through WithBlock, which finds the notifier block entity the caller is looking at
 * and then passes it to the matching method on the mod. WithBlock refuses callers that are not
 * players. It also needs a selected position that holds a NotifierBlockEntity and a caller within
 * NotifierReach distance of it. If any of these fails, the caller gets a localized error instead.
 * The bind subcommand passes its single word argument on as a string, with no checking here.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace belvarex.SettlementNotifier;

/// Admin-side notifier commands under the "notifier" chat command, gated by the controlserver privilege.
/// Each subcommand acts on the notifier block the admin is looking at.
internal static class NotifierCommands
{
    public static void Register(ICoreServerAPI api, SettlementNotifierMod mod)
    {
        var parsers = api.ChatCommands.Parsers;
        // The privilege requirement sits on the root command, so every subcommand below inherits
        // it.
        api.ChatCommands
            .Create("notifier")
            .WithDescription("Settlement notifier admin tools (look at the block)")
            .RequiresPrivilege(Privilege.controlserver)
            .BeginSubCommand("info")
                .WithDescription("Show the notifier block you are looking at")
                .HandleWith(args => WithBlock(args, mod, (admin, be) => mod.AdminInfo(admin, be)))
            .EndSubCommand()
            .BeginSubCommand("bind")
                .WithDescription("Bind the notifier you are looking at to a settlement id")
                .WithArgs(parsers.Word("settlementId"))
                .HandleWith(args => WithBlock(args, mod, (admin, be) => mod.AdminBind(admin, be, (string)args[0])))
            .EndSubCommand()
            .BeginSubCommand("unbind")
                .WithDescription("Detach the notifier you are looking at from its settlement")
                .HandleWith(args => WithBlock(args, mod, (admin, be) => mod.AdminUnbind(admin, be)))
            .EndSubCommand();
    }

    private static TextCommandResult WithBlock(TextCommandCallingArgs args, SettlementNotifierMod mod,
        Func<IServerPlayer, NotifierBlockEntity, TextCommandResult> action)
    {
        if (args.Caller.Player is not IServerPlayer admin)
        {
            return TextCommandResult.Error("Players only.");
        }
        var selection = admin.CurrentBlockSelection;
        var world = admin.Entity?.World;
        // All three conditions must hold. The null-forgiving on admin.Entity is backed by the
        // earlier world check, since world came from that same entity. The distance runs from the
        // player's position to the selected block position turned into a vector, so 16.0 passes
        // and 16.1 fails.
        if (selection?.Position is { } position && world is not null
            && world.BlockAccessor.GetBlockEntity(position) is NotifierBlockEntity be
            && NotifierReach.InReach(admin.Entity!.Pos.DistanceTo(position.ToVec3d())))
        {
            return action(admin, be);
        }
        // This single message covers no selection, a block that is not a notifier, and a block out
        // of reach, so the caller cannot tell which one failed.
        return TextCommandResult.Error(mod.LocalizedMsg(admin, "notifier-cmd-look-at"));
    }
}
