/*
 * Defines the skin selection window: a fixed 520×600, draggable, non-resizable frame whose title
 * comes from the language file and whose dark, padded body hosts a SkinList bound to the shared
 * mod system.
 */
using Gui;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace belvarex.Skins;

public class SkinScreen : GuiBase
{
    readonly SkinModSystem _system;

    public SkinScreen(ICoreClientAPI capi, SkinModSystem system) : base(capi)
    {
        _system = system;
    }

    protected override WindowConfig CreateWindowConfig()
    {
        return new WindowConfig
        {
            Size = new Vector2(520, 600),
            Draggable = true,
            Resizable = false,
        };
    }

    protected override Widget Build()
    {
        string title = Lang.Get("belvarex:skins-title");
        var body = new Container(
            new BoxStyle
            {
                Color = new Vector4(0.08f, 0.09f, 0.11f, 0.97f),
                Padding = Gui.Rendering.EdgeInsets.All(12),
            },
            new SkinList(capi, _system));

        // The frame's close button routes through TryClose, so the window's normal close handling
        // runs.
        return new WindowFrame(title, body, () => TryClose());
    }
}
