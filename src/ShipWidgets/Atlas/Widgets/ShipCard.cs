/*
 * Draws one fleet vessel as a card: a painted portrait that bobs above a reflection, with her
 * papers on a board beneath, laid out by the available width. The card's state owns one looping
 * animation controller and a hover flag. The portrait and its reflection both read that
 * controller, and entering or leaving the pointer region rebuilds the whole card, so hovering
 * deepens the swell and tints the board at once. Static helpers turn the vessel's model into wear
 * facts, repair notices and action buttons. The separate PapersOnly widget reuses them to draw a
 * fixed-width paper with three hold-to-repair wear tracks.
 */
namespace belvarex.ShipWidgets.Atlas.Widgets;

using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Core.Framework;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Overlay;
using Gui.Widgets.Painting;
using belvarex.ShipTrading;
using OpenTK.Mathematics;
using SkiaSharp;
using Vintagestory.API.Config;

/// <summary>A fleet card. The vessel's painted portrait sits on the water with her
/// reflection below and a slow swell, above her papers: nameplate, condition gauge,
/// actions and, for a hull of one's own, the owner's rules. By width the papers lay out
/// in one row, with gauge and actions side by side under the nameplate, or stacked.</summary>
public class ShipCard(AtlasShipVm ship, IAtlasActions actions) : StatefulWidget(null)
{
    /// <summary>The portrait proportion her frame is painted at.</summary>
    private const float ShipAspect = 1.5f;

    /// <summary>The narrowest the reflection is allowed to render.</summary>
    private const float MinReflection = 12f;

    /// <summary>The frame's share of the hull below her own waterline.</summary>
    private const float Sink = 0.1f;

    /// <summary>The reflection's height as a share of her hull.</summary>
    private const float Reflection = 0.4f;

    /// <summary>The width of the condition gauge beside the actions.</summary>
    private const float GaugeWidth = 200f;

    /// <summary>The condition below which a part counts as worn.</summary>
    private const float Worn = 0.35f;

    /// <summary>The shortest wear rule that keeps the repair bill and chip beside it.</summary>
    private const float MinRule = 160f;

    /// <summary>The width from which the papers lay out in one row.</summary>
    private const float PapersRow = 1500f;

    /// <summary>The width from which gauge and actions sit side by side.</summary>
    private const float PapersStacked = 560f;

    private const string RegalFace = "EB Garamond";

    /// <summary>The swell's slow tide.</summary>
    private static readonly TimeSpan SwellPeriod = TimeSpan.FromMilliseconds(4600);

    /// <summary>
    /// Scales the gauge to 28% of the row, never narrower than the stacked gauge and never wider
    /// than 460; e.g. width 1600 gives 448, and width 2000 is capped at 460.
    /// </summary>
    private static float WideGaugeWidth(float width) => Math.Clamp(width * 0.28f, GaugeWidth, 460f);

    public AtlasShipVm Ship { get; } = ship;
    public IAtlasActions Actions { get; } = actions;

    public override State CreateState() => new ShipCardState();

    /// <summary>Her tier on a brass medallion.</summary>
    internal static Widget Medallion(string glyph, float size = 32f) =>
        ShipCardState.Medallion(glyph, size);

    /// <summary>Her papers alone - nameplate, class, status seal and the three wear
    /// tracks with their repairs.</summary>
    internal static Widget Papers(AtlasShipVm ship, IAtlasActions actions, float width)
        => new PapersOnly(ship, actions, width);

    /// <summary>The actions one vessel earns - collect her earnings when she holds any, and
    /// the way to the shipyard: a brass plate while she is sound, an ink line once a part
    /// is worn.</summary>
    internal static List<Widget> BuildActionsFor(AtlasShipVm ship, IAtlasActions actions)
    {
        // The collect tag, when present, always comes before the shipyard link, so the shipyard
        // link is always last.
        List<Widget> buttons = [];

        // The purse is the sum of all earning quantities, so several small earnings still show one
        // tag with the total.
        int purse = ship.Earnings.Sum(earning => earning.Quantity);
        // The collect tag is built even when actions is null, but it is passed false then, and the
        // click guards actions with ?. as well.
        if (purse > 0)
            buttons.Add(new AtlasHangingTag(
                Lang.Get("belvarex:shiptrading-gui-ship-collect-earnings", purse),
                () => { AtlasSounds.Play("ui_collect_coins", 0.3f); actions?.CollectEarnings(ship.Id); },
                actions != null));

        // Checks each part against the worn threshold: with hull 0.30 and sails and crew at 0.9
        // the link becomes an ink line, and with all three at 0.35 or above it becomes a brass
        // plate. Both forms navigate with the same arguments.
        buttons.Add(!new[] { ShipPart.Hull, ShipPart.Sails, ShipPart.Crew }.Any(part => WearOf(ship, part) < Worn)
            ? new AtlasBrassPlate(Lang.Get("belvarex:shiptrading-gui-ship-goto-shipyard"),
                () => AtlasGuiModSystem.Instance?.NavigateToShipyard(ship.Id, false))
            : new AtlasInkLine(Lang.Get("belvarex:shiptrading-gui-ship-goto-shipyard"),
                () => AtlasGuiModSystem.Instance?.NavigateToShipyard(ship.Id, false)));
        return buttons;
    }

