/*
 * Builds the settings window for a zone block from a state packet the client already holds. The
 * dialog wraps a Form widget carrying that packet, the client API and a close action, and
 * FormState seeds text controllers and toggles from the packet. Edits stay local until Save, which
 * parses and range-checks radius and max health and rejects an empty class code. On an error it
 * shows the message inline; otherwise it sends three packets over the lh-sanctuary channel and
 * closes. Clearing deaths sends one packet and closes too.
 */
using System;
using System.Collections.Generic;
using Gui;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Gestures;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using Vintagestory.API.Client;

namespace belvarex.HungerGamesBlock;

/// <summary>
/// Block-entity dialog whose whole body is the Form widget; it only keeps the packet and hands
/// TryClose down as the close action.
/// </summary>
public class SanctuaryDialog : GuiDialogBlockEntityBase
{
    /// <summary>
    /// Snapshot of the zone; its Pos is also written into every packet the form sends.
    /// </summary>
    private readonly SanctuaryStatePacket _state;

    public SanctuaryDialog(ICoreClientAPI capi, SanctuaryStatePacket state) : base(state.Pos, capi)
    {
        _state = state;
    }

    /// <summary>
    /// The size is fixed, so a long death list scrolls inside the window instead of growing it.
    /// </summary>
    protected override WindowConfig CreateWindowConfig() => new()
    {
        Size = new Vector2(420, 620),
    };

    /// <summary>
    /// TryClose is wrapped in a lambda so the form can close the dialog after Save or ClearDeaths.
    /// </summary>
    protected override Widget Build() => new Form(_state, capi, () => TryClose());

    /// <summary>
    /// Carries only fixed inputs; every value the user edits lives in FormState.
    /// </summary>
    private sealed class Form : StatefulWidget
    {
        public Form(SanctuaryStatePacket state, ICoreClientAPI capi, Action onClose)
        {
            State = state;
            Capi = capi;
            OnClose = onClose;
        }

        public SanctuaryStatePacket State { get; }

        public ICoreClientAPI Capi { get; }

        public Action OnClose { get; }

        public override Gui.Widgets.Framework.State CreateState() => new FormState();
    }

    private sealed class FormState : Gui.Widgets.Framework.State<Form>
    {
        /// <summary>
        /// Only the newest 12 deaths are listed.
        /// </summary>
        private const int DeathRows = 12;
        /// <summary>
        /// Both radius bounds are inclusive: 1 and 2000 pass, 0.9 and 2000.5 are rejected.
        /// </summary>
        private const float MinRadius = 1f;
        private const float MaxRadius = 2000f;
        /// <summary>
        /// Upper bound for max health; 0 is allowed and, per the error text, switches the override
        /// off.
        /// </summary>
        private const float MaxHealthLimit = 1000f;

        /// <summary>
        /// These controllers are owned by this state and released in Dispose; null! holds only
        /// until InitState assigns them.
        /// </summary>
        private TextEditingController _radius = null!;
        private TextEditingController _baseClass = null!;
        private TextEditingController _maxHealth = null!;
        private ScrollController _deathsScroll = null!;

        /// <summary>
        /// Toggle values are edited locally and sent only when Save succeeds.
        /// </summary>
        private bool _foodEnabled;
        private bool _waterEnabled;
        private bool _classChangeEnabled;
        private bool _healthEnabled;
        /// <summary>
        /// Validation message; null hides the error row entirely.
        /// </summary>
        private string? _error;

