/*
 * Draws one trade-log row whose state holds two flags, hover and expanded, and every change goes
 * through SetState so the row rebuilds. Build stacks a title line (title, status badge, date), an
 * optional story body and a ship caption into a column. That column sits in an animated panel
 * inside a gesture detector. Taps flip the expanded flag and play a sound, and pointer enter and
 * exit flip the hover flag.
 */
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using Gui.Widgets.Scroll;
using belvarex.ShipWidgets.Atlas.Widgets;
using OpenTK.Mathematics;
using Vintagestory.API.Config;

namespace belvarex.ShipWidgets.Atlas.Pages;

/// <summary>One log row: loss-coloured spine, title + insured/wreck flag, date.
/// Tap expands the hidden narrative when there is one.</summary>
internal class LogRow : StatefulWidget
{
    public LogRow(AtlasLogEntryVm entry) : base(null) => Entry = entry;

    public AtlasLogEntryVm Entry { get; }

    public override State CreateState() => new LogRowState();

    private class LogRowState : State<LogRow>
    {
        private bool _hovered;
        private bool _expanded;

        public override Widget Build(BuildContext context)
        {
            var entry = Widget.Entry;
            // The same loss-or-wreck test drives both the spine colour and the title colour, so a
            // red spine always comes with a red title.
            Vector4 spine = entry.IsLoss || entry.IsWreck ? AtlasPalette.SignalRed : AtlasPalette.BurnishedGold;
            // UnixTs is read as whole seconds since the Unix epoch and shown in the player's local
            // time zone as day.month.year and 24-hour hours:minutes.
            string date = System.DateTimeOffset.FromUnixTimeSeconds(entry.UnixTs).LocalDateTime
                .ToString("dd.MM.yyyy HH:mm");

            // Wreck takes priority over the insured badge, and the insured badge needs both IsLoss
            // and Insured. Any other entry gets a zero-size box instead, so the title row always
            // has three children.
            var column = new List<Widget>
            {
                new Row(8f, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max,
                [
                    new Expanded(new Text(entry.Title,
                        AtlasUi.Subtitle with
                        {
                            Weight = FontWeight.Medium,
                            Color = entry.IsLoss || entry.IsWreck ? AtlasPalette.SignalRed : AtlasPalette.Vellum,
                        }), 1),
                    entry.IsWreck
                        ? Badge(Lang.Get("belvarex:shiptrading-gui-log-badge-wreck"), AtlasPalette.SignalRed)
                        : entry.IsLoss && entry.Insured
                            ? Badge(Lang.Get("belvarex:shiptrading-gui-log-badge-insured"), AtlasPalette.BurnishedGold)
                            : new SizedBox(0f, 0f),
                    new Text(date, AtlasUi.Caption with { FontFamily = "EB Garamond" }),
                ]),
            };
            // The body is added only when the row is expanded and has text. Tapping a row with an
            // empty body still toggles the flag and plays the sound, but nothing visible changes.
            if (_expanded && entry.Body.Length > 0)
            {
                column.Add(new Text(entry.Body, AtlasUi.Body with { SoftWrap = true }));
            }
            // Only Voyage entries add the route name after the ship name, joined by a middle
            // dot.
            column.Add(new Text(entry.Category == ShipTrading.ShipLogCategory.Voyage
                    ? $"{entry.ShipName} · {entry.RouteName}"
                    : entry.ShipName,
                AtlasUi.Caption with { FontFamily = "EB Garamond" }));

            // Hovering raises the panel colour and the spine alpha from 0.75 to 1, and
            // AnimatedContainer tweens between the two styles over AtlasUi.Fast with an ease-out
            // curve.
            return new GestureDetector(
                child: new AnimatedContainer(
                    new BoxStyle
                    {
                        Color = _hovered ? AtlasPalette.PanelRaised : AtlasPalette.Panel,
                        Border = Border.Only(left: new BorderSide(3f, spine.WithAlpha(_hovered ? 1f : 0.75f))),
                        CornerRadius = new Vector4(3f),
                        ClipBehavior = Gui.Core.Framework.ClipBehavior.AntiAlias,
                    },
                    AtlasUi.Fast,
                    Curves.EaseOut,
                    child: new Padding(EdgeInsets.Symmetric(8f, 12f),
                        new Column(2f, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Max,
                            column))),
                onTap: _ =>
                {
                    SetState(() =>
                    {
                        _expanded = !_expanded;
                        // The sound is played inside the SetState callback, so it fires once per
                        // tap whichever way the row toggles.
                        AtlasSounds.Play("ui_row_expand", 0.2f);
                    });
                },
                onMouseEnter: _ => SetState(() => _hovered = true),
                onMouseLeave: _ => SetState(() => _hovered = false));
        }

        /// <summary>
        /// The badge fill is the tone colour at 18% alpha, and its label is in the full tone
        /// colour.
        /// </summary>
        private static Widget Badge(string label, Vector4 color) => new Container(
            new BoxStyle { Color = color.WithAlpha(0.18f), CornerRadius = new Vector4(3f) },
            new Padding(EdgeInsets.Symmetric(6f, 2f),
                new Text(label, AtlasUi.Caption with { Color = color })));
    }
}
