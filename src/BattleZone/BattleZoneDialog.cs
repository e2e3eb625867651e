/*
 * Client-side editor for one battle zone block: five text fields for radii, delay, duration and
 * damage, plus buttons that send start, pause and reset commands. The fields are filled once from
 * the shared BattleZoneState. After that a ZoneWatch polls the state every half second and
 * triggers a rebuild, so the title tracks phase and radius. Saving parses and range-checks every
 * field locally and sends a BattleZoneConfig over the mod channel only when all pass; otherwise a
 * red line names the bad fields. The zone itself is changed only by the server's handling of the
 * sent packets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Gui;
using belvarex.ShipWidgets;
using belvarex.ShipWidgets.Atlas.Widgets;
using Gui.Rendering;
using Gui.Widgets.Basic;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using Vintagestory.API.Client;

namespace belvarex.BattleZone;

public class BattleZoneDialog : GuiDialogBlockEntityBase
{
    /// <summary>
    /// Same instance the form and its watcher read; this class never writes to it.
    /// </summary>
    private BattleZoneState state;

    public BattleZoneDialog(ICoreClientAPI capi, Vintagestory.API.MathTools.BlockPos pos, BattleZoneState state) : base(pos, capi)
    {
        this.state = state;
    }

    protected override WindowConfig CreateWindowConfig() => new WindowConfig { Size = new Vector2(420, 620) };

    /// <summary>
    /// The close callback routes the frame's close button through TryClose, so the whole dialog
    /// closes.
    /// </summary>
    protected override Widget Build() =>
        new Form(BlockEntityPos, capi, state, () => TryClose());

    /// <summary>
    /// Immutable widget carrying what FormState needs; inside FormState it is reached as Widget.
    /// </summary>
    private sealed class Form : StatefulWidget
    {
        public readonly Vintagestory.API.MathTools.BlockPos Pos;
        public readonly ICoreClientAPI Capi;
        public readonly BattleZoneState State;
        public readonly Action OnClose;

        public Form(Vintagestory.API.MathTools.BlockPos pos, ICoreClientAPI capi, BattleZoneState state, Action onClose) : base(null)
        {
            Pos = pos; Capi = capi; State = state; OnClose = onClose;
        }

        public override Gui.Widgets.Framework.State CreateState() => new FormState();
    }

    /// <summary>
    /// Polls the bound zone's phase and radius and notifies listeners when either changes.
    /// </summary>
    private sealed class ZoneWatch : ChangeNotifier
    {
        private readonly ICoreClientAPI _capi;
        private readonly BattleZoneState _state;
        private readonly long _listenerId;
        private BattleZonePhase _phase;
        private float _radius;

        public ZoneWatch(ICoreClientAPI capi, BattleZoneState state)
        {
            _capi = capi;
            _state = state;
            _phase = state.Phase;
            _radius = state.CurrentRadius;
            // Polls every 500 ms. The id is kept so Dispose can unregister the listener, which
            // would otherwise keep firing after the dialog is gone.
            _listenerId = capi.Event.RegisterGameTickListener(_ => Poll(), 500);
        }

        private void Poll()
        {
            // Exact float comparison is intended: any change in the radius, however small, counts
            // and triggers a rebuild.
            if (_state.Phase == _phase && _state.CurrentRadius == _radius) return;
            _phase = _state.Phase;
            _radius = _state.CurrentRadius;
            NotifyListeners();
        }

        public override void Dispose()
        {
            _capi.Event.UnregisterGameTickListener(_listenerId);
            base.Dispose();
        }
    }

    /// <summary>
    /// Keeps the text controllers and the error across rebuilds; Build reruns on every SetState.
    /// </summary>
    private sealed class FormState : State<Form>
    {
        // A non-finite float slips past every comparison, so each one is checked with
        // IsFinite before the range.
        private const float RadiusMin = 1f, RadiusMax = 2000f;
        private const int SecondsMin = 0, SecondsMax = 86_400;
        private const float DamageMin = 0f, DamageMax = 100f;

        /// <summary>
        /// Created in InitState and disposed in Dispose, which is why later uses carry the
        /// null-forgiving operator.
        /// </summary>
        private TextEditingController? _initial, _final, _delay, _duration, _damage;
        private ZoneWatch? _watch;

        /// <summary>
        /// Why the last save was refused, or null. Cleared by a save that passes.
        /// </summary>
        private string? _error;

        public override void InitState()
        {
            base.InitState();
            // Fields are filled only here, so later state changes update the title but not the
            // typed text. "0.#" keeps at most one decimal with a dot, so 12.46 shows as 12.5, and
            // saving unedited fields sends that rounded value.
            _initial = new TextEditingController(Widget.State.InitialRadius.ToString("0.#", CultureInfo.InvariantCulture));
            _final = new TextEditingController(Widget.State.FinalRadius.ToString("0.#", CultureInfo.InvariantCulture));
            _delay = new TextEditingController(Widget.State.DelaySeconds.ToString(CultureInfo.InvariantCulture));
            _duration = new TextEditingController(Widget.State.DurationSeconds.ToString(CultureInfo.InvariantCulture));
            _damage = new TextEditingController(Widget.State.DamagePerSecond.ToString("0.#", CultureInfo.InvariantCulture));
            _watch = new ZoneWatch(Widget.Capi, Widget.State);
            _watch.AddListener(OnZoneChanged);
        }

        /// <summary>
        /// An empty SetState only schedules a rebuild, so Build reads the new phase and radius for
        /// the title.
        /// </summary>
        private void OnZoneChanged() => SetState(() => { });

        private void Send<T>(T packet) => Widget.Capi.Network.GetChannel(BattleZoneModSystem.Channel).SendPacket(packet);

        /// <summary>
        /// Validates the fields before sending; a refused save shows which fields are wrong.
        /// </summary>
        private void Save()
        {
            // Every bad field is collected instead of stopping at the first, so one message lists
            // them all.
            var invalid = new List<string>();

            if (!TryParseFloat(_initial!.Text, RadiusMin, RadiusMax, out float initial)) invalid.Add("начальный радиус");
            if (!TryParseFloat(_final!.Text, RadiusMin, RadiusMax, out float final)) invalid.Add("конечный радиус");
            if (!TryParseInt(_delay!.Text, SecondsMin, SecondsMax, out int delay)) invalid.Add("задержка");
            if (!TryParseInt(_duration!.Text, SecondsMin, SecondsMax, out int duration)) invalid.Add("длительность");
            if (!TryParseFloat(_damage!.Text, DamageMin, DamageMax, out float damage)) invalid.Add("урон");

            // Checked only when everything parsed, because a failed parse leaves its out value at
            // zero; equal radii pass.
            if (invalid.Count == 0 && final > initial) invalid.Add("конечный радиус больше начального");

            if (invalid.Count > 0)
            {
                SetState(() => _error = "Не сохранено. Проверьте: " + string.Join(", ", invalid) + ".");
                return;
            }

            SetState(() => _error = null);

            Send(new BattleZoneConfig
            {
                Pos = Widget.Pos,
                InitialRadius = initial,
                FinalRadius = final,
                DelaySeconds = delay,
                DurationSeconds = duration,
                DamagePerSecond = damage,
            });
        }

        private static bool TryParseFloat(string? text, float min, float max, out float value)
        {
            value = 0f;
            // Commas become dots, so "1,5" reads as 1.5. AllowDecimalPoint admits no sign,
            // exponent or thousands separator, so "-3" and "1e3" fail, and "1,000" turns into 1.
            return float.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)
                && float.IsFinite(value) && value >= min && value <= max;
        }

        private static bool TryParseInt(string? text, int min, int max, out int value)
        {
            value = 0;
            // NumberStyles.Integer accepts a sign, so "-5" parses and is refused only by the range
            // check against zero.
            return int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                && value >= min && value <= max;
        }

        /// <summary>
        /// The phase value doubles as the command; the server maps Shrinking to start or resume,
        /// Paused to pause and Idle to reset.
        /// </summary>
        private void Command(BattleZonePhase command) =>
            Send(new BattleZoneCommand { Pos = Widget.Pos, Command = command });

        /// <summary>
        /// Yields nothing or a single red caption, spread into the column so no empty slot appears
        /// when there is no error.
        /// </summary>
        private IEnumerable<Widget> ErrorRow()
        {
            if (_error is null) yield break;

            yield return new Text(_error, AtlasUi.Caption with
            {
                Color = AtlasPalette.SignalRed,
                SoftWrap = true,
                MaxLines = 0
            });
        }

        public override Widget Build(BuildContext ctx)
        {
            // The title is read on each rebuild, which ZoneWatch requests whenever the phase or
            // radius changes.
            return new WindowFrame(
                title: $"Battle zone — {Widget.State.Phase}, r={Widget.State.CurrentRadius:0.#}",
                child: new Container(
                    decoration: new BoxStyle { Color = Theme.Of(ctx).ColorScheme.Background },
                    child: new Padding(EdgeInsets.All(16), new Column(8, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, Gui.Core.Layout.MainAxisSize.Min, [
                        ..ErrorRow(),
                        new Text("Начальный радиус"), new TextField(_initial!),
                        new Text("Конечный радиус"), new TextField(_final!),
                        new Text("Задержка / длительность, с"), new TextField(_delay!), new TextField(_duration!),
                        new Text("Урон, HP/с"), new TextField(_damage!),
                        new Button(child: new Text("Сохранить"), variant: ButtonVariant.Primary, onPressed: _ => Save()),
                        new Button(child: new Text("Старт / Продолжить"), variant: ButtonVariant.Primary, onPressed: _ => Command(BattleZonePhase.Shrinking)),
                        new Button(child: new Text("Пауза"), variant: ButtonVariant.Primary, onPressed: _ => Command(BattleZonePhase.Paused)),
                        new Button(child: new Text("Сброс"), variant: ButtonVariant.Primary, onPressed: _ => Command(BattleZonePhase.Idle)),
                    ]))),
                onClose: Widget.OnClose);
        }

        public override void Dispose()
        {
            // The listener is removed first, then disposing the watch unregisters its tick
            // listener, so no poll runs after the form is gone.
            _watch!.RemoveListener(OnZoneChanged);
            _watch.Dispose();
            _initial!.Dispose(); _final!.Dispose(); _delay!.Dispose(); _duration!.Dispose(); _damage!.Dispose();
            base.Dispose();
        }
    }
}
