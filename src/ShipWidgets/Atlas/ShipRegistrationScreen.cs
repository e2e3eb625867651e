/*
 * Shows a fixed-size first-launch window where the player names their first ship and registers it.
 * ShipRegistrationScreen only sets up the window and its frame. The nested RegistrationForm and
 * its state own the name controller, rebuild on every keystroke, and enable the launch action only
 * for a non-blank name. Roll fills the field from a comma-separated name list in the localization
 * file. Launch passes the trimmed name to NetworkAtlasActions.RegisterShip and then runs the
 * callback that closes the window.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using OpenTK.Mathematics;
using belvarex.ShipTrading;
using belvarex.ShipWidgets.Atlas.Widgets;
using Container = Gui.Widgets.Basic.Container;
using Gui;
using Gui.Core.Layout;
using Gui.Rendering;
using SkiaSharp;
using Gui.Widgets.Basic;
using static Gui.Rendering.SkiaExtensions;
using Gui.Widgets.Events;
using Gui.Rendering.Text;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;

namespace belvarex.ShipWidgets.Atlas;

/// First launch: name the ship before anything else happens. Roll picks a candidate from the
/// localization file and tries not to repeat what's already typed.
public class ShipRegistrationScreen : GuiBase
{
    /// <summary>
    /// Kept only so it can be handed to the form, which needs it to build the network call on
    /// launch.
    /// </summary>
    readonly ICoreClientAPI _capi;

    public ShipRegistrationScreen(ICoreClientAPI capi) : base(capi)
    {
        _capi = capi;
    }

    /// <summary>
    /// A 460 by 316 window that cannot be resized and is dragged by a 40-pixel strip along its top.
    /// </summary>
    protected override WindowConfig CreateWindowConfig() => new()
    {
        Size = new Vector2(460, 316),
        Draggable = true,
        Resizable = false,
        DragHandleHeight = 40f,
    };

    protected override Widget Build()
    {
        // The frame's close button and the form's onLaunched callback both call TryClose, so a
        // launch closes the window the same way closing it by hand does.
        return new AtlasWindowFrame(Lang.Get("belvarex:shiptrading-gui-register-title"), () => TryClose(), new Container(
            new BoxStyle { Color = AtlasPalette.NightBase },
            new Padding(
                EdgeInsets.All(16),
                new RegistrationForm(_capi, onLaunched: () => TryClose()))));
    }

    /// Everything the player can do on the page: roll, type, launch.
    class RegistrationForm : StatefulWidget
    {
        readonly ICoreClientAPI _capi;
        readonly Action _onLaunched;

        public RegistrationForm(ICoreClientAPI capi, Action onLaunched) : base(null)
        {
            _capi = capi;
            _onLaunched = onLaunched;
        }

        public override State CreateState() => new RegistrationFormState();

        class RegistrationFormState : State<RegistrationForm>
        {
            /// <summary>Owns the name field's text; released when the state is disposed.</summary>
            TextEditingController _nameCtrl = null!;

            readonly Random _random = new();

            public override void InitState()
            {
                base.InitState();
                // Build and Roll both read this controller, so they rely on InitState having run
                // first. Dispose below releases it.
                _nameCtrl = new TextEditingController("");
            }

            public override void Dispose()
            {
                _nameCtrl.Dispose();
                base.Dispose();
            }

            public override Widget Build(BuildContext context)
            {
                // Whitespace-only text trims to empty and so counts as unnamed: the flavor line
                // shows the empty text, and the launch action is disabled with the name hint.
                var typed = _nameCtrl.Text.Trim();
                var named = typed.Length > 0;

                return new Column(
                    8,
                    MainAxisAlignment.Center,
                    CrossAxisAlignment.Stretch,
                    MainAxisSize.Max,
                    new List<Widget>
                    {
                        BuildLabel(),
                        BuildNameField(),
                        BuildFlavor(typed),
                        new Row(
                            0,
                            MainAxisAlignment.Center,
                            CrossAxisAlignment.Start,
                            MainAxisSize.Min,
                            new Widget[]
                            {
                                new AtlasInkLine(Lang.Get("belvarex:shiptrading-gui-register-roll"), Roll),
                            }),
                        new AtlasHoldAction(
                            Lang.Get("belvarex:shiptrading-gui-fleet-register"),
                            Launch,
                            named,
                            ActionEmphasis.Primary,
                            named ? null : Lang.Get("belvarex:shiptrading-gui-fleet-name-hint")),
                    });
            }

            /// <summary>
            /// Two Expanded hairlines take up the spare width on both sides, which keeps the icon
            /// and the label centred between them.
            /// </summary>
            static Widget BuildLabel() => new Row(
                spacing: 8,
                mainAxisAlignment: MainAxisAlignment.Start,
                crossAxisAlignment: CrossAxisAlignment.Center,
                mainAxisSize: MainAxisSize.Min,
                children: new Widget[]
                {
                    new Expanded(Hairline()),
                    new Icon("belvarex", "textures/icons/anchor.svg", 14f, AtlasPalette.BurnishedGold),
                    new Text(
                        Lang.Get("belvarex:shiptrading-gui-register-name-label"),
                        AtlasUi.Label with { Color = AtlasPalette.VellumMuted }),
                    new Expanded(Hairline()),
                });

            /// <summary>
            /// A one-pixel gold rule at quarter opacity.
            /// </summary>
            static Widget Hairline() => new Container(
                new BoxStyle
                {
                    Height = 1,
                    Color = AtlasPalette.BurnishedGold.WithAlpha(0.25f),
                });

            Widget BuildNameField()
            {
                // The empty SetState in onChanged only forces a rebuild. On every keystroke, Build
                // then recomputes the trimmed name, the flavor line and whether launch is enabled.
                return new TextField(
                    _nameCtrl,
                    null,
                    new TextFieldStyle
                    {
                        Height = 64,
                        FillColor = AtlasPalette.NightDeep,
                        CornerRadius = new Vector4(4),
                        BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.35f),
                        HoverBorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.6f),
                        FocusBorderColor = AtlasPalette.BurnishedGold,
                        SelectionColor = AtlasPalette.BurnishedGold.WithAlpha(0.35f),
                        CursorColor = AtlasPalette.BurnishedGold,
                        TextStyle = AtlasUi.Display,
                    },
                    onChanged: _ => SetState(() => { }));
            }

            /// <summary>
            /// The trimmed name fills the named-flavor string. An empty name switches to the
            /// empty-flavor text in a muted colour.
            /// </summary>
            static Widget BuildFlavor(string name) => new Row(
                mainAxisAlignment: MainAxisAlignment.Center,
                crossAxisAlignment: CrossAxisAlignment.Start,
                mainAxisSize: MainAxisSize.Min,
                children: new Widget[]
                {
                    new Text(
                        name.Length == 0
                            ? Lang.Get("belvarex:shiptrading-gui-register-empty-flavor")
                            : Lang.Get("belvarex:shiptrading-gui-register-named-flavor", name),
                        AtlasUi.Caption with
                        {
                            Color = name.Length == 0 ? AtlasPalette.VellumMuted : AtlasPalette.Vellum,
                        }),
                });

            void Roll()
            {
                var candidates = new List<string>();
                // Splits the localized list on commas, trims each piece and drops blanks, so "A,
                // ,B" gives two candidates. An empty or all-blank list returns early and leaves
                // the field unchanged.
                foreach (var raw in Lang.Get("belvarex:shiptrading-gui-register-names").Split(','))
                {
                    var cleaned = raw.Trim();
                    if (cleaned.Length > 0)
                        candidates.Add(cleaned);
                }
                if (candidates.Count == 0) return;

                var current = _nameCtrl.Text.Trim();
                // There are at most five draws in all, and the last one is kept even if it still
                // matches. With two candidates and the current name among them, each draw repeats
                // it with a chance of one half, so all five repeat it one time in 32.
                var pick = candidates[_random.Next(candidates.Count)];
                // A few tries to avoid an immediate no-op roll when the catalog has more than
                // one entry; with a single entry we just accept it.
                for (var i = 0; i < 4 && pick == current && candidates.Count > 1; i++)
                    pick = candidates[_random.Next(candidates.Count)];
                // Setting the text inside SetState rebuilds the field, the flavor line and the
                // launch state with the rolled name.
                SetState(() => _nameCtrl.Text = pick);
            }

            void Launch()
            {
                var name = _nameCtrl.Text.Trim();
                // Launch checks the trimmed name itself rather than relying only on the disabled
                // action.
                if (name.Length == 0) return;
                // The state reaches the widget's capi and callback through Widget. The window
                // closes as soon as RegisterShip returns.
                new NetworkAtlasActions(Widget._capi).RegisterShip(name);
                Widget._onLaunched();
            }
        }
    }
}