    /// <summary>
    /// Any part other than Sails or Crew reads the hull figure, so an unlisted part value falls
    /// back to the hull.
    /// </summary>
    internal static float WearOf(AtlasShipVm ship, ShipPart part) => part switch
    {
        ShipPart.Sails => ship.Sails,
        ShipPart.Crew => ship.Crew,
        _ => ship.Hull
    };

    /// <summary>
    /// A part at exactly 1 (full condition) offers no repair; anything lower does.
    /// </summary>
    internal static bool Repairable(AtlasShipVm ship, ShipPart part) => WearOf(ship, part) < 1f;

    /// <summary>
    /// Sails map to the rigging track's key, so the label shown for sails is the rigging text.
    /// </summary>
    internal static string PartKey(ShipPart part) => part switch
    {
        ShipPart.Sails => "belvarex:atlas-track-rigging",
        ShipPart.Crew => "belvarex:atlas-track-crew",
        _ => "belvarex:atlas-track-hull"
    };

    /// <summary>
    /// Turns one part into a TrackRow. The card and PapersOnly both draw from it, so the rules for
    /// worn, billing and enabling stay in one place.
    /// </summary>
    internal static TrackRow TrackRowOf(AtlasShipVm ship, ShipPart part, bool hasActions, bool canPay)
    {
        float wear = WearOf(ship, part);
        bool repairable = Repairable(ship, part);
        // The bill is only asked for when a repair is possible, so a part at full condition
        // carries no bill text.
        List<AtlasItemAmount> cost = repairable ? ship.RepairCostOf(part) : null;
        bool atSea = ship.Status == AtlasShipStatus.InTransit;
        // Notices take precedence in order: nothing when no repair is possible, then the at-sea
        // refusal while in transit, then the cannot-pay refusal. A vessel in transit that also
        // cannot pay only shows the at-sea notice.
        string notice = !repairable ? null
            : atSea ? Lang.Get("belvarex:shiptrading-err-repair-at-sea")
            : canPay ? null
            : Lang.Get("belvarex:shiptrading-err-cant-pay");
        // The percentage is rounded while Worn compares the raw value, so a wear of 0.346 reads
        // "35%" yet still counts as worn.
        return new TrackRow(
            part,
            Lang.Get(PartKey(part)),
            $"{Math.Round(wear * 100f)}%",
            wear < Worn,
            cost is not null && cost.Count > 0 ? BillText(cost) : null,
            repairable,
            repairable && hasActions && notice is null,
            notice);
    }

    /// <summary>
    /// Each line reads as name, a multiplication sign and the quantity, and lines are joined with
    /// commas, e.g. two entries give "Rope ×3, Planks ×10".
    /// </summary>
    internal static string BillText(List<AtlasItemAmount> bill)
        => string.Join(", ", bill.Select(c => $"{c.Name} ×{c.Quantity}"));

    /// <summary>Runs the card's swell and tracks whether the pointer rests on it.</summary>
    private class ShipCardState : State<ShipCard>
    {
        /// <summary>
        /// Drives the swell for both the portrait and its reflection, so the two always move in
        /// step; it is created in InitState and disposed with the state.
        /// </summary>
        private AnimationController _swell;
        /// <summary>
        /// Set by the pointer region; each change rebuilds the card, which swaps the board colours
        /// and deepens the bob.
        /// </summary>
        private bool _hovered;

        public override void InitState()
        {
            base.InitState();
            // The controller runs once per SwellPeriod on the owning element's ticker.
            _swell = new AnimationController(SwellPeriod, Element.Owner.GetTickerProvider());
            // The first run is given 0.15, and each later run is given 0.
            _swell.Forward(0.15);
            // Whenever a run completes, the controller is driven forward again, which turns the
            // one-shot run into an endless tide. Because Swell maps the value onto a full circle,
            // the values 1 and 0 give the same pose, so the restart does not jump.
            _swell.OnStatusChanged += status =>
            {
                if (status == AnimationStatus.Completed) _swell.Forward(0);
            };
        }

