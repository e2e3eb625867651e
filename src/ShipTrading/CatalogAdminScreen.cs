/*
 * Shows the trade catalogue administration window. Its body is rebuilt from the model's current
 * state each time the model notifies a change, and the supplied callback runs after the window
 * closes.
 */
using System;
using OpenTK.Mathematics;
using Gui;
using Gui.Widgets;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace belvarex.ShipTrading;

public class CatalogAdminScreen : GuiBase
{
    private readonly ICoreClientAPI _capi;
    private readonly CatalogAdminModel _model;
    private readonly Action _onClosed;

    public CatalogAdminScreen(ICoreClientAPI capi, CatalogAdminModel model, Action onClosed) : base(capi)
    {
        _capi = capi;
        _model = model;
        _onClosed = onClosed;
    }

    protected override WindowConfig CreateWindowConfig() => new()
    {
        Size = new Vector2(980, 700),
        Draggable = true,
        Resizable = true
    };

    protected override Gui.Widgets.Framework.Widget Build()
    {
        // The builder re-runs on every model notification, so applying a packet redraws the body
        // with the new state.
        var content = new Gui.Widgets.Framework.ListenableBuilder(_model, _ =>
            new CatalogAdminBody(_capi, _model.State));
        return new Gui.Widgets.Basic.WindowFrame(
            Lang.Get("belvarex:shiptrading-catalog-title"), content,
            () => TryClose(), titleBarHeight: 34,
            titleBarColor: belvarex.ShipWidgets.AtlasPalette.MidnightLeather,
            titleBarTextColor: belvarex.ShipWidgets.AtlasPalette.BurnishedGold,
            titleFontSize: 16);
    }

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        // Base closing runs first, then the owner's callback.
        _onClosed();
    }
}
