/*
 * Registers /feed for callers with the controlserver privilege. It fills the target's saturation
 * and, when the hydrateordiedrate mod is enabled, its thirst.
 */
using HydrateOrDiedrate;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace belvarex.Feed;

public class FeedModSystem : ModSystem
{
    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        
        // Регистрация команды /feed
        api.ChatCommands.Create("feed")
            .WithDescription("Восстановить голод и жажду до максимума")
            .RequiresPrivilege(Privilege.controlserver) // Только для администраторов сервера
            .WithArgs(api.ChatCommands.Parsers.OnlinePlayer("player")) // Можно указать ник другого игрока, иначе кормим себя
            .HandleWith(OnFeed);
    }

    private static TextCommandResult OnFeed(TextCommandCallingArgs args)
    {
        // When args[0] isn't a player, the caller is fed instead; a console caller has no Player,
        // so that case ends in the error below.
        var targetPlayer = args[0] as IPlayer ?? args.Caller.Player;
        var entity = targetPlayer?.Entity;
        
        if (entity == null) return TextCommandResult.Error("Игрок не найден.");

        var hunger = entity.GetBehavior<EntityBehaviorHunger>();
        if (hunger != null)
        {
            hunger.Saturation = hunger.MaxSaturation;
        }

        // The thirst behavior comes from that mod, so it is looked up only when the mod is
        // enabled.
        if (entity.Api.ModLoader.IsModEnabled("hydrateordiedrate"))
        {
            var thirst = entity.GetBehavior<EntityBehaviorThirst>();
            if (thirst != null)
            {
                thirst.CurrentThirst = thirst.MaxThirst;
            }
        }
        
        // targetPlayer is non-null here, since its entity was found.
        return TextCommandResult.Success("Голод и жажда восстановлены: " + targetPlayer!.PlayerName);
    }
}