        public override void Dispose()
        {
            // The controller is released before the base state so that its ticker subscription
            // does not outlive the element.
            _swell.Dispose();
            base.Dispose();
        }

        public override Widget Build(BuildContext context)
        {
            _ = Widget.Ship;
            return new LayoutBuilder((_, constraints) =>
            {
                // An unbounded width falls back to the stacked threshold of 560, which picks the
                // middle layout: gauge and actions side by side under the nameplate.
                float width = float.IsFinite(constraints.MaxWidth) ? constraints.MaxWidth : PapersStacked;
                // Enter and exit both wrap the flag change in SetState, so the hover look depends
                // on the pointer crossing the whole card, berth and papers together.
                return new MouseRegion(
                    new Column(0, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min,
                        [BuildBerth(width), BuildPapers(width)]),
                    _ => SetState(() => _hovered = true),
                    _ => SetState(() => _hovered = false));
            });
        }

        /// <summary>Her portrait lying on the water: the swaying painting above the
        /// waterline, her reflection below it - see <see cref="HarbourBand"/>.</summary>
        private Widget BuildBerth(float width)
        {
            // Every berth measure is derived from the band height and from rest, the distance of
            // the waterline above the band's bottom edge.
            float band = HarbourBand.Height(width);
            const float rest = HarbourBand.WaterZone;
            // The portrait takes the smaller of 34% of the width and the room above the water.
            // E.g. width 600 and a band of 300 give min(204, 236 × 0.94 × 1.5 ≈ 333) = 204.
            float portrait = Math.Min(width * 0.34f, (band - rest) * 0.94f * ShipAspect);
            float hull = portrait / ShipAspect;
            // Continuing that example: hull 204 / 1.5 = 136, so the portrait's bottom edge sits
            // 13.6 below the waterline.
            float offset = hull * Sink;
            // The reflection is 40% of the hull but limited to rest - 36 (28 here), and never less
            // than 12. So 136 × 0.4 = 54.4 is capped to 28.
            float reflect = Math.Max(Math.Min(hull * Reflection, rest - HarbourBand.FootZone - 10f), MinReflection);
            // Each layer is bottom-centred and lifted by padding measured from rest. The glow sits
            // 8 under the waterline, the portrait sinks by offset, and the reflection box ends
            // exactly at the waterline so its top meets the hull. The waterline and contact shadow
            // sit just below it, and the stamp is pinned to the bottom-left corner.
            return HarbourBand.Frame(Widget.Ship.Status, width, band, [
                new Align(Alignment.BottomCenter, new Padding(EdgeInsets.Only(bottom: rest - 8f),
                    new Container(new BoxStyle { Width = portrait * 1.6f, Height = 6f, Gradient = HarbourBand.SeaGlow }))),
                new Align(Alignment.BottomCenter, new Padding(EdgeInsets.Only(bottom: rest - offset),
                    new AnimatedBuilder(_swell, _ => Swell(Portrait(portrait))))),
                new Align(Alignment.BottomCenter, HarbourBand.WaterStrip(width, rest)),
                new Align(Alignment.BottomCenter, new Padding(EdgeInsets.Only(bottom: rest - reflect), new SizedBox(portrait, reflect,
                    new Stack([
                        new AnimatedBuilder(_swell, _ => Swell(ReflectionOf(portrait, reflect))),
                        new Container(new BoxStyle { Gradient = HarbourBand.ReflectionVeil }),
                    ])))),
                new Align(Alignment.BottomCenter, new Padding(EdgeInsets.Only(bottom: rest - 1.5f),
                    HarbourBand.Waterline(width, portrait * 1.15f, 0.5f))),
                new Align(Alignment.BottomCenter, new Padding(EdgeInsets.Only(bottom: rest - 6f),
                    HarbourBand.Contact(portrait))),
                new Align(Alignment.BottomCenter, HarbourBand.Foot(width)),
                new Align(Alignment.BottomLeft, new Padding(EdgeInsets.Only(left: AtlasUi.Sp3, bottom: 8f), HarbourBand.Stamp())),
            ]);
        }

