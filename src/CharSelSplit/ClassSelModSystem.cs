/*
 * Lets a player change character class once, through the vanilla class dialog, after an admin has
 * granted it. The server command arms a boolean flag in the target's watched attributes, whether
 * or not the player is online. The client command checks that flag, or creative mode, before
 * opening the dialog. The chosen code comes back over the network channel, where the server
 * repeats the check, applies the class and removes the flag. The flag is the only state the three
 * paths share, and only the server check decides whether a class is applied.
 */
using System;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace belvarex.CharSelSplit;

// One-time class change around the vanilla class dialog:
//   - `.classsel` opens the class picker, client-side only, gated on creative mode or the
//     WatchedAttributes flag "allowclasselonce".
//   - On confirm the CLIENT sends the chosen class code; the SERVER then, in order: gates (creative OR the
//     flag in the player's own watched attributes), validates the class code, applies it through the
//     vanilla CharacterSystem.setCharacterClass, and REMOVES the flag.
//   - `/classonce <player>` (grantrevoke) sets the flag on a player by last known name, looked up through
//     the server player database, so it also works for a player whose entity is not loaded.
public class ClassSelModSystem : ModSystem
{
    /// <summary>
    /// Both sides must use the same channel name; Start registers it with the packet type so both
    /// handlers can look it up later.
    /// </summary>
    public const string Channel = "lh-classsel";
    /// <summary>
    /// The same key is read by the client gate, read and removed by the server handler, and set by
    /// the grant command.
    /// </summary>
    private const string Flag = "allowclasselonce";

    private ICoreServerAPI? _sapi;
    private ICoreClientAPI? _capi;

    public override void Start(ICoreAPI api)
    {
        // Start runs on both sides before the side-specific start methods, so the channel and
        // message type exist before GetChannel is called on either side.
        api.Network.RegisterChannel(Channel).RegisterMessageType<ClassSelPacket>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        _sapi = api;
        api.Network.GetChannel(Channel)
           .SetMessageHandler<ClassSelPacket>(OnClassSelReceived);

        // Only holders of the grantrevoke privilege can arm the flag, and the Word parser takes a
        // single word, so the target is one name without spaces.
        api.ChatCommands.Create("classonce")
            .WithAlias("co")
            .WithDescription("Grant a player a one-time class change via .classsel")
            .RequiresPrivilege(Privilege.grantrevoke)
            .WithArgs(api.ChatCommands.Parsers.Word("playername"))
            .HandleWith(OnClassOnce);
    }

    public override void StartClientSide(ICoreClientAPI capi)
    {
        _capi = capi;

        capi.ChatCommands.Create("classsel")
            .WithDescription("Change your character class (one-time, if granted)")
            .HandleWith(OnClassSelCmd);
    }

    // Client open gate: creative OR the flag in our own watched attributes.
    private TextCommandResult OnClassSelCmd(TextCommandCallingArgs args)
    {
        IClientPlayer? p = _capi!.World.Player;
        EntityPlayer? entity = p.Entity;
        // With no entity the flag test is false, so only creative mode opens the dialog; a
        // survival player sees the noperm message until /classonce has armed the flag.
        bool openable = p.WorldData.CurrentGameMode == EnumGameMode.Creative
                        || (entity?.WatchedAttributes.GetBool(Flag, false) == true);
        if (!openable)
        {
            return TextCommandResult.Success(Lang.Get("belvarex:classsel-noperm")!);
        }

        // The dialog gets the client's CharacterSystem; the code it sends is handled by
        // OnClassSelReceived on the server.
        new ClassSelDialog(_capi!, _capi!.ModLoader.GetModSystem<CharacterSystem>()).TryOpen();
        return TextCommandResult.Success();
    }

    private void OnClassSelReceived(IServerPlayer player, ClassSelPacket p)
    {
        // A packet without an entity or a class code is dropped silently and the flag is left as
        // it was.
        if (player.Entity == null || string.IsNullOrEmpty(p?.ClassCode)) return;

        SyncedTreeAttribute watched = player.Entity.WatchedAttributes;

        // Gate: creative OR the one-time flag.
        if (player.WorldData.CurrentGameMode != EnumGameMode.Creative
            && watched.GetBool(Flag, false) == false)
        {
            return;
        }

        CharacterSystem sys = _sapi!.ModLoader.GetModSystem<CharacterSystem>();
        // Only codes that CharacterSystem already knows are accepted.
        if (!sys.characterClassesByCode.ContainsKey(p.ClassCode))
        {
            return; // unknown code is ignored, the flag stays armed
        }

        sys.setCharacterClass(player.Entity, p.ClassCode, false);
        // If setCharacterClass throws, this line is never reached, so the flag stays armed and the
        // player can try again.
        watched.RemoveAttribute(Flag); // applied first, flag removed after
    }

    // `/classonce <player>`
    private TextCommandResult OnClassOnce(TextCommandCallingArgs args)
    {
        // The single Word argument is read back as a string; an empty value fails before any
        // database lookup.
        string? target = args.Parsers[0].GetValue() as string;
        if (string.IsNullOrEmpty(target))
        {
            return TextCommandResult.Error("Please specify a player name.");
        }

        // The lookup goes by last known name, and the UID from that record drives every step
        // below.
        IServerPlayerData? pdata = _sapi!.PlayerData.GetPlayerDataByLastKnownName(target);
        if (pdata == null)
        {
            return TextCommandResult.Error($"Player '{target}' not found in server database.");
        }

        // The loaded player's entity first; otherwise the persisted world player data, reached through
        // reflection so a host without GetWorldPlayerData(string) just falls through to the error below.
        IServerPlayer? loaded = _sapi.World.PlayerByUid(pdata.PlayerUID) as IServerPlayer;
        SyncedTreeAttribute? watched = loaded?.Entity?.WatchedAttributes;
        if (watched == null)
        {
            // GetWorldPlayerData(string) is looked up by reflection on the runtime world type; if
            // it is absent, method is null, watched stays null and the command reports the error
            // below.
            MethodInfo? method = _sapi.World.GetType().GetMethod("GetWorldPlayerData", new Type[] { typeof(string) });
            IWorldPlayerData? worldPlayerData = method?.Invoke(_sapi.World, new object[] { pdata.PlayerUID }) as IWorldPlayerData;
            watched = worldPlayerData?.EntityPlayer?.WatchedAttributes;
        }
        if (watched == null)
        {
            return TextCommandResult.Error("Player '" + target + "' has no entity data (must connect at least once).");
        }

        // Setting the flag again changes nothing, so granting twice still allows one change: the
        // first accepted packet removes it.
        watched.SetBool(Flag, true);
        return TextCommandResult.Success("Player '" + target + "' can now change class once via .classsel");
    }
}
