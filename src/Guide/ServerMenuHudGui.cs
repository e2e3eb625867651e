/*
 * HUD dialog that hosts the guide button, pins it to the top-left of the screen and passes the
 * open callback straight through to the button widget.
 */
using System;
using Gui;
using Gui.Widgets.Framework;
using OpenTK.Mathematics;
using Vintagestory.API.Client;

namespace belvarex.Guide;

/// <summary>
///     The in-game HUD button: a small scroll in the top-left corner that opens the
///     guide. Non-modal, so the world keeps running behind it.
/// </summary>
public class ServerMenuHudGui(ICoreClientAPI capi, Action onOpen) : GuiBase(capi)
{
    public override EnumDialogType DialogType => EnumDialogType.HUD;
    protected override WindowConfig CreateWindowConfig() => new()
    {
        Draggable = false,
        Resizable = false,
        Clip = false,
        OpaqueHitTest = false
    };

    /// <summary>
    /// The position is set after the shrink-wrap layout pass, fixing the window at 8,8 whatever
    /// size the button measured to.
    /// </summary>
    protected override void OnShrinkWrapLayoutCompleted()
    {
        WindowPos = new Vector2(8, 8);
    }

    protected override Widget Build() => new ServerMenuButton(onOpen);
}
