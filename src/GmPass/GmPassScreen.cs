/*
 * Full-screen blocking dialog for the gate. GmPassScreen sizes its window to the whole frame and
 * refuses ordinary closing while the model is visible and not dismissible; only ForceClose gets
 * past that check. GateBodyState listens to GmPassModel and rebuilds a centred panel for the
 * current mode: enroll, rotate, unlock, locked out, or store unavailable. It clears its text boxes
 * whenever the mode changes. Input is checked locally for length and for a matching repeat before
 * GmPassClient.Submit receives it. When the model switches to Off, the state plays a sound and
 * asks the client to close the screen, once only. GmPassSecretField draws each input box with a
 * hint laid over it while it is empty.
 */
using belvarex.ShipWidgets;
using belvarex.ShipWidgets.Atlas.Widgets;
using Gui;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace belvarex.GmPass
{
    public class GmPassScreen : GuiBase
    {
        private readonly ICoreClientAPI _capi;
        private readonly GmPassClient _client;
        private readonly GmPassModel _model;
        private bool _forceClosed;

        public GmPassScreen(ICoreClientAPI capi, GmPassModel model, GmPassClient client) : base(capi)
        {
            _capi = capi;
            _model = model;
            _client = client;
        }

        protected override WindowConfig CreateWindowConfig()
        {
            // Frame pixels are divided by the UI scale, so once the scale is applied the window
            // spans the whole frame from the origin.
            float scale = GetUiScale();
            return new WindowConfig
            {
                Size = new Vector2(_capi.Render.FrameWidth / scale, _capi.Render.FrameHeight / scale),
                Position = Vector2.Zero,
                Draggable = false,
                Resizable = false,
                Clip = false,
                OpaqueHitTest = true
            };
        }

        /// <summary>
        /// While the gate is visible and not dismissible, it can only be
        /// closed through ForceClose.
        /// </summary>
        public override bool TryClose()
        {
            if (!_forceClosed && _model.Visible && !_model.Dismissible) return false;
            return base.TryClose();
        }

        internal void ForceClose()
        {
            // The flag stays set for the life of this instance, so any later TryClose call on it
            // is also let through.
            _forceClosed = true;
            base.TryClose();
        }

        protected override Widget Build()
        {
            // The widget only carries the API, model and client. All mutable dialog state lives in
            // GateBodyState.
            return new GateBody(_capi, _model, _client);
        }

        private class GateBody : StatefulWidget
        {
            public GateBody(ICoreClientAPI capi, GmPassModel model, GmPassClient client) : base(null)
            {
                Capi = capi;
                Model = model;
                Client = client;
            }

            public ICoreClientAPI Capi { get; }
            public GmPassModel Model { get; }
            public GmPassClient Client { get; }

            public override State CreateState() => new GateBodyState();
        }

        private class GateBodyState : State<GateBody>
        {
            /// <summary>
            /// There is one controller and focus node per box. Unlock uses only _proposed, Enroll
            /// uses _proposed and _repeat, and Rotate uses all three.
            /// </summary>
            private readonly TextEditingController _current = new TextEditingController("");
            private readonly TextEditingController _proposed = new TextEditingController("");
            private readonly TextEditingController _repeat = new TextEditingController("");
            private readonly FocusNode _currentFocus = new FocusNode();
            private readonly FocusNode _proposedFocus = new FocusNode();
            private readonly FocusNode _repeatFocus = new FocusNode();
            private const float PanelWidth = 420f;

            /// <summary>
            /// _builtMode starts at Off, so the first non-Off mode the model reports counts as a
            /// change and clears the boxes. _released makes the close on Off happen only once and
            /// makes Submit ignore input afterwards.
            /// </summary>
            private GmPassMode _builtMode = GmPassMode.Off;
            private string _localError = "";
            private object[] _localErrorArgs;
            private bool _released;
            private bool _focusRequested;

            private GmPassModel Model => Widget.Model;
            private ICoreClientAPI Capi => Widget.Capi;

            public override void InitState()
            {
                base.InitState();
                Model.AddListener(OnModel);
                // Focus is requested through a 150 ms callback rather than directly during
                // InitState.
                Capi.Event.RegisterCallback(_ => RequestFocus(), 150);
            }

            private void RequestFocus()
            {
                if (_focusRequested) return;
                // The flag is set before the element lookup, so if Element or Owner is null at
                // that moment, no further request is made.
                _focusRequested = true;
                // Rotate starts in the current-password box, because it comes first in that
                // layout. Every other mode starts in the new or unlock box.
                FocusNode node = Model.Mode == GmPassMode.Rotate ? _currentFocus : _proposedFocus;
                Element?.Owner?.FocusManager.RequestFocus(node);
            }

            private void OnModel()
            {
                SetState(() =>
                {
                    // This fires only on a change from a built, non-Off mode to Off. It marks the
                    // state released and closes through the client instead of rebuilding the
                    // panel.
                    if (Model.Mode == GmPassMode.Off && _builtMode != GmPassMode.Off && !_released)
                    {
                        _released = true;
                        _builtMode = GmPassMode.Off;
                        Play("ui_hold_commit", 0.35f);
                        Widget.Client.CloseScreen();
                        return;
                    }

                    // Any other mode change drops the local error and empties all three boxes, so
                    // text typed for one prompt never carries over into another.
                    if (_builtMode != Model.Mode)
                    {
                        _builtMode = Model.Mode;
                        _localError = "";
                        _current.Clear();
                        _proposed.Clear();
                        _repeat.Clear();
                    }
                });
            }

            public override Widget Build(BuildContext ctx)
            {
                // A backdrop dimmed to 85% covers the whole window behind the centred panel.
                return new Stack(new[]
                {
                    Full(new Container(new BoxStyle { Color = AtlasPalette.NightDeep.WithAlpha(0.85f) })),
                    Full(new Center(Panel()))
                });
            }

            private static Widget Full(Widget child) => new Positioned(0, 0, 0, 0, child: child);

            private Widget Panel()
            {
                // The panel is built top to bottom: title, lead text, optional status line, input
                // boxes, optional error, then buttons. All of them are stretched to the panel's
                // 420 width.
                GmPassMode mode = Model.Mode;

                var children = new List<Widget>
                {
                    Title(mode),
                    Lead(mode)
                };

                Widget status = Status(mode);
                if (status != null) children.Add(status);

                children.AddRange(Fields(mode));

                Widget error = ErrorText();
                if (error != null) children.Add(error);

                children.Add(Actions(mode));

                Widget card = new Container(
                    new BoxStyle
                    {
                        Gradient = AtlasUi.PanelFace(false),
                        CornerRadius = new Vector4(6f),
                        BorderThickness = 1f,
                        BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.35f),
                        BoxShadows = AtlasUi.RestShadow,
                        Padding = EdgeInsets.All(24f)
                    },
                    new Column(12f, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, children));

                return new SizedBox(width: PanelWidth, child: card);
            }

            private Widget Title(GmPassMode mode)
            {
                // StoreUnavailable overrides every mode for the title, as it also does for the
                // lead text below.
                string key = Model.StoreUnavailable ? "belvarex:gmpass-title-store"
                    : mode == GmPassMode.Enroll ? "belvarex:gmpass-title-enroll"
                    : mode == GmPassMode.Rotate ? "belvarex:gmpass-title-rotate"
                    : mode == GmPassMode.LockedOut ? "belvarex:gmpass-title-locked"
                    : "belvarex:gmpass-title-unlock";

                return new Text(Lang.Get(key),
                    AtlasUi.Headline with { Align = TextAlignment.Center, Color = AtlasPalette.Vellum });
            }

            private Widget Lead(GmPassMode mode)
            {
                string key = Model.StoreUnavailable ? "belvarex:gmpass-sub-store"
                    : mode == GmPassMode.Enroll ? "belvarex:gmpass-sub-enroll"
                    : mode == GmPassMode.Rotate ? "belvarex:gmpass-sub-rotate"
                    : mode == GmPassMode.LockedOut ? "belvarex:gmpass-sub-locked"
                    : "belvarex:gmpass-sub-unlock";

                return new Text(Lang.Get(key),
                    AtlasUi.Body with
                    {
                        Align = TextAlignment.Center, SoftWrap = true, MaxLines = 4,
                        Color = AtlasPalette.VellumMuted
                    });
            }

            private Widget Status(GmPassMode mode)
            {
                string text;
                Vector4 color;

                if (Model.StoreUnavailable)
                {
                    text = Lang.Get("belvarex:gmpass-status-store");
                    color = AtlasPalette.SignalRed;
                }
                else if (mode == GmPassMode.LockedOut)
                {
                    // The minute count comes from the model. The rules compute it by rounding up,
                    // so a lockout with part of a minute left still shows 1.
                    text = Lang.Get("belvarex:gmpass-status-locked", Model.LockedMinutesLeft);
                    color = AtlasPalette.SignalRed;
                }
                else if (mode == GmPassMode.Unlock)
                {
                    text = Lang.Get("belvarex:gmpass-status-attempts", Model.AttemptsLeft);
                    // Two or fewer attempts left switches the line to bright gold: with 2 left it
                    // is gold, with 3 it stays muted.
                    color = Model.AttemptsLeft <= 2 ? AtlasPalette.GoldBright : AtlasPalette.VellumMuted;
                }
                else
                {
                    return null;
                }

                return new Text(text, AtlasUi.Caption with { Color = color, Align = TextAlignment.Center });
            }

            private List<Widget> Fields(GmPassMode mode)
            {
                var fields = new List<Widget>();
                // A locked account or an unreachable store gets no input boxes. For the same
                // conditions, Actions leaves out the submit button.
                if (mode == GmPassMode.LockedOut || Model.StoreUnavailable) return fields;

                if (mode == GmPassMode.Rotate)
                {
                    fields.Add(Field(_current, _currentFocus, "belvarex:gmpass-field-current"));
                }

                // The same _proposed box serves as the unlock password and as the new password,
                // and only its hint changes.
                fields.Add(Field(_proposed, _proposedFocus,
                    mode == GmPassMode.Unlock ? "belvarex:gmpass-field-password" : "belvarex:gmpass-field-new"));

                if (mode != GmPassMode.Unlock)
                {
                    fields.Add(Field(_repeat, _repeatFocus, "belvarex:gmpass-field-repeat"));
                }

                return fields;
            }

            private Widget Field(TextEditingController controller, FocusNode node, string hintKey)
            {
                // Typing clears any local error, and pressing submit in any box runs the full
                // Submit check.
                return new GmPassSecretField(controller, Lang.Get(hintKey), node,
                    onChanged: () => SetState(() => _localError = ""),
                    onSubmitted: _ => Submit());
            }

            private Widget ErrorText()
            {
                // A local error takes priority over the model's ErrorKey. Only local errors carry
                // format arguments, such as the minimum length. Both kinds of key get the
                // "belvarex:" prefix here.
                bool local = !string.IsNullOrEmpty(_localError);
                string key = local ? _localError : Model.ErrorKey;
                if (string.IsNullOrEmpty(key)) return null;

                string text = local ? Lang.Get("belvarex:" + key, _localErrorArgs) : Lang.Get("belvarex:" + key);
                return new Text(text,
                    AtlasUi.Body with
                    {
                        Align = TextAlignment.Center, SoftWrap = true, MaxLines = 3,
                        Color = AtlasPalette.SignalRed
                    });
            }

            private Widget Actions(GmPassMode mode)
            {
                var buttons = new List<Widget>();

                // A dismissible gate offers Cancel. Otherwise the only way out is Disconnect,
                // styled as a danger action.
                buttons.Add(Model.Dismissible
                    ? new AtlasActionButton(Lang.Get("belvarex:gmpass-action-cancel"), Cancel,
                        emphasis: ActionEmphasis.Ghost)
                    : new AtlasActionButton(Lang.Get("belvarex:gmpass-action-disconnect"), Disconnect,
                        emphasis: ActionEmphasis.Danger));

                if (mode != GmPassMode.LockedOut && !Model.StoreUnavailable)
                {
                    string key = mode == GmPassMode.Enroll ? "belvarex:gmpass-submit-enroll"
                        : mode == GmPassMode.Rotate ? "belvarex:gmpass-submit-rotate"
                        : "belvarex:gmpass-submit-unlock";

                    buttons.Add(new AtlasActionButton(Lang.Get(key), Submit,
                        emphasis: ActionEmphasis.Primary));
                }

                return new Row(0f, MainAxisAlignment.End, CrossAxisAlignment.Center, MainAxisSize.Max, buttons);
            }

            private void Cancel()
            {
                // The rotation is cancelled before the screen is closed, so the client stops the
                // password change as the dialog goes away.
                Widget.Client.CancelRotation();
                Widget.Client.CloseScreen();
            }

            private void Disconnect()
            {
                Widget.Client.RequestDisconnect();
            }

            private void Submit()
            {
                GmPassMode mode = Model.Mode;
                // Submit is a no-op when locked out, when the store is unavailable, or after the
                // screen has been released. The last case also covers the submit action of a box
                // firing during close.
                if (mode == GmPassMode.LockedOut || Model.StoreUnavailable || _released) return;

                string proposed = _proposed.Text;
                string repeat = _repeat.Text;
                string current = _current.Text;

                if (mode == GmPassMode.Unlock)
                {
                    // Unlock only rejects empty input; the server judges the password itself. New
                    // passwords must meet the model's length bounds. For example, with a minimum
                    // of 8, "abc" fails with gmpass-err-short and the argument 8.
                    if (proposed.Length == 0) { Fail("gmpass-err-empty"); return; }
                }
                else
                {
                    if (proposed.Length < Model.MinPasswordLength) { Fail("gmpass-err-short", Model.MinPasswordLength); return; }
                    if (proposed.Length > Model.MaxPasswordLength) { Fail("gmpass-err-long", Model.MaxPasswordLength); return; }
                    // The repeat must match exactly, including case. In Rotate, the current
                    // password is checked only after the new one passes.
                    if (!string.Equals(proposed, repeat, StringComparison.Ordinal)) { Fail("gmpass-err-mismatch"); return; }
                    if (mode == GmPassMode.Rotate && current.Length == 0) { Fail("gmpass-err-empty"); return; }
                }

                _localError = "";
                // The current password is sent only when rotating, and null otherwise.
                string currentToSend = mode == GmPassMode.Rotate ? current : null;

                // All three boxes are emptied before the client call, so the typed text does not
                // stay in the controllers once it has been handed off.
                _current.Clear();
                _proposed.Clear();
                _repeat.Clear();

                Play("ui_button_click", 0.3f);
                Widget.Client.Submit(proposed, currentToSend);
            }

            private void Fail(string key, params object[] args)
            {
                _localError = key;
                _localErrorArgs = args;
                Play("ui_error", 0.25f);
                // SetState with an empty action is used only to trigger a rebuild, so the new
                // error text appears.
                SetState(() => { });
            }

            private void Play(string name, float volume)
            {
                // Sounds are looked up as sounds/<name>.ogg in the belvarex asset domain, and none
                // of them loop.
                Capi.Gui.PlaySound(new AssetLocation("belvarex", "sounds/" + name + ".ogg"), false, volume);
            }

            public override void Dispose()
            {
                // The model listener is removed so that the model does not call OnModel on a
                // disposed state.
                Model.RemoveListener(OnModel);
                _current.Dispose();
                _proposed.Dispose();
                _repeat.Dispose();
                base.Dispose();
            }
        }
    }

    /// <summary>
    /// A single password box drawn in the atlas palette, with the hint
    /// shown over the content area while the box is empty.
    /// </summary>
    internal class GmPassSecretField : StatefulWidget
    {
        internal const float FieldHeight = 40f;
        /// <summary>
        /// Horizontal padding on both sides of the hint text inside the box.
        /// </summary>
        private const float TextInset = 11f;

        public GmPassSecretField(TextEditingController controller, string hint, FocusNode focusNode,
            Action onChanged, Action<string> onSubmitted) : base(null)
        {
            Controller = controller;
            Hint = hint;
            FocusNode = focusNode;
            OnChanged = onChanged;
            OnSubmitted = onSubmitted;
        }

        public TextEditingController Controller { get; }
        public string Hint { get; }
        public FocusNode FocusNode { get; }
        public Action OnChanged { get; }
        public Action<string> OnSubmitted { get; }

        public override State CreateState() => new GmPassSecretFieldState();
        private class GmPassSecretFieldState : State<GmPassSecretField>
        {
            private static TextStyle Face => AtlasUi.Body with
            {
                FontSize = 15f, Boldness = 0f, SoftWrap = false, MaxLines = 1, Overflow = TextOverflow.Ellipsis
            };

            public override void InitState()
            {
                base.InitState();
                // Listening to the controller makes the field rebuild as text changes, so the hint
                // appears and disappears with an empty box.
                Widget.Controller.AddListener(OnText);
            }

            public override void Dispose()
            {
                Widget.Controller.RemoveListener(OnText);
                base.Dispose();
            }

            private void OnText()
            {
                SetState(() => { });
            }

            public override Widget Build(BuildContext context)
            {
                var children = new List<Widget>();

                // The hint uses the field's own text style.
                children.Add(new Positioned(0, 0, 0, 0,
                    child: new TextField(
                        Widget.Controller,
                        Widget.FocusNode,
                        new TextFieldStyle
                        {
                            Height = FieldHeight,
                            FillColor = AtlasPalette.NightDeep,
                            HoverFillColor = AtlasPalette.NightDeep,
                            FocusFillColor = AtlasPalette.NightDeep,
                            CornerRadius = new Vector4(4f),
                            BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.35f),
                            HoverBorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.6f),
                            FocusBorderColor = AtlasPalette.BurnishedGold,
                            SelectionColor = AtlasPalette.BurnishedGold.WithAlpha(0.35f),
                            CursorColor = AtlasPalette.Vellum,
                            TextStyle = Face with { Color = AtlasPalette.Vellum.WithAlpha(0f) }
                        },
                        Widget.OnSubmitted,
                        _ => Widget.OnChanged())));

                // Over the TextField, whose own text is transparent, lies the hint while the box is
                // empty and one star per character otherwise. IgnorePointer lets clicks on it reach
                // the field below.
                int typed = Widget.Controller.Text.Length;
                children.Add(new IgnorePointer(true,
                    new Positioned(0, 0, 0, 0,
                        child: new Padding(EdgeInsets.Only(TextInset, 0, TextInset, 0),
                            child: new Align(Alignment.CenterLeft,
                                new Text(typed == 0 ? Widget.Hint : new string('*', typed),
                                    Face with { Color = typed == 0 ? AtlasPalette.VellumMuted : AtlasPalette.Vellum }))))));

                // The fixed 40 height gives the Stack its size, and both Positioned layers fill
                // it.
                return new SizedBox(height: FieldHeight, child: new Stack(children));
            }
        }
    }
}