        /// <summary>The card's slow swell: a bob and a slight tilt about her keel, a
        /// little deeper while hovered.</summary>
        private Transform Swell(Widget art)
        {
            // The controller value runs from 0 to 1 per period and is mapped onto a full turn;
            // e.g. at 0.25 the angle is π/2, so dy is 2.8, or 4.2 while hovered.
            double angle = _swell.Value * Math.PI * 2;
            float dy = (float)Math.Sin(angle) * (_hovered ? 4.2f : 2.8f);
            // The tilt leads the bob by 1.3 radians, so the vessel is not at her steepest lean at
            // the top of the bob; it swings ±0.012 about her bottom centre.
            float tilt = (float)Math.Sin(angle + 1.3) * 0.012f;
            // The tilt is applied about the keel first, and the vertical translation is applied to
            // the tilted art.
            return new Transform(Transform.Rotate(art, tilt, Alignment.BottomCenter), SKMatrix.CreateTranslation(0, dy));
        }

        /// <summary>Her painting at the given width, listing when she is damaged.</summary>
        private Widget Portrait(float width)
        {
            AtlasShipVm ship = Widget.Ship;
            // The height follows the fixed 1.5 proportion; e.g. width 204 gives 136.
            float height = width / ShipAspect;
            // The image is asked for at the integer size with Cover fit. When no bitmap is
            // returned, the card draws the ShipImage widget for the same tier and status at the
            // same size.
            Widget art = AtlasMaterials.Scaled(ShipImage.ResolvePath(ship.Tier, ship.Status), (int)width, (int)height,
                    false, 1f, "", null, AtlasMaterials.BitmapFit.Cover) is { } bitmap
                ? new SizedBox(width, height, new NineSliceBox(bitmap, EdgeInsets.All(0), 1, ImageDrawMode.Stretch, width: width, height: height))
                : new ShipImage(ship.Tier, ship.Status, width, height);
            // A damaged vessel is drawn listing by a fixed -0.028 about her bottom centre, on top
            // of the swell's own tilt.
            return ship.Status == AtlasShipStatus.Damaged ? Transform.Rotate(art, -0.028f, Alignment.BottomCenter) : art;
        }

        /// <summary>Her painting as the water gives it back; an empty box when it cannot
        /// be loaded.</summary>
        private Widget ReflectionOf(float width, float height)
        {
            // The reflection loads the same image path as the portrait, but with different flags
            // and Fill fit, so the whole painting is squeezed into the shorter reflection box.
            if (AtlasMaterials.Scaled(ShipImage.ResolvePath(Widget.Ship.Tier, Widget.Ship.Status), (int)width, (int)height,
                    true, 0.16f, "", null, AtlasMaterials.BitmapFit.Fill) is not { } bitmap)
                return new SizedBox(width, height);
            return new SizedBox(width, height, new NineSliceBox(bitmap, EdgeInsets.All(0), 1, ImageDrawMode.Stretch,
                width: width, height: height));
        }

        /// <summary>Her papers on the board: nameplate, condition gauge and actions in one
        /// row where there is room, gauge and actions beneath the nameplate where there is
        /// not, and the owner's rules below for a hull of one's own.</summary>
        private Widget BuildPapers(float width)
        {
            AtlasShipVm ship = Widget.Ship;
            bool damaged = ship.Status == AtlasShipStatus.Damaged;
            // Worn is judged on the overall Condition here, not on any single part; it decides
            // whether the gauge turns red.
            bool low = ship.Condition < Worn;
            // Wide boards get 16 of padding; every other width uses 12, the same value as
            // AtlasUi.Sp3.
            float pad = width >= PapersRow ? 16f : AtlasUi.Sp3;
            List<Widget> buttons = BuildActions(ship, damaged);

            Widget gauge = BuildGauge(ship, low);

            Widget controls, papers;
            // Three layouts by width: from 1500 everything sits on one row; from 560 the gauge is
            // a fixed 200 beside wrapping actions under the nameplate; below 560 the gauge sits
            // above the wrapping actions.
            if (width >= PapersRow)
            {
                // In the single row only the nameplate expands. The gauge width comes from
                // WideGaugeWidth and the actions keep their own size, so a long name is what gives
                // way.
                papers = new Row(0, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, [
                    new Expanded(Identity(ship, null)),
                    new SizedBox(width: 16f),
                    new SizedBox(width: WideGaugeWidth(width), child: gauge),
                    new SizedBox(width: 16f),
                    new Row(8, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min, buttons),
                ]);
            }
            else
            {
                if (width >= PapersStacked)
                {
                    controls = new Row(0, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, [
                        new SizedBox(width: GaugeWidth, child: gauge),
                        new SizedBox(width: 16f),
                        new Expanded(new Wrap(FlexDirection.Horizontal, 8, 8, MainAxisAlignment.Start,
                            CrossAxisAlignment.Start, MainAxisAlignment.Start, buttons)),
                    ]);
                }
                else
                {
                    // The narrow column stretches the gauge to the full board width.
                    controls = new Column(AtlasUi.Sp3, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min,
                        [gauge, new Wrap(FlexDirection.Horizontal, 8, 8, MainAxisAlignment.Start,
                            CrossAxisAlignment.Start, MainAxisAlignment.Start, buttons)]);
                }
                papers = new Column(AtlasUi.Sp3, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min,
                    [Identity(ship, null), controls]);
            }

            // Owner rules only exist for the player's own vessel; for any other, the papers are
            // used alone without an extra column.
            List<Widget> ownerRules = [.. OwnHullRules(ship)];
            Widget papersBlock = ownerRules.Count > 0
                ? new Column(4, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, [papers, .. ownerRules])
                : papers;

            // The outer container swaps panel and border colours at once on hover, while the inner
            // AnimatedContainer fades its hover tint over AtlasUi.Medium with an ease-out curve.
            // The padding lives on the inner box, so the tint fills the padded area.
            return new Container(new BoxStyle
            {
                Color = _hovered ? AtlasPalette.PanelRaised : AtlasPalette.Panel,
                BorderColor = AtlasPalette.BurnishedGold.WithAlpha(_hovered ? 0.45f : 0.24f),
                BorderThickness = 1f,
            }, new AnimatedContainer(
                new BoxStyle
                {
                    Color = _hovered ? AtlasPalette.StateHover : Vector4.Zero,
                    Padding = EdgeInsets.Only(pad, pad, pad, pad),
                },
                AtlasUi.Medium, Curves.EaseOutCubic,
                child: papersBlock));
        }

