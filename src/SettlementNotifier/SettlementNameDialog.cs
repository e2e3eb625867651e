/*
 * Client-side screens for settlements: a block dialog to rename a notifier and toggle its IsSuz
 * flag, a transformer that inserts a settlement name label into an existing HUD column, and a
 * top-centred banner that fades and slides in. The dialog copies its constructor arguments into an
 * immutable Form widget. Form's FormState owns the text controller and sends packets on the
 * "settlementnotifier" channel. The label and the banner both listen to a shared
 * SettlementNotifModel, rebuild on each change, and remove their listeners on dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using belvarex.SettlementNotifier;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace belvarex.SettlementNotifier;

/// <summary>
/// Holds the values the dialog opens with; they are read-only and are handed to a new Form on each
/// Build.
/// </summary>
public class SettlementNameDialog : GuiDialogBlockEntityBase
{
    readonly BlockPos _pos;
    readonly string _initialName;
    readonly bool _initialIsSuz;
    readonly bool _canToggleSuz;
    readonly bool _guild;

    public SettlementNameDialog(
        ICoreClientAPI capi,
        BlockPos pos,
        string currentName,
        bool isSuz,
        string ownerUid,
        bool guild = false,
        bool canToggleSuz = false)
        : base(pos, capi)
    {
        _pos = pos;
        _initialName = currentName;
        _initialIsSuz = isSuz;
        _canToggleSuz = canToggleSuz;
        _guild = guild;
    }

    protected override WindowConfig CreateWindowConfig()
    {
        return new WindowConfig
        {
            Size = new Vector2(400, 300)
        };
    }

    protected override Widget Build()
    {
        // TryClose is wrapped in a lambda so the form can close its own window from Save or from
        // the frame's close control.
        return new Form(_pos, capi, _initialName, _initialIsSuz, _canToggleSuz, _guild, () => TryClose());
    }

    /// <summary>
    /// Null means no hotkey toggles this dialog.
    /// </summary>
    public override string? ToggleKeyCombinationCode => null;

    /// <summary>
    /// Immutable configuration read by FormState; anything that changes while the dialog is open
    /// lives in FormState instead.
    /// </summary>
    class Form : StatefulWidget
    {
        public readonly BlockPos Pos;
        public readonly ICoreClientAPI Capi;
        public readonly string InitialName;
        public readonly bool InitialIsSuz;
        public readonly bool CanToggleSuz;
        public readonly bool Guild;
        public readonly Action OnClose;

        public Form(BlockPos pos, ICoreClientAPI capi, string name, bool isSuz, bool canToggleSuz, bool guild, Action onClose)
            : base(null)
        {
            Pos = pos;
            Capi = capi;
            InitialName = name;
            InitialIsSuz = isSuz;
            CanToggleSuz = canToggleSuz;
            Guild = guild;
            OnClose = onClose;
        }

        public override State CreateState() => new FormState();
    }

    class FormState : State<Form>
    {
        /// <summary>
        /// Assigned in InitState, so it is unset before then; it is disposed together with the
        /// state.
        /// </summary>
        TextEditingController _nameCtrl = null!;
        bool _isSuz;

        public override void InitState()
        {
            base.InitState();
            _nameCtrl = new TextEditingController(Widget.InitialName);
            _isSuz = Widget.InitialIsSuz;
        }

        /// <summary>
        /// The flag is sent at once on every toggle, separately from Save, so a toggle is
        /// transmitted even if the dialog is closed without saving.
        /// </summary>
        void OnToggleIsSuz(bool value)
        {
            SetState(() => { _isSuz = value; });
            Widget.Capi.Network.GetChannel("settlementnotifier").SendPacket(new SetSettlementIsSuz { Pos = Widget.Pos, IsSuz = value });
        }

        void OnSave()
        {
            // A blank or whitespace-only name sends nothing but still closes the dialog. Guild
            // notifiers use a different packet type than settlements.
            var name = _nameCtrl.Text.Trim();
            if (!string.IsNullOrEmpty(name))
            {
                var channel = Widget.Capi.Network.GetChannel("settlementnotifier");
                if (Widget.Guild)
                    channel.SendPacket(new SetGuildNotifierName { Pos = Widget.Pos, Name = name });
                else
                    channel.SendPacket(new SetSettlementName { Pos = Widget.Pos, Name = name });
            }
            Widget.OnClose();
        }

        public override Widget Build(BuildContext ctx)
        {
            var children = new List<Widget>
            {
                new TextField(_nameCtrl)
            };

            // The checkbox appears only for non-guild notifiers when the opener allowed toggling;
            // guild forms never show it.
            if (!Widget.Guild && Widget.CanToggleSuz)
            {
                children.Add(new Checkbox(_isSuz, OnToggleIsSuz, "Сюзерен", 24f));
            }

            children.Add(new Button(
                new Text("Сохранить"),
                ButtonVariant.Primary,
                _ => OnSave()));
            var title = Widget.Guild ? "Название гильдии" : "Настройка поселения";
            var content = new Container(new BoxStyle
            {
                Color = Theme.Of(ctx).ColorScheme.Background
            }, new Padding(EdgeInsets.All(16), new Column(12, children: children)));
            // The frame's close control calls the same OnClose as Save, so both paths end in
            // TryClose.
            return new WindowFrame(title, content, Widget.OnClose);
        }

        /// <summary>
        /// Releases the controller created in InitState.
        /// </summary>
        public override void Dispose()
        {
            _nameCtrl.Dispose();
            base.Dispose();
        }
    }
}

/// <summary>
/// Rewrites a Column by inserting the settlement label and a 6-unit gap before its last two
/// children, keeping the column's key, spacing and alignment. Any other widget, or a null model,
/// passes through unchanged.
/// </summary>
public class SettlementHudTransformer : IWidgetTransformer
{
    public SettlementHudTransformer(SettlementNotifModel model)
    {
        Model = model;
    }

    /// <summary>
    /// Settable and nullable: setting it to null turns the transformer into a pass-through without
    /// removing it.
    /// </summary>
    public SettlementNotifModel? Model { get; set; }

    public Widget Transform(Widget widget)
    {
        if (Model is null || widget is not Column column)
            return widget;

        var children = column.Children;
        var key = column.Key;
        var mainAxis = column.MainAxisAlignment;
        var crossAxis = column.CrossAxisAlignment;
        var mainAxisSize = column.MainAxisSize;
        var spacing = column.Spacing;

        // Example: children a, b, c, d become a, b, label, gap, c, d. With fewer than two
        // children, Take gets a negative count and yields nothing while Skip yields everything, so
        // the label and gap land first.
        return new Column(
            spacing: spacing,
            mainAxisAlignment: mainAxis,
            crossAxisAlignment: crossAxis,
            mainAxisSize: mainAxisSize,
            children: children.Take(children.Count - 2)
                .Append(new HudLabel(Model))
                .Append(new SizedBox(height: 6))
                .Concat(children.Skip(children.Count - 2)),
            key: key);
    }

    class HudLabel : StatefulWidget
    {
        public readonly SettlementNotifModel Model;

        public HudLabel(SettlementNotifModel m)
            : base(null)
        {
            Model = m;
        }

        public override State CreateState() => new HudLabelState();
    }

    class HudLabelState : State<HudLabel>
    {
        bool _visible;
        /// <summary>
        /// Set only after a fade-out finishes. Together with a false _visible, it lets Build drop
        /// the label entirely.
        /// </summary>
        bool _animationEnded;
        public override void InitState()
        {
            base.InitState();
            _visible = Widget.Model.HudVisible;
            Widget.Model.AddListener(OnModelChanged);
        }

        void OnModelChanged()
        {
            // Any model change clears the end flag first, so a label that was reduced to an empty
            // box is rebuilt and can fade back in.
            _animationEnded = false;
            SetState(() => _visible = Widget.Model.HudVisible);
        }

        public override Widget Build(BuildContext ctx)
        {
            // Both conditions are needed, because a label that is only hidden must still render so
            // its one-second fade-out can play.
            if (!_visible && _animationEnded)
            {
                return new SizedBox();
            }

            var opacity = _visible ? 1f : 0f;
            var duration = TimeSpan.FromSeconds(1);
            var curve = Curves.EaseInOut;
            // Runs after every fade but acts only after a fade-out, so finishing a fade-in leaves
            // the label built.
            Action onEnd = () =>
            {
                if (!_visible)
                    SetState(() => _animationEnded = true);
            };
            var style = new BoxStyle();
            var scheme = Theme.Of(ctx).ColorScheme;
            style.Color = scheme.SurfaceLow.WithAlpha(0.4f);
            style.CornerRadius = new Vector4(4);
            style.Padding = EdgeInsets.Symmetric(4, 8);
            return new AnimatedOpacity(
                    opacity,
                    duration,
                    curve,
                    onEnd,
                    child: new Container(
                        style,
                        child: new Text(Widget.Model.Name, new TextStyle
                        {
                            FontFamily = "Playfair Display",
                            FontSize = 14,
                            Color = Vector4.One
                        })));
        }

        public override void Dispose()
        {
            // Pairs with AddListener in InitState; without it the disposed state would keep
            // receiving model changes.
            Widget.Model.RemoveListener(OnModelChanged);
            base.Dispose();
        }
    }
}

/// <summary>
/// HUD window fixed at top centre that hosts the banner. It re-pins itself whenever the scaled
/// screen width changes or a shrink-wrap layout completes.
/// </summary>
public class SettlementNotifGui : GuiBase
{
    const float TopMargin = 10f;

    readonly ICoreClientAPI _capi;
    readonly SettlementNotifModel _model;

    /// <summary>
    /// Starts at -1 so the first rendered frame always differs and pins the window.
    /// </summary>
    float _screenWidth = -1f;

    public SettlementNotifGui(ICoreClientAPI capi, SettlementNotifModel model)
        : base(capi)
    {
        _capi = capi;
        _model = model;
    }

    public override EnumDialogType DialogType => EnumDialogType.HUD;

    protected override WindowConfig CreateWindowConfig()
    {
        return new WindowConfig
        {
            Draggable = false,
            Resizable = false,
            Clip = false
        };
    }

    public override void OnRenderGUI(float deltaTime)
    {
        float width = ScreenWidth();
        // Checked on every frame, so a resize or a GUI scale change re-centres the window before
        // it is drawn.
        if (width != _screenWidth)
        {
            _screenWidth = width;
            PinToTopCentre();
        }
        base.OnRenderGUI(deltaTime);
    }

    protected override void OnShrinkWrapLayoutCompleted()
    {
        // The window size is known only after layout, so centring is repeated once shrink-wrap has
        // measured it.
        PinToTopCentre();
    }

    float ScreenWidth()
    {
        var scale = Vintagestory.API.Config.RuntimeEnv.GUIScale;
        // Frame width is in pixels, and dividing by the GUI scale converts it to window units. A
        // scale of zero or below falls back to raw pixels.
        return scale > 0 ? _capi.Render.FrameWidth / scale : _capi.Render.FrameWidth;
    }

    void PinToTopCentre()
    {
        // Example: a 1920-pixel frame at scale 1.5 is 1280 units wide, so a window 520 wide is
        // placed at x 380, 10 units from the top.
        WindowPos = new Vector2(
            (ScreenWidth() / 2) - (WindowSize.X / 2),
            TopMargin
        );
    }

    protected override Widget Build()
    {
        return new NotifBanner(_model);
    }

    class NotifBanner : StatefulWidget
    {
        public readonly SettlementNotifModel Model;

        public NotifBanner(SettlementNotifModel m)
            : base(null)
        {
            Model = m;
        }

        public override State CreateState() => new NotifBannerState();
    }

    class NotifBannerState : State<NotifBanner>
    {
        /// <summary>
        /// _visible drives the fade and _slideActive drives the slide. The slide stays active after
        /// a hide until the fade-out ends, so the banner fades out in its lowered position and only
        /// slides back once it is invisible.
        /// </summary>
        bool _visible;
        bool _slideActive;
        public override void InitState()
        {
            base.InitState();
            Widget.Model.AddListener(OnModelChanged);
        }

        void OnModelChanged()
        {
            SetState(() =>
            {
                _visible = Widget.Model.NotifVisible;
                // Only a show sets the slide; a hide leaves it for the fade's onEnd to clear.
                if (Widget.Model.NotifVisible)
                {
                    _slideActive = true;
                }
            });
        }

        public override Widget Build(BuildContext ctx)
        {
            var m = Widget.Model;

            string texDomain, texPath;

            // TexturePath has three forms. Empty uses the default texture in the belvarex domain.
            // "domain:path" splits at the first colon only, so "a:b/c.png" gives domain a and path
            // b/c.png. A bare path gets the belvarex domain with "textures/" prepended.
            if (string.IsNullOrEmpty(m.TexturePath))
            {
                texDomain = "belvarex";
                texPath = "textures/settlement/1_khutor.png";
            }
            else if (m.TexturePath.Contains(':'))
            {
                var parts = m.TexturePath.Split(':', 2);
                texDomain = parts[0];
                texPath = parts[1];
            }
            else
            {
                texDomain = "belvarex";
                texPath = "textures/" + m.TexturePath;
            }

            // Both images sit in the same 16:9 aspect box with Contain fit, so the IsSuz overlay
            // lines up with the base image.
            var imageChildren = new List<Widget>();
            imageChildren.Add(
                new AspectRatio(
                    child: new Image(
                        texDomain,
                        texPath,
                        BoxFit.Contain
                    ),
                    ratio: 16f/9f
                )
            );
            if(m.IsSuz)
            {
              imageChildren.Add(
                  new AspectRatio(
                      child: new Image(
                          "belvarex",
                          "textures/settlement/suz_full.png",
                          BoxFit.Contain
                      ),
                      ratio: 16f/9f
                  )
              );
            }
            // Insets of 32 left, 32 bottom and 68 right confine the right-aligned, wrapping name
            // to a strip above the banner's lower edge.
            imageChildren.Add(
              new Positioned(
                  left: 32,
                  bottom: 32,
                  right: 68,
                  child: new Text(m.Name, new TextStyle
                  {
                      FontFamily = "Playfair Display",
                      FontSize = 26,
                      Weight = FontWeight.Bold,
                      Align = TextAlignment.Right,
                      SoftWrap = true,
                      Color = new Vector4(0, 0, 0, 0.77f)
                  })
              )
            );
            // The 600 ms fade is shorter than the 800 ms bounce slide, so on a show the banner is
            // fully opaque while it is still settling.
            return new SizedBox(520, 260,
                child: new Center(
                    child: new AnimatedOpacity(
                        opacity: _visible ? 1f : 0f,
                        duration: TimeSpan.FromMilliseconds(600),
                        curve: Curves.EaseInOut,
                        onEnd: () =>
                        {
                            if (!_visible)
                                SetState(() => _slideActive = false);
                        },
                        child: new AnimatedSlide(
                            targetOffset: _slideActive ? new Vector2(0,40) : Vector2.Zero,
                            duration: TimeSpan.FromMilliseconds(800),
                            curve: Curves.BounceOut,
                            child: new Stack(imageChildren))
                    )
                )
            );
        }

        public override void Dispose()
        {
            // Matches the listener added in InitState.
            Widget.Model.RemoveListener(OnModelChanged);
            base.Dispose();
        }
    }
}
