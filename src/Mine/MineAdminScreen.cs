/*
 * Admin window for the mines: a fixed-size, draggable frame whose body is rebuilt from
 * MineAdminModel each time the model notifies. Packet updates and selection changes therefore
 * redraw it. Closing, by the frame button or otherwise, runs the callback supplied by the owner.
 */
using System;
using belvarex.ShipWidgets;
using Gui;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using OpenTK.Mathematics;
using Vintagestory.API.Client;

namespace belvarex.Mine;

public class MineAdminScreen : GuiBase
{
    private readonly ICoreClientAPI _capi;
    private readonly MineAdminModel _model;
    private readonly Action _onClosed;

    public MineAdminScreen(ICoreClientAPI capi, MineAdminModel model, Action onClosed) : base(capi)
    {
        _capi = capi;
        _model = model;
        _onClosed = onClosed;
    }

    protected override WindowConfig CreateWindowConfig()
    {
        return new WindowConfig
        {
            Size     = new Vector2(1080, 620),
            Draggable = true,
            Resizable = false
        };
    }

    protected override Widget Build()
    {
        return new WindowFrame(
            "Шахты — управление",
            new ListenableBuilder(_model, _ => new MineAdminBody(_capi, _model)),
            () => TryClose(),
            titleBarHeight:  34,
            titleBarColor:   AtlasPalette.MidnightLeather,
            titleBarTextColor: AtlasPalette.BurnishedGold,
            titleFontSize:   16);
    }

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        _onClosed();
    }
}