        public override void InitState()
        {
            base.InitState();
            SanctuaryStatePacket s = Widget.State;
            // "0.#" with invariant culture keeps at most one decimal and a dot, so 7.34 shows as
            // 7.3 and 100 as 100.
            _radius = new TextEditingController(s.Radius.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            // The fallback applies only to null; an empty code from the packet stays empty and
            // Save rejects it until one is typed.
            _baseClass = new TextEditingController(s.BaseClassCode ?? "commoner");
            _maxHealth = new TextEditingController(s.MaxHealth.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            _deathsScroll = new ScrollController();
            _foodEnabled = s.FoodEnabled;
            _waterEnabled = s.WaterEnabled;
            _classChangeEnabled = s.ClassChangeEnabled;
            _healthEnabled = s.HealthEnabled;
        }

        /// <summary>
        /// Every outgoing packet uses the lh-sanctuary channel, looked up on each send.
        /// </summary>
        private void Send<T>(T packet) => Widget.Capi.Network
            .GetChannel("lh-sanctuary")
            .SendPacket(packet);

        private void Save()
        {
            // Trim is needed because AllowDecimalPoint permits no surrounding spaces, and the
            // comma is swapped so "12,5" parses as 12.5. No sign is allowed, so "-3" fails
            // parsing.
            if (!float.TryParse(
                    _radius.Text.Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out float newRadius) ||
                !float.IsFinite(newRadius) ||
                newRadius is < MinRadius or > MaxRadius)
            {
                // Each failure returns early, so nothing is sent and the window stays open showing
                // the message.
                SetState(() => _error = $"Радиус — число от {MinRadius:0.#} до {MaxRadius:0}.");
                return;
            }

            // Only trimmed; the code is not checked against known classes here.
            string classCode = _baseClass.Text.Trim();
            if (string.IsNullOrEmpty(classCode))
            {
                SetState(() => _error = "Код базового класса не может быть пустым.");
                return;
            }

            // Same parsing as the radius: negative input fails to parse, 0 and 1000 pass, 1000.5
            // is rejected.
            if (!float.TryParse(
                    _maxHealth.Text.Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out float newMaxHealth) ||
                !float.IsFinite(newMaxHealth) ||
                newMaxHealth < 0 || newMaxHealth > MaxHealthLimit)
            {
                SetState(() => _error = $"Макс. HP — число от 0 до {MaxHealthLimit:0}, где 0 выключает подмену.");
                return;
            }

            // The error is cleared only once all three fields are valid.
            SetState(() => _error = null);

            // Three separate packets with the same Pos; the window closes right after sending,
            // without waiting for a reply.
            Send(new SetSanctuaryRadius { Pos = Widget.State.Pos, Radius = newRadius });
            Send(new SetSanctuaryClass { Pos = Widget.State.Pos, ClassCode = classCode });
            Send(new SetSanctuaryEffects
            {
                Pos = Widget.State.Pos,
                FoodEnabled = _foodEnabled,
                WaterEnabled = _waterEnabled,
                ClassChangeEnabled = _classChangeEnabled,
                HealthEnabled = _healthEnabled,
                MaxHealth = newMaxHealth,
            });

            Widget.OnClose();
        }

        /// <summary>
        /// Sends the clear request and closes at once; the list on screen is not changed locally.
        /// </summary>
        private void ClearDeaths()
        {
            Send(new ClearSanctuaryDeaths { Pos = Widget.State.Pos });
            Widget.OnClose();
        }

        /// <summary>
        /// Yields nothing or a single red wrapping caption; spread into the column as ..ErrorRow(),
        /// so the row exists only while _error is set.
        /// </summary>
        private IEnumerable<Widget> ErrorRow()
        {
            if (_error is null) yield break;
            string error = _error;
            TextStyle style = ShipWidgets.Atlas.Widgets.AtlasUi.Caption;
            style.Color = ShipWidgets.AtlasPalette.SignalRed;
            style.SoftWrap = true;
            style.MaxLines = 0;
            yield return new Text(error, style);
        }

        private Widget DeathList()
        {
            List<SanctuaryDeathDto> deaths = Widget.State.Deaths;
            var rows = new List<Widget>();
            // Starts at the newest 12 entries and keeps their stored order: with 30 deaths, i runs
            // from 18 to 29; with 5, from 0 to 4.
            for (int i = Math.Max(0, deaths.Count - DeathRows); i < deaths.Count; i++)
            {
                SanctuaryDeathDto d = deaths[i];
                // Ts is read as Unix seconds and shown in local time to the minute.
                DateTime when = DateTimeOffset.FromUnixTimeSeconds(d.Ts).LocalDateTime;
                rows.Add(new Text($"• {d.Name} — {when:yyyy-MM-dd HH:mm}"));
            }

            // Expanded gives the list the column's remaining height, and the scroll view handles
            // the overflow.
            return new Expanded(
                ShipWidgets.Atlas.Widgets.AtlasUi.Scroll(
                    _deathsScroll,
                    new Column(
                        spacing: 4f,
                        mainAxisAlignment: MainAxisAlignment.Start,
                        crossAxisAlignment: CrossAxisAlignment.Stretch,
                        children: rows)));
        }

        /// <summary>
        /// Fields, toggles, an optional error row, the two action buttons and then the death list,
        /// top to bottom; the frame's own close uses the same action as the buttons.
        /// </summary>
        public override Widget Build(BuildContext ctx)
        {
            const string title = "Голодные игры";
            Action onClose = Widget.OnClose;

            return new WindowFrame(
                title,
                new Container(
                    decoration: new BoxStyle
                    {
                        Color = Theme.Of(ctx).ColorScheme.Background,
                    },
                    child: new Padding(
                        EdgeInsets.All(16f),
                        new Column(
                            spacing: 8f,
                            mainAxisAlignment: MainAxisAlignment.Start,
                            crossAxisAlignment: CrossAxisAlignment.Stretch,
                            mainAxisSize: MainAxisSize.Min,
                            children:
                            [
                                new Text("Радиус территории:"),
                                new TextField(_radius),
                                new Text("Базовый класс (код, напр. commoner):"),
                                new TextField(_baseClass),
                                new Checkbox(_foodEnabled, value => SetState(() => _foodEnabled = value), "Еда"),
                                new Checkbox(_waterEnabled, value => SetState(() => _waterEnabled = value), "Вода"),
                                new Checkbox(_classChangeEnabled, value => SetState(() => _classChangeEnabled = value), "Смена класса"),
                                new Checkbox(_healthEnabled, value => SetState(() => _healthEnabled = value), "HP"),
                                new Text("Макс. HP (0 — выкл):"),
                                new TextField(_maxHealth),
                                ..ErrorRow(),
                                new Button(new Text("Сохранить"), onPressed: _ => Save()),
                                new Button(new Text("Очистить лог смертей"), onPressed: _ => ClearDeaths()),
                                new Text("Последние смерти на территории:"),
                                DeathList(),
                            ]))),
                onClose: onClose);
        }

        /// <summary>
        /// Releases the controllers created in InitState before the base state is disposed.
        /// </summary>
        public override void Dispose()
        {
            _radius.Dispose();
            _baseClass.Dispose();
            _maxHealth.Dispose();
            _deathsScroll.Dispose();
            base.Dispose();
        }
    }
}