        /// <summary>Her nameplate: the tier medallion, her name (in full on hover), and
        /// tier, voyages and status beneath it.</summary>
        internal static Widget Identity(AtlasShipVm ship, float? nameWidth) => new Row(0, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, [
            Medallion(AtlasUi.Roman(ship.Tier)),
            new SizedBox(width: AtlasUi.Sp3),
            new Expanded(new Column(2, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min, [
                new Tooltip(new SizedBox(width: nameWidth, child: new Text(ship.Name, AtlasUi.Stamped(AtlasUi.Title with
                {
                    FontSize = 28f,
                    Align = TextAlignment.Start,
                    SoftWrap = true,
                    Overflow = TextOverflow.Clip,
                }, AtlasPalette.GoldBright))),
                    new Text(ship.Name, AtlasUi.Body)),
                new Wrap(FlexDirection.Horizontal, 6, 2, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisAlignment.Start, [
                    new Text(Lang.Get("belvarex:shiptrading-gui-tier-n", AtlasUi.Roman(ship.Tier)) + " · "
                             + Lang.Get("belvarex:shiptrading-gui-ship-voyages-n", ship.CompletedVoyages),
                             AtlasUi.Caption with { SoftWrap = true }),
                    new Text("· " + Lang.Get(FleetStatus.Key(ship.Status)).ToUpperInvariant(),
                             AtlasUi.Caption with
                             {
                                 Color = FleetStatus.Tone(ship.Status),
                                 SoftWrap = true,
                             }),
                ]),
            ])),
        ]);

        /// <summary>The rules a player-owned hull answers to, set beside her papers: the
        /// owner's share, no insurance, and the wreck rule.</summary>
        private static IEnumerable<Widget> OwnHullRules(AtlasShipVm ship)
        {
            // Rules are only yielded for the player's own vessel; for any other the sequence is
            // empty.
            if (!ship.IsMine) yield break;
            // A missing mod system or data reads as 0. The value is multiplied by 100 and rounded,
            // so 0.25 shows as 25.
            float share = AtlasGuiModSystem.Instance?.Data?.OwnerSharePercent ?? 0;
            yield return RuleLine(Lang.Get("belvarex:shiptrading-gui-ship-owner-share", (int)Math.Round(share * 100f)));
            yield return RuleLine(Lang.Get("belvarex:shiptrading-gui-ship-no-insurance"));
            yield return RuleLine(Lang.Get("belvarex:shiptrading-gui-ship-wreck-rule"));
        }

        private static Widget RuleLine(string text) => new Text(text,
            AtlasUi.Caption with { Color = AtlasPalette.VellumMuted, SoftWrap = true });

