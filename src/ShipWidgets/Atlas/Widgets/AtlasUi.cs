/*
 * Holds the shared styling and small widget builders that the ship trading pages compose, with
 * nothing stored beyond static readonly values. Text styles derive from one another with `with`
 * expressions, so each helper copies a base style and overrides only a few fields. Surface
 * gradients and shadow arrays are built once and handed out as shared instances. The widget
 * helpers (figure runs, scroll area, plates, section headers, reading column, empty state,
 * staggered reveal, tier badge, disabled action) each return a fresh widget tree and keep no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Gestures;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Overlay;
using Gui.Widgets.Painting;
using Gui.Widgets.Scroll;
using belvarex.ShipTrading;
using OpenTK.Mathematics;
using Transform = Gui.Widgets.Painting.Transform;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// The Atlas Ui layer — shared typography, motion, surfaces, and the reusable
/// pieces the module's pages are composed from: serif figures, the transition
/// timings, the panel and brass faces.
///
/// <para><b>Typography.</b> The body face is EB Garamond throughout.</para>
/// </summary>
internal static class AtlasUi
{
    // ------------------------------------------------------------------
    // Motion — the page transitions use M3's measured motion catalogue.
    // ------------------------------------------------------------------

    /// <summary>Small, functional movements — a glow settling, a highlight sliding.</summary>
    internal static readonly TimeSpan Fast = TimeSpan.FromMilliseconds(140);

    /// <summary>The ordinary one-sided move.</summary>
    internal static readonly TimeSpan Medium = TimeSpan.FromMilliseconds(190);

    /// <summary>A page or control coming to rest — arrival still carries a hair of weight.</summary>
    internal static readonly TimeSpan Enter = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// All four family constants hold the same string, so switching between them changes nothing
    /// today; Figures still forces UiFont on digit runs, which matters only when a caller passes a
    /// style set in another family.
    /// </summary>
    internal const string UiFont = "EB Garamond";
    internal const string ChipFont = "EB Garamond";
    internal const string BookFont = "EB Garamond";
    internal const string DataFont = "EB Garamond";

    // ------------------------------------------------------------------
    // Spacing grid and corner radii.
    // ------------------------------------------------------------------

    internal const float Sp1 = 4f;
    /// <summary>
    /// Sp1 through Sp4 step by 4 and Sp5 and Sp6 by 8; SectionHeader, EmptyState and the Column
    /// gaps draw their insets from this scale.
    /// </summary>
    internal const float Sp2 = 8f;
    internal const float Sp3 = 12f;
    internal const float Sp4 = 16f;
    internal const float Sp5 = 24f;
    internal const float Sp6 = 32f;

    /// <summary>
    /// Plate and TierBadge set their corner radii as literals (4 and 3) rather than reading these
    /// constants, so changing a constant here does not reach them.
    /// </summary>
    internal const float PanelRadius = 6f;
    internal const float ChipRadius = 3f;

    // ------------------------------------------------------------------
    // Typography — a single declared roman face, EB Garamond throughout.
    // ------------------------------------------------------------------

    /// <summary>Masthead. The smallest size a wordmark still wears its serifs cleanly.</summary>
    internal static readonly TextStyle Display = new()
    {
        FontSize = 35f,
        FontFamily = UiFont,
        Weight = FontWeight.SemiBold,
        Color = AtlasPalette.Vellum,
        SoftWrap = false,
        MaxLines = 1,
        Overflow = TextOverflow.Ellipsis,
    };

    /// <summary>Page titles ("Ship Helm").</summary>
    internal static readonly TextStyle Headline = new()
    {
        FontSize = 28f,
        FontFamily = UiFont,
        Weight = FontWeight.SemiBold,
        Color = AtlasPalette.Vellum,
        SoftWrap = false,
        MaxLines = 1,
        Overflow = TextOverflow.Ellipsis,
    };

    /// <summary>Panel and dialog titles.</summary>
    internal static readonly TextStyle Title = new()
    {
        FontSize = 21f,
        FontFamily = UiFont,
        Weight = FontWeight.SemiBold,
        Color = AtlasPalette.Vellum,
        SoftWrap = false,
        MaxLines = 1,
        Overflow = TextOverflow.Ellipsis,
    };

    /// <summary>Row names, populated-state headlines.</summary>
    internal static readonly TextStyle Subtitle = new()
    {
        FontSize = 20f,
        FontFamily = UiFont,
        Weight = FontWeight.Medium,
        Color = AtlasPalette.Vellum,
        SoftWrap = false,
        MaxLines = 1,
        Overflow = TextOverflow.Ellipsis,
    };

    /// <summary>Reading text — narratives, report lines, field body.</summary>
    internal static readonly TextStyle Body = new()
    {
        FontSize = 17f,
        FontFamily = UiFont,
        Color = AtlasPalette.Vellum,
        Boldness = 0.04f,
    };

    /// <summary>Field labels, chip text, table headers — with a hair of weight to survive SDF.</summary>
    internal static readonly TextStyle Label = new()
    {
        FontSize = 16f,
        FontFamily = UiFont,
        Weight = FontWeight.Medium,
        Color = AtlasPalette.Vellum,
        SoftWrap = false,
        MaxLines = 1,
        Overflow = TextOverflow.Ellipsis,
    };

    /// <summary>Meta lines, hints, timestamps.</summary>
    internal static readonly TextStyle Caption = new()
    {
        FontSize = 15.5f,
        FontFamily = UiFont,
        Color = AtlasPalette.Vellum.WithAlpha(0.75f),
        Boldness = 0.03f,
        SoftWrap = false,
        MaxLines = 1,
        Overflow = TextOverflow.Ellipsis,
    };

    // ------------------------------------------------------------------
    // The wordmark treatment and the page furnishings.
    // ------------------------------------------------------------------

    /// <summary>The masthead wordmark inside the gold plate.</summary>
    internal static TextStyle Stamped(TextStyle style, Vector4 glow) => style with
    {
        Boldness = 0.12f,
        OutlineWidth = 0.06f,
        OutlineColor = AtlasPalette.NightDeep.WithAlpha(0.9f),
        GlowWidth = 0.10f,
        GlowColor = glow.WithAlpha(0.55f),
    };

    /// <summary>
    /// A numeric run set in serif figures: every digit group becomes its own Text,
    /// set in the body face at medium weight.
    /// </summary>
    internal static Widget Figures(string text, TextStyle style)
    {
        // Figures walks the string once, splitting it into alternating digit and non-digit runs
        // that each become one Text, so a number can take a heavier weight than the words around
        // it.
        var children = new List<Widget>();
        var sb = new StringBuilder();
        var runDigits = false;
        void Flush()
        {
            // This guard keeps the final Flush from adding an empty Text, which would otherwise
            // happen for empty input.
            if (sb.Length == 0)
            {
                return;
            }
            // Only digit runs are restyled; non-digit runs keep the caller's style unchanged.
            children.Add(new Text(sb.ToString(), runDigits ? style with { FontFamily = UiFont, Weight = FontWeight.Medium } : style));
            sb.Clear();
        }
        foreach (var ch in text)
        {
            // Space, %, ., /, : and × count as part of a number only while a digit run is already
            // open, so "12 / 40 gold" yields the run "12 / 40 " (trailing space included) followed
            // by "gold", whereas a leading "%" starts a plain run.
            var digit = char.IsDigit(ch) || (runDigits && ch is ' ' or '%' or '.' or '/' or ':' or '×');
            // The length check stops the first character from flushing an empty builder; a flush
            // happens only when the run kind actually changes.
            if (sb.Length > 0 && digit != runDigits)
            {
                Flush();
            }
            // runDigits is updated only after the flush, so Flush styles the finished run by its
            // own kind, not by the kind of the character that ended it.
            runDigits = digit;
            sb.Append(ch);
        }
        Flush();
        // A single run is returned bare, without a Row; empty input produces no children and falls
        // through to an empty Row.
        return children.Count == 1
            ? children[0]
            : new Row(0f, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Min, children);
    }

    /// <summary>The paper panel face.</summary>
    public static Gradient PaperFace { get; } = new LinearGradient(100f,
        new GradientStop(AtlasMaterialsPalette.Paper, 0f),
        new GradientStop(AtlasMaterialsPalette.PaperDeep, 1f));
    /// <summary>
    /// The panel faces share the 118 angle with the brass faces, so swapping between rest, lit and
    /// faded changes only the colours and never the direction of the light.
    /// </summary>
    private static readonly Gradient PanelFaceRest = new LinearGradient(118f,
        new GradientStop(AtlasPalette.FromHex("#182031"), 0f),
        new GradientStop(AtlasPalette.FromHex("#0F141F"), 1f));
    private static readonly Gradient PanelFaceLit = new LinearGradient(118f,
        new GradientStop(AtlasPalette.FromHex("#222C42"), 0f),
        new GradientStop(AtlasPalette.FromHex("#141B29"), 1f));
    /// <summary>
    /// The faded face keeps the rest face's colours with alpha zero, so it differs from the rest
    /// face only in transparency.
    /// </summary>
    private static readonly Gradient PanelFaceClear = new LinearGradient(118f,
        new GradientStop(AtlasPalette.FromHex("#182031").WithAlpha(0f), 0f),
        new GradientStop(AtlasPalette.FromHex("#0F141F").WithAlpha(0f), 1f));
    /// <summary>
    /// Both accessors return the same static instances on every call; callers must not mutate the
    /// gradients they receive.
    /// </summary>
    internal static Gradient PanelFace(bool hovered) => hovered ? PanelFaceLit : PanelFaceRest;
    internal static Gradient PanelFaceFaded() => PanelFaceClear;

    /// <summary>Brass plate faces — at rest, lit on hover, and faded out.</summary>
    private static readonly Gradient BrassFaceRest = new LinearGradient(118f,
        new GradientStop(AtlasPalette.BurnishedGold, 0f),
        new GradientStop(AtlasPalette.GoldDeep, 1f));
    /// <summary>
    /// The lit brass face moves one step up the gold scale, so its deep stop is the rest face's
    /// bright stop.
    /// </summary>
    private static readonly Gradient BrassFaceLit = new LinearGradient(118f,
        new GradientStop(AtlasPalette.GoldBright, 0f),
        new GradientStop(AtlasPalette.BurnishedGold, 1f));
    /// <summary>
    /// As with the panel, the faded brass face is the rest face's stops at zero alpha.
    /// </summary>
    private static readonly Gradient BrassFaceClear = new LinearGradient(118f,
        new GradientStop(AtlasPalette.BurnishedGold.WithAlpha(0f), 0f),
        new GradientStop(AtlasPalette.GoldDeep.WithAlpha(0f), 1f));
    /// <summary>
    /// Hover selection mirrors PanelFace, again returning shared instances rather than allocating
    /// new ones.
    /// </summary>
    internal static Gradient BrassFace(bool hovered) => hovered ? BrassFaceLit : BrassFaceRest;
    internal static Gradient BrassFaceFaded() => BrassFaceClear;

    /// <summary>
    /// The shared scroll behaviour for the module — a brass rule that keeps
    /// its tray faintly present when the content fits, with the framework owning
    /// the percent mapping, pointer drag, and page steps.
    /// </summary>
    internal static Widget Scroll(ScrollController controller, Widget child) =>
        new Scrollbar(
            controller,
            new SingleChildScrollView(child, controller),
            thickness: 8f,
            trackColor: AtlasPalette.NightDeep.WithAlpha(0.55f),
            thumbColor: AtlasPalette.BurnishedGold.WithAlpha(0.55f))
        {
            AutoHide = false,
        };

    /// <summary>A fixed-size night plate with a faint gold rim, centring its child.</summary>
    internal static Widget Plate(float width, float height, Widget child) => new Container(
        new BoxStyle
        {
            Width = width,
            Height = height,
            Color = AtlasPalette.NightDeep,
            BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.22f),
            BorderThickness = 1f,
            CornerRadius = new Vector4(4f),
        },
        new Center(child));

    // Elevation shadows. Resting panels project a long soft shadow plus a 1 dp
    // top-edge highlight; hover lifts a few dp; press drops into the stage.
    internal static readonly BoxShadow[] RestShadow =
    {
        new(AtlasPalette.NightDeep.WithAlpha(0.45f), new Vector2(0f, 2f), 6f),
        new(new Vector4(1f, 1f, 1f, 0.05f), new Vector2(0f, 1f), 2f, Inset: true),
    };
    /// <summary>
    /// Hover enlarges the drop from a 2 offset and 6 blur to 6 and 16, and doubles the inset
    /// highlight alpha to 0.10.
    /// </summary>
    internal static readonly BoxShadow[] HoverShadow =
    {
        new(AtlasPalette.NightDeep.WithAlpha(0.60f), new Vector2(0f, 6f), 16f),
        new(new Vector4(1f, 1f, 1f, 0.10f), new Vector2(0f, 1f), 2f, Inset: true),
    };
    /// <summary>
    /// Pressed shrinks both layers below the resting values (offset 1, blur 3, highlight alpha
    /// 0.03) so the surface reads as sitting lower than at rest.
    /// </summary>
    internal static readonly BoxShadow[] PressedShadow =
    {
        new(AtlasPalette.NightDeep.WithAlpha(0.30f), new Vector2(0f, 1f), 3f),
        new(new Vector4(1f, 1f, 1f, 0.03f), new Vector2(0f, 1f), 1f, Inset: true),
    };
    /// <summary>
    /// The shared empty array lets callers pick a shadow set without null checks; like the other
    /// arrays, it must not be modified.
    /// </summary>
    internal static readonly BoxShadow[] NoShadow = Array.Empty<BoxShadow>();

    /// <summary>
    /// The section plate — a plank carrying the section title on its leading edge
    /// and, when given, trailing actions pushed to the far end.
    /// </summary>
    internal static Widget SectionHeader(string label, Widget? trailing = null)
    {
        // The label always comes first, with a 12 left inset from Sp3 and an 8 right inset before
        // the Row's own 8 gap.
        var children = new List<Widget>();
        // Title is reused at size 18 rather than its usual 21, keeping its single-line ellipsis so
        // a long label truncates instead of wrapping.
        children.Add(new Padding(
            EdgeInsets.Only(top: 0f, right: 8f, bottom: 0f, left: AtlasUi.Sp3),
            new Text(label, Title with { FontSize = 18f, Color = AtlasPalette.Vellum })));
        // The spacer is added only when there is a trailing widget; without one the Row holds just
        // the label and nothing stretches.
        if (trailing is not null)
        {
            // The Expanded empty box takes all leftover width, which is what pushes the trailing
            // widget to the far end of the plank.
            children.Add(new Expanded(new SizedBox()));
            children.Add(trailing);
        }
        return AtlasMaterials.Plank(
            new Row(8f, crossAxisAlignment: CrossAxisAlignment.Center, children: children));
    }

    /// <summary>
    /// A one-column reading measure: prose stops at a fixed page width rather than
    /// running edge-to-edge on the widest panes.
    /// A bounded <c>Flexible</c> (not an expanded box) keeps the column left-aligned
    /// when the available width is narrower than <see cref="ReadingWidth"/>.
    /// </summary>
    internal const float ReadingWidth = 720f;

    /// <summary>
    /// The Flexible lets the 720-wide box shrink when the Row is narrower, and the Start cross
    /// alignment keeps the child pinned to the top.
    /// </summary>
    internal static Widget ReadingMeasure(Widget child) =>
        new Row(crossAxisAlignment: CrossAxisAlignment.Start, children:
        [
            new Flexible(new SizedBox(ReadingWidth, child: child)),
        ]);

    /// <summary>
    /// A centred, calm empty state — a full sentence with an optional hint line.
    /// </summary>
    internal static Widget EmptyState(string line, string? hint = null)
    {
        // Subtitle and Caption are single-line with ellipsis by default; both are overridden here
        // to SoftWrap with MaxLines 0 so a full sentence can wrap.
        var lines = new List<Widget>
        {
            new Text(line, Subtitle with { Color = AtlasPalette.Vellum, SoftWrap = true, MaxLines = 0 }),
        };
        // A null hint adds no second Text, so the Column then holds only the main line and the Sp2
        // gap never appears.
        if (hint is not null)
        {
            lines.Add(new Text(hint, Caption with { SoftWrap = true, MaxLines = 0 }));
        }
        // The Column uses MainAxisSize.Min so it takes only its content's height, letting Center
        // place the whole block in the middle of the pane.
        return new Center(new Padding(
            EdgeInsets.All(AtlasUi.Sp6),
            new Column(AtlasUi.Sp2, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Min, children: lines)));
    }

    /// <summary>
    /// Staggers one child's page-reveal: a fade and a scale that settle in turn
    /// by the child's index. The fade eases out; the scale eases out with a slight
    /// overshoot before coming to rest.
    /// </summary>
    internal static Widget StaggeredReveal(AnimationController reveal, int index, Widget child)
    {
        // Each index starts 0.08 later, capped at 0.6: index 3 starts at 0.24, and every index
        // from 8 upward (0.64 before the cap) starts together at 0.6.
        var start = Math.Min(0.08 * index, 0.6);
        // Each child's window is 0.4 long but clipped at 1.0, so index 3 runs from 0.24 to 0.64,
        // and every capped index runs from 0.6 to 1.0.
        var fade = new Interval(start, Math.Min(start + 0.4, 1.0), Curves.EaseOutCubic);
        // Both intervals share the same window; only their curves differ, so the fade and the
        // scale begin and end together.
        var pop = new Interval(start, Math.Min(start + 0.4, 1.0), Curves.EaseOutBack);
        return new AnimatedBuilder(reveal, _ =>
        {
            // The controller's value is read inside the builder, so every rebuild picks up the
            // current value rather than the one captured when the widget was made.
            var t = reveal.Value;
            var opacity = (float)fade.Transform(t);
            // Scale runs from 0.94 to 1.0, and because EaseOutBack overshoots past 1, the child
            // briefly grows slightly larger than full size before it settles.
            var scale = 0.94f + (0.06f * (float)pop.Transform(t));
            return new Opacity(opacity, Transform.Scale(child, scale));
        });
    }

    /// <summary>Translation key for a trip-policy radio option.</summary>
    internal static string PolicyLabelKey(VoyagePolicy policy) => policy switch
    {
        VoyagePolicy.Cautious => "belvarex:shiptrading-gui-policy-cautious",
        VoyagePolicy.Risky => "belvarex:shiptrading-gui-policy-risky",
        _ => "belvarex:shiptrading-gui-policy-balanced",
    };

    /// <summary>
    /// Only Arrived and Failed get signal colours; every other status, including any added later,
    /// falls through to burnished gold.
    /// </summary>
    internal static Vector4 OrderStatusColor(AtlasOrderStatus status) => status switch
    {
        AtlasOrderStatus.Arrived => AtlasPalette.SignalGreen,
        AtlasOrderStatus.Failed => AtlasPalette.SignalRed,
        _ => AtlasPalette.BurnishedGold,
    };

    /// <summary>Roman numeral for a trading tier.</summary>
    internal static string Roman(int tier) => tier switch
    {
        1 => "I",
        2 => "II",
        3 => "III",
        _ => tier.ToString(),
    };

    /// <summary>
    /// A tier's badge — the module's tier icon asset on a 1 dp burnished gold rim over
    /// a night plate. Tiers outside the shipped icon set fall back to the roman numeral.
    /// </summary>
    internal static Widget TierBadge(int tier, float size = 26f)
    {
        // Tiers 1 to 3 load the matching icon at 62% of the badge size; any other tier goes
        // through Roman, which returns plain decimal digits for such values, so tier 4 shows "4"
        // at half the badge size.
        var coin = tier is >= 1 and <= 3
            ? (Widget)new Icon("belvarex", $"textures/icons/tier-{tier}.svg", size * 0.62f, AtlasPalette.GoldBright)
            : new Text(Roman(tier), Label with { FontSize = size * 0.5f, Color = AtlasPalette.GoldBright });
        // Width and height are both set from size, so the badge is always square; its rim is drawn
        // more strongly (alpha 0.65) than Plate's (0.22).
        return new Container(
            new BoxStyle
            {
                Width = size,
                Height = size,
                Color = AtlasPalette.NightDeep,
                BorderThickness = 1f,
                BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.65f),
                CornerRadius = new Vector4(3f),
            },
            new Center(coin));
    }

    /// <summary>
    /// Position of <paramref name="selected"/> in an ordered option list (-1 when absent).
    /// The segmented controls key off an index.
    /// </summary>
    internal static int IndexOf<T>(IReadOnlyList<(T Value, string Label)> orders, T selected)
    {
        // The scan is linear and returns the first match, so when values repeat, the earliest
        // option wins.
        for (var i = 0; i < orders.Count; i++)
        {
            // The default comparer handles null values and uses a type's own Equals, so enum and
            // string options compare by value.
            if (EqualityComparer<T>.Default.Equals(orders[i].Value, selected))
            {
                return i;
            }
        }
        // The segmented controls receive -1 when the selection is not among the options, and any
        // indexing they do with it must allow for that.
        return -1;
    }

    /// <summary>
    /// Wraps a disabled action visual so pointer-down still speaks — a muted error
    /// sound and, when a reason is given, an explaining tooltip.
    /// </summary>
    internal static Widget DisabledAction(Widget visual, string? reason)
    {
        // Only pointer-down is handled, playing the sound with 0.25 as its second argument; the
        // action never runs, because nothing else is attached to the visual.
        Widget detector = new GestureDetector(visual, _ => AtlasSounds.Play("ui_error", 0.25f));
        // The tooltip is skipped only when the reason is null; an empty string still produces a
        // tooltip, though one with empty text.
        return reason is null ? detector : new Tooltip(detector, new Text(reason, Caption));
    }
}
