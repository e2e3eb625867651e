/*
 * Describes one upgrade node and turns its state flags into what it looks like. The static
 * resolvers choose the icon, face gradient, rim color and inner rim color, all in the same order
 * of precedence: bought first, then a sealed specialization, then lit (obtainable now), then
 * available, and otherwise locked. GetDiameter, GetShape and GetCornerRadius derive geometry from
 * the node alone, so other code can size and place rings without building a widget.
 * ShipyardNodeWidgetState holds the animated part.
 */
using System;
using Gui.Core.Framework;
using Gui.Rendering;
using Gui.Widgets;
using Gui.Widgets.Animations;
using Gui.Widgets.Framework;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using SkiaSharp;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// One upgrade node of the tree: a medallion with the node's own icon, a
/// breathing halo, rims and a hover glint. Its state (bought, available,
/// affordable, locked, read-only) picks the face, rim and icon colors.
/// </summary>
public class ShipyardNodeWidget(
    AtlasUpgradeNodeVm node,
    bool bought,
    bool available,
    bool affordable,
    bool specLocked,
    bool missingPrereq,
    bool readOnly,
    string disabledReason,
    Action<int>? onHoverEnter,
    Action? onHoverExit,
    Action? onBuyRequested) : StatefulWidget
{
    // ---- animation constants ---------------------------------------------------

    /// <summary>Breath loop: the halo alpha oscillates across this span.</summary>
    internal static readonly TimeSpan BreathDuration = TimeSpan.FromMilliseconds(1100);

    /// <summary>Hover scale ramp.</summary>
    internal static readonly TimeSpan HoverScaleDuration = TimeSpan.FromMilliseconds(140);

    internal static readonly TimeSpan GlintDuration = TimeSpan.FromMilliseconds(400);

    internal static readonly TimeSpan WaveDuration = TimeSpan.FromMilliseconds(2000);

    /// <summary>
    /// WaveMax is set equal to this, so waves end at the same scale as the halo.
    /// </summary>
    internal const float HaloOversize = 1.45f;

    internal const float HaloAlphaMin = 0.35f;
    internal const float HaloAlphaMax = 0.9f;

    internal const float HaloBreathMagnitude = 0.04f;

    // ---- medallion geometry ----------------------------------------------------

    public const float NodeDiameter = 54f;
    public const float KeystoneDiameter = 74f;
    public const float SpecDiameter = 74f;
    public const float CenterDiameter = 74f;

    public const float PaintedReach = 1.508f;

    /// <summary>Locked specializations show this sealed icon instead of the
    /// real one.</summary>
    public const string SealedIcon = "46_sealed_padlock.png";

    internal const float HaloThickness = 1.6f;
    internal const float HaloBlurFactor = 0.09f;
    internal const float RimThickness = 2f;
    /// <summary>
    /// The rim is one pixel thicker once a node is bought.
    /// </summary>
    internal const float RimThicknessBought = 3f;

    internal const float PlateRecessFactor = 0.18f;

    /// <summary>Missing-prerequisite ring diameter as a multiple of the cell.</summary>
    internal const float MissingRingFactor = 1.24f;
    /// <summary>
    /// Stroke width of the ring drawn at 1.24 times the cell.
    /// </summary>
    internal const float MissingRingThickness = 2.2f;

    internal const float BoughtGlowBlurFactor = 0.3f;
    internal const float BoughtGlowAlpha = 0.5f;

    /// <summary>Icon diameter as a fraction of the cell.</summary>
    internal const float IconDiameterFactor = 0.58f;

    /// <summary>Inset second rim diameter, a fraction of the cell.</summary>
    internal const float InnerRimDiameterFactor = 0.76f;
    internal const float InnerRimThickness = 1f;

    internal const float GlowDiameterFactor = 0.9f;
    internal const float GlowBlurFactor = 0.22f;
    internal const float GlowAlphaInteractive = 0.75f;
    /// <summary>
    /// The glow is weaker on locked nodes than on interactive ones.
    /// </summary>
    internal const float GlowAlphaLocked = 0.3f;

    /// <summary>Hover scale for interactive nodes; locked nodes scale less.</summary>
    internal const float HoverScaleInteractive = 1.09f;
    internal const float HoverScaleLocked = 1.03f;

    internal const float GlintSizeFactor = 0.5f;

    /// <summary>
    /// Opacity for the icon on locked nodes.
    /// </summary>
    private const float IconAlphaLocked = 0.75f;
    /// <summary>
    /// Opacity for the icon on nodes that are available but not lit.
    /// </summary>
    private const float IconAlphaDim = 0.85f;

    /// <summary>Number of staggered waves.</summary>
    internal const int WaveCount = 2;

    /// <summary>
    /// Defined from HaloOversize, so changing one changes both.
    /// </summary>
    internal const float WaveMax = HaloOversize;

    public AtlasUpgradeNodeVm Node { get; } = node;
    public bool Bought { get; } = bought;
    public bool Available { get; } = available;
    /// <summary>
    /// Copied from the node when the widget is built and never read from it again.
    /// </summary>
    public bool Keystone { get; } = node.Keystone;
    public bool Specialization { get; } = node.Specialization;
    public bool SpecLocked { get; } = specLocked;
    public bool MissingPrereq { get; } = missingPrereq;
    public bool ReadOnly { get; } = readOnly;
    public string DisabledReason { get; } = disabledReason;
    public bool Affordable { get; } = affordable;
    public Action<int>? OnHoverEnter { get; } = onHoverEnter;
    public Action? OnHoverExit { get; } = onHoverExit;
    public Action? OnBuyRequested { get; } = onBuyRequested;

    /// <summary>
    /// The four faces before purchase share the same highlight center and radius, so only their
    /// colors differ between states.
    /// </summary>
    private static readonly Gradient FaceReady = new RadialGradient(
        new Vector2(0.35f, 0.3f), 0.68f,
        new GradientStop(AtlasPalette.FromHex("#26314A"), 0f),
        new GradientStop(AtlasPalette.FromHex("#151C2C"), 1f));

    private static readonly Gradient FaceDim = new RadialGradient(
        new Vector2(0.35f, 0.3f), 0.68f,
        new GradientStop(AtlasPalette.FromHex("#1B2233"), 0f),
        new GradientStop(AtlasPalette.FromHex("#101623"), 1f));

    private static readonly Gradient FaceLocked = new RadialGradient(
        new Vector2(0.35f, 0.3f), 0.68f,
        new GradientStop(AtlasPalette.FromHex("#151A27"), 0f),
        new GradientStop(AtlasPalette.FromHex("#0C101A"), 1f));

    private static readonly Gradient FaceSpecLocked = new RadialGradient(
        new Vector2(0.35f, 0.3f), 0.68f,
        new GradientStop(AtlasPalette.FromHex("#2A1B1F"), 0f),
        new GradientStop(AtlasPalette.FromHex("#150E11"), 1f));

    /// <summary>
    /// A tighter radius and a third, mid stop make the bought face read as polished gold.
    /// </summary>
    internal static readonly Gradient FaceBought = new RadialGradient(
        new Vector2(0.35f, 0.3f), 0.62f,
        new GradientStop(AtlasPalette.FromHex("#E8D5A7"), 0f),
        new GradientStop(AtlasPalette.BurnishedGold, 0.55f),
        new GradientStop(AtlasPalette.GoldDeep, 1f));

    public override State CreateState() => new ShipyardNodeWidgetState();

    /// <summary>
    /// The special diameter applies only when the codename matches and the node is a keystone. A
    /// node that is both specialization and keystone takes SpecDiameter. All three large sizes are
    /// currently 74, so only plain nodes differ at 54.
    /// </summary>
    public static float GetDiameter(AtlasUpgradeNodeVm node) =>
        node.Codename == "center-ships-bell" && node.Keystone ? CenterDiameter :
        node.Specialization ? SpecDiameter :
        node.Keystone ? KeystoneDiameter : NodeDiameter;

    /// <summary>Specialization = hexagon, keystone = octagon, plain =
    /// circle.</summary>
    public static MedallionShape GetShape(AtlasUpgradeNodeVm node) =>
        node.Specialization ? MedallionShape.Hexagon :
        node.Keystone ? MedallionShape.Octagon : MedallionShape.Circle;

    /// <summary>Corner radius of the painted medallion, so an outward ring can
    /// sit flush with it (d/2 for the circle).</summary>
    public static float GetCornerRadius(AtlasUpgradeNodeVm node) =>
        ShipyardMedallion.CornerRadius(GetShape(node), GetDiameter(node));

    /// <summary>
    /// The sealed icon replaces the real one only when the node is both a specialization and
    /// spec-locked. Otherwise the node's own path is used.
    /// </summary>
    internal static string ResolveIconPath(ShipyardNodeWidget w) =>
        w is { Specialization: true, SpecLocked: true }
            ? SealedIcon
            : w.Node.IconPath;

    /// <summary>Lit = obtainable now: available, affordable and not
    /// read-only.</summary>
    internal static bool Lit(ShipyardNodeWidget w) =>
        w.Available && w.Affordable && !w.ReadOnly;

    internal static Vector4 ResolveIconTint(ShipyardNodeWidget w)
    {
        // Bought wins over every other flag, including a spec lock.
        if (w.Bought) return AtlasPalette.IronGallInk;
        if (w is { Specialization: true, SpecLocked: true })
            return AtlasPalette.VellumMuted.WithAlpha(IconAlphaLocked);

        // An available node that is unaffordable or read-only gets the dimmed gold. A node that is
        // not available gets the muted locked tint.
        return Lit(w)
            ? AtlasPalette.GoldBright
            : w.Available
                ? AtlasPalette.BurnishedGold.WithAlpha(IconAlphaDim)
                : AtlasPalette.VellumMuted.WithAlpha(IconAlphaLocked);
    }

    internal static Vector4 ResolveRimColor(ShipyardNodeWidget w)
    {
        if (w.Bought) return AtlasPalette.GoldBright;
        // A locked specialization shows a half-transparent red rim.
        if (w is { Specialization: true, SpecLocked: true }) return AtlasPalette.SignalRed.WithAlpha(0.55f);
        if (Lit(w))
            return AtlasPalette.GoldBright;
        // Nodes that are not lit take their branch color at alpha 0.8 if available and 0.4 if not.
        return w.Available
            ? AtlasPalette.Branch(w.Node.SpecializationGroup).WithAlpha(0.8f)
            : AtlasPalette.Branch(w.Node.SpecializationGroup).WithAlpha(0.4f);
    }

    /// <summary>
    /// Follows the same precedence as ResolveRimColor, at lower alphas.
    /// </summary>
    internal static Vector4 ResolveInnerRimColor(ShipyardNodeWidget w)
    {
        if (w.Bought) return AtlasPalette.GoldBright.WithAlpha(0.55f);
        if (w is { Specialization: true, SpecLocked: true }) return AtlasPalette.SignalRed.WithAlpha(0.28f);
        if (Lit(w))
            return AtlasPalette.GoldBright.WithAlpha(0.4f);
        return w.Available
            ? AtlasPalette.Branch(w.Node.SpecializationGroup).WithAlpha(0.3f)
            : AtlasPalette.VellumMuted.WithAlpha(0.18f);
    }

    /// <summary>
    /// The gradient instances are static, so every node in a given state shares the same object.
    /// </summary>
    internal static Gradient ResolveFace(ShipyardNodeWidget w)
    {
        if (w.Bought) return FaceBought;
        if (w is { Specialization: true, SpecLocked: true }) return FaceSpecLocked;
        return Lit(w)
            ? FaceReady
            : w.Available
                ? FaceDim
                : FaceLocked;
    }
}