        /// <summary>Her tier struck on a small brass medallion, grounded on the board by a
        /// soft shadow.</summary>
        internal static Widget Medallion(string glyph, float size = 32f) => new Container(new BoxStyle
        {
            Width = size,
            Height = size,
            Gradient = AtlasUi.BrassFace(false),
            BorderThickness = 1f,
            BorderColor = AtlasPalette.GoldDeep,
            CornerRadius = new Vector4(4f),
            BoxShadows = [new BoxShadow(AtlasPalette.NightDeep.WithAlpha(0.45f), new Vector2(0, 1), 3)],
        }, new Center(new Text(glyph, AtlasUi.Label with { FontSize = size * 0.47f, FontFamily = RegalFace, Color = AtlasPalette.IronGallInk })));

        /// <summary>Her overall condition as a labelled gauge, in red once she is worn.</summary>
        private static Widget BuildGauge(AtlasShipVm ship, bool low) => new Column(8, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, [
            new Row(0, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Max, [
                new Text(Lang.Get("belvarex:shiptrading-gui-ship-upgrade-hull").ToUpperInvariant(),
                    AtlasUi.Caption with { FontSize = 14f }),
                new Expanded(new SizedBox()),
                new Text($"{Math.Round(ship.Condition * 100f)}%", AtlasUi.Label with
                {
                    FontFamily = RegalFace,
                    Color = low ? AtlasPalette.SignalRed : AtlasPalette.BurnishedGold,
                })]),
            new AtlasGauge(ship.Condition, low, 10f),
        ]);

        /// <summary>
        /// Shares the action rules with code outside the card by delegating to BuildActionsFor with
        /// the card's actions.
        /// </summary>
        private List<Widget> BuildActions(AtlasShipVm ship, bool damaged) => BuildActionsFor(ship, Widget.Actions);
    }

    /// <summary>One wear track as plain facts: part, name, percentage, whether she is worn
    /// there, the repair bill, and whether a repair can be asked for - or why not.</summary>
    internal readonly record struct TrackRow(
        ShipPart Part,
        string Name,
        string PercentText,
        bool Worn,
        string Bill,
        bool HasControl,
        bool Enabled,
        string DisabledReason);

