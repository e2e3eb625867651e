/*
 * Lets operators send one online player a centred on-screen message. Both sides register the same
 * network channel. The server's adminmsg command finds the player and sends the packet; the client
 * hands it to a shared model that the always-open GUI follows. Five seconds after each message the
 * close button appears, and Escape then hides the message unless another dialog should take the
 * key.
 */
using System;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace belvarex.AdminMessage;

/// <summary>
/// All public fields are serialized implicitly; Message is the only one.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class AdminMessagePacket
{
    public string Message = null!;
}

public class AdminMessageModSystem : ModSystem
{
    private const string Channel = "belvarex-adminmessage";
    private AdminMessageModel _model = null!;
    private ICoreClientAPI? _capi;

    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        // Registered in Start so client and server both know the packet type on the same channel
        // name before any send.
        api.Network.RegisterChannel(Channel).RegisterMessageType<AdminMessagePacket>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        api.ChatCommands.Create("adminmsg")
            .WithDescription("Show a centered message to an online player")
            .RequiresPrivilege(Privilege.controlserver)
            .WithArgs(api.ChatCommands.Parsers.Word("player"), api.ChatCommands.Parsers.All("message"))
            .HandleWith(args => SendMessage(api, args));
    }

    private static TextCommandResult SendMessage(ICoreServerAPI api, TextCommandCallingArgs args)
    {
        string playerName = args.Parsers[0].GetValue() as string ?? "";
        string message = args.Parsers[1].GetValue() as string ?? "";
        // Blank or whitespace-only messages are rejected before any player lookup.
        if (string.IsNullOrWhiteSpace(message)) return TextCommandResult.Error("Specify a message.");
        // Player names are compared case-insensitively, and the first online match wins.
        IServerPlayer? target = api.World.AllOnlinePlayers.OfType<IServerPlayer>()
            .FirstOrDefault(player => string.Equals(player.PlayerName, playerName, StringComparison.OrdinalIgnoreCase));
        if (target == null) return TextCommandResult.Error($"Online player '{playerName}' was not found.");
        // The packet goes only to the target player's client.
        api.Network.GetChannel(Channel).SendPacket(new AdminMessagePacket { Message = message }, target);
        return TextCommandResult.Success($"Message sent to {target.PlayerName}.");
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        base.StartClientSide(api);
        _model = new AdminMessageModel();
        // The GUI is opened once at startup; what it shows then follows the model.
        new AdminMessageGui(api, _model).TryOpen();
        _capi = api;
        api.Event.KeyDown += OnKeyDown;
        api.Network.GetChannel(Channel).SetMessageHandler<AdminMessagePacket>(packet =>
        {
            _model.Show(packet.Message);
            // The version is captured right after Show, so the delayed callback refers to this
            // message. A newer message within 5000 ms raises the version, and this callback then
            // does nothing.
            long version = _model.Version;
            api.Event.RegisterCallback(_ => _model.ShowCloseButton(version), 5000);
        });
    }

    private void OnKeyDown(KeyEvent args)
    {
        if (args.Handled || args.KeyCode != (int)GlKeys.Escape) return;
        if (!_model.Visible || !_model.CloseVisible) return;
        // Escape is left to any open dialog-type window or any window taking keyboard input, so
        // that window is served first.
        if (_capi!.OpenedGuis.OfType<GuiDialog>().Any(gui => gui.DialogType == EnumDialogType.Dialog || gui.ShouldReceiveKeyboardEvents())) return;
        _model.Hide();
        args.Handled = true;
    }

    public override void Dispose()
    {
        // The key handler is only attached on the client, so only that side unsubscribes.
        if (_capi != null) _capi.Event.KeyDown -= OnKeyDown;
        _model?.Dispose();
        base.Dispose();
    }
}