    /// <summary>Just the paper - class mark, nameplate, status seal and status, and the
    /// three wear tracks with their repairs.</summary>
    private sealed class PapersOnly(AtlasShipVm ship, IAtlasActions actions, float width)
        : StatefulWidget(null)
    {
        public AtlasShipVm Ship { get; } = ship;
        public IAtlasActions Actions { get; } = actions;
        public float Width { get; } = width;

        public override State CreateState() => new PapersOnlyState();

        private class PapersOnlyState : State<PapersOnly>
        {
            public override Widget Build(BuildContext context)
            {
                AtlasShipVm ship = Widget.Ship;
                float width = Widget.Width;
                // Padding follows the same rule as the card's board, and inner is the width left
                // for each track; e.g. a width of 420 gives pad 12 and inner 396.
                float pad = width >= PapersRow ? 16f : AtlasUi.Sp3;
                float inner = width - pad * 2;
                Vector4 ink = AtlasPalette.IronGallInk;
                Vector4 inkMuted = ink.WithAlpha(0.72f);
                Vector4 tone = FleetStatus.Tone(ship.Status);

                return new Container(new BoxStyle
                    {
                        Width = width,
                        Color = AtlasPalette.FreshVellum.WithAlpha(0.96f),
                        BorderColor = ink.WithAlpha(Worn),
                        BorderThickness = 1f,
                        BoxShadows = AtlasUi.RestShadow,
                    },
                    new Padding(EdgeInsets.All(pad),
                        new Column(AtlasUi.Sp3, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, [
                            // Class mark, name and class line, then the status seal.
                            new Row(0, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, [
                                ClassMark(ship.Tier, ink),
                                new SizedBox(width: AtlasUi.Sp3),
                                new Expanded(new Column(2, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min, [
                                    new Text(ship.Name, AtlasUi.Title with
                                    {
                                        FontSize = 26f,
                                        Color = ink,
                                        SoftWrap = true,
                                        MaxLines = 1,
                                        Overflow = TextOverflow.Clip,
                                    }),
                                    new Text(
                                        Lang.Get(ClassKey(ship.Tier)) + " · " + Lang.Get("belvarex:shiptrading-gui-ship-voyages-n", ship.CompletedVoyages),
                                        AtlasUi.Caption with { FontSize = 14f, Color = inkMuted })])),
                                new SizedBox(width: AtlasUi.Sp3),
                                AtlasMaterials.Seal(tone, 34f),
                            ]),
                            // Status as a word, in red when she is damaged.
                            new Text(Lang.Get(FleetStatus.Key(ship.Status)).ToUpperInvariant(), AtlasUi.Label with
                            {
                                FontSize = 16f,
                                Weight = FontWeight.Medium,
                                Color = ship.Status == AtlasShipStatus.Damaged ? AtlasPalette.SignalRed : ink,
                            }),
                            new Column(AtlasUi.Sp3, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, [
                                TrackRow(ShipPart.Hull, inner, ink, inkMuted),
                                TrackRow(ShipPart.Sails, inner, ink, inkMuted),
                                TrackRow(ShipPart.Crew, inner, ink, inkMuted),
                            ]),
                        ])));
            }

            /// <summary>Her tier as a numeral in a thin ink square.</summary>
            private static Widget ClassMark(int tier, Vector4 ink) => new Container(new BoxStyle
            {
                Width = 26f,
                Height = 26f,
                BorderThickness = 1f,
                BorderColor = ink.WithAlpha(0.55f),
            }, new Align(Alignment.Center, new Text(AtlasUi.Roman(tier), AtlasUi.Label with
            {
                FontSize = 18f,
                Weight = FontWeight.Medium,
                FontFamily = RegalFace,
                Color = ink,
            })));

            /// <summary>One wear track: name and percentage over an ink rule; where a repair
            /// is on offer, the bill and the repair chip sit beside the rule when it stays
            /// long enough, and wrap below it when it does not.</summary>
            private Widget TrackRow(ShipPart part, float ruleWidth, Vector4 ink, Vector4 inkMuted)
            {
                AtlasShipVm ship = Widget.Ship;
                Vintagestory.API.Client.IClientWorldAccessor world = AtlasGuiModSystem.Instance?.Capi?.World;
                List<AtlasItemAmount> cost = ship.RepairCostOf(part);
                // Payment is treated as possible when there is no bill, and otherwise checked
                // against the current player, who may be absent when there is no client world.
                TrackRow track = TrackRowOf(ship, part, Widget.Actions != null,
                    cost is null || cost.Count <= 0 || ship.CanAfford(cost, world?.Player));
                float wear = WearOf(ship, part);

                Widget head = new Row(0, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Max, [
                    new Text(track.Name.ToUpperInvariant(), AtlasUi.Caption with
                    {
                        FontSize = 14f,
                        Color = inkMuted,
                    }),
                    new Expanded(new SizedBox()),
                    AtlasUi.Figures(track.PercentText, AtlasUi.Label with
                    {
                        FontSize = 16f,
                        FontFamily = RegalFace,
                        Color = track.Worn ? AtlasPalette.SignalRed : ink,
                    }),
                ]);
                // A part at full condition shows only its name, percentage and a full-width rule.
                if (!track.HasControl)
                    return new Column(3, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min,
                        [head, InkRule(ruleWidth, wear, track.Worn, ink)]);

                Widget chip = RepairChip(ship, track, Widget.Actions, ink);
                // The bill is measured before layout, so the decision below can use its width.
                float billWidth = cost is not null && cost.Count > 0
                    ? ShipBill.Measure(cost, world)
                    : 0f;
                // Reserve space for the chip, the bill (when present) and the 8-pixel gaps. E.g.
                // inner 400, chip 90 and bill 120 give a reserve of 226 and a rule of 174, which
                // is at least 160, so everything stays on one line. With inner 300 only 74 is
                // left, and the bill and chip wrap below a full-width rule.
                float chipReserve = 8f + ChipWidth() + (billWidth <= 0 ? 0 : 8f + billWidth);
                float availableRule = ruleWidth - chipReserve;
                List<Widget> bill = cost is not null && cost.Count > 0
                    ? cost.Select(entry => (Widget)new ShipBillEntry(entry, inkMuted, world, ShipBill.IconSize)).ToList()
                    : null;
                if (availableRule >= MinRule)
                {
                    List<Widget> plates = [
                        new SizedBox(width: availableRule,
                            child: InkRule(availableRule, wear, track.Worn, ink)),
                        new SizedBox(width: 8f),
                    ];
                    if (bill is not null)
                    {
                        // The bill entries sit in a non-wrapping row here; the reserve already
                        // counted their measured width.
                        plates.Add(new Row(8, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min, bill));
                        plates.Add(new SizedBox(width: 8f));
                    }
                    plates.Add(chip);
                    return new Column(3, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, [
                        head,
                        new Row(0, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, plates),
                    ]);
                }

                List<Widget> wrap = [];
                if (bill is not null)
                    wrap.Add(new Wrap(FlexDirection.Horizontal, 8, 2, MainAxisAlignment.Start,
                        CrossAxisAlignment.Start, MainAxisAlignment.Start, bill));
                // In the wrapped layout the chip gets its own row under the bill, so it keeps its
                // natural width in the stretching column.
                wrap.Add(new Row(0, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min, [chip]));
                List<Widget> lines = [head, InkRule(ruleWidth, wear, track.Worn, ink)];
                lines.AddRange(wrap);
                return new Column(3, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, lines);
            }

            private static float ChipWidth() => Gui.Rendering.Text.TextLayoutHelper.MeasureText(
                Lang.Get("belvarex:atlas-btn-repair").ToUpperInvariant(), RegalFace, 15f, FontWeight.Medium).X + 24f + 2f;

            private static Widget RepairChip(AtlasShipVm ship, TrackRow row, IAtlasActions actions, Vector4 ink)
            {
                string label = Lang.Get("belvarex:atlas-btn-repair").ToUpperInvariant();
                TextStyle face = AtlasUi.Label with { FontSize = 15f };
                // A refused repair shows a flat, faded chip, and DisabledAction is given the
                // reason from TrackRowOf.
                if (!row.Enabled)
                {
                    BoxStyle disabled = new()
                    {
                        BorderThickness = 1f,
                        BorderColor = ink.WithAlpha(0.28f),
                        CornerRadius = new Vector4(3f),
                        Padding = EdgeInsets.Symmetric(4, 12),
                        Color = ink.WithAlpha(0.05f),
                    };
                    face = face with { Color = ink.WithAlpha(0.45f) };
                    return AtlasUi.DisabledAction(new Container(disabled,
                        new Text(label, face)), row.DisabledReason);
                }

                // The repair is only sent once the hold completes. The builder redraws the chip at
                // each progress value: the border darkens from 0.5 to 0.8 alpha, and past 0.55 the
                // label turns vellum to read against the ink.
                return new AtlasHoldButton(() => actions?.RepairShip(ship.Id, row.Part),
                    progress =>
                    {
                        BoxStyle style = new()
                        {
                            BorderThickness = 1f,
                            BorderColor = ink.WithAlpha(0.5f + 0.3f * progress),
                            CornerRadius = new Vector4(3f),
                            Padding = EdgeInsets.Symmetric(4, 12),
                            ClipBehavior = ClipBehavior.AntiAlias,
                            Gradient = InkSweep(ink, progress),
                        };
                        TextStyle currentFace = face with
                        {
                            Color = progress > 0.55f ? AtlasPalette.FreshVellum : ink,
                        };
                        return new Container(style, new Text(label, currentFace));
                    });
            }

            /// <summary>The hold's progress as ink laid across the chip from the left, with
            /// a sharp edge at the frontier and bare chip to its right.</summary>
            private static Gradient InkSweep(Vector4 ink, float progress)
            {
                // The frontier is kept at least 0.001 so that at zero progress the stops stay
                // ordered. E.g. progress 0.4 lays ink up to 0.4 and clears it from 0.401, which
                // leaves a sharp edge.
                float frontier = Math.Clamp(progress, 0.001f, 1f);
                return new LinearGradient(0f,
                    new GradientStop(ink.WithAlpha(0.3f), 0f),
                    new GradientStop(ink.WithAlpha(0.3f), frontier),
                    new GradientStop(ink.WithAlpha(0f), Math.Min(frontier + 0.001f, 1f)));
            }

            /// <summary>A faint ink rule filled to her condition in the part, in red once
            /// she is worn there.</summary>
            private static Widget InkRule(float width, float wear, bool low, Vector4 ink)
            {
                // Both inputs are clamped, so a negative width draws nothing instead of failing,
                // and wear outside 0 to 1 never over- or under-fills. E.g. width 300 at wear 0.62
                // fills 186.
                float ruleWidth = Math.Max(0, width);
                float share = Math.Clamp(wear, 0f, 1f);
                float filled = ruleWidth * share;
                return new Container(new BoxStyle { Height = 5f, Color = ink.WithAlpha(0.18f) },
                    new Align(Alignment.CenterLeft,
                        new SizedBox(filled, 5f, new Container(new BoxStyle { Color = low ? AtlasPalette.SignalRed : ink.WithAlpha(0.85f) }))));
            }

            // Translation key for her tier's class name.
            internal static string ClassKey(int tier) => tier switch
            {
                1 => "belvarex:atlas-tier-barge",
                2 => "belvarex:atlas-tier-brig",
                _ => "belvarex:atlas-tier-galleon"
            };
        }
    }
}
