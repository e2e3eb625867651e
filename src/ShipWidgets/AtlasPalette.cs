/*
 * Fixed colour table for the atlas UI, built from six-digit hex strings through the FromHex
 * extension defined here. Translucent state washes are derived from the gold accent. Branch maps a
 * group name to its hue.
 */
using Gui.Rendering;
using OpenTK.Mathematics;

namespace belvarex.ShipWidgets;

/// <summary>
/// The Ledger design system's palette as Vector4 colors (red, green, blue, alpha in 0..1).
///
/// <para><b>Hex-alpha discipline:</b> colors are written as 6-digit hex ("#RRGGBB");
/// translucent colors are derived with <c>WithAlpha</c>.</para>
/// </summary>
public static class AtlasPalette
{
    // Surfaces — brand night
    public static readonly Vector4 NightDeep      = "#0A0E17".FromHex();
    public static readonly Vector4 NightBase      = "#101623".FromHex();
    public static readonly Vector4 Panel          = "#141A28".FromHex();
    public static readonly Vector4 PanelRaised    = "#1B2334".FromHex();
    public static readonly Vector4 MidnightLeather = "#1A1D26".FromHex();

    // Ink & accents
    public static readonly Vector4 BurnishedGold  = "#C5A059".FromHex();
    public static readonly Vector4 GoldBright     = "#E8C36A".FromHex();
    public static readonly Vector4 GoldDeep       = "#A9812F".FromHex();
    public static readonly Vector4 Vellum         = "#E4DAC2".FromHex();
    public static readonly Vector4 VellumMuted    = "#B8AC94".FromHex();
    public static readonly Vector4 SignalRed      = "#D96A6A".FromHex();
    public static readonly Vector4 SignalGreen    = "#74B87A".FromHex();

    // Interactive-state washes (hover/selected): burnished gold at low alpha.
    public static readonly Vector4 StateHover    = BurnishedGold.WithAlpha(0.08f);
    public static readonly Vector4 StateSelected = BurnishedGold.WithAlpha(0.18f);

    // Document colors: ink and fresh vellum.
    public static readonly Vector4 IronGallInk   = "#2B1D0E".FromHex();
    public static readonly Vector4 FreshVellum   = "#F2EAD0".FromHex();

    // Branch hues, chosen so that no branch collides with a status color.
    public static readonly Vector4 BranchRigging  = "#9FB4C4".FromHex();
    public static readonly Vector4 BranchCrew     = "#D9A177".FromHex();
    public static readonly Vector4 BranchHull     = "#A88C6A".FromHex();
    public static readonly Vector4 BranchCenter   = "#C9B27A".FromHex();

    /// <summary>
    /// Matching is exact and case-sensitive; an unknown or null group falls to the default arm and
    /// gets the gold accent.
    /// </summary>
    public static Vector4 Branch(string group) => group switch
    {
        "rigging" => BranchRigging,
        "crew"    => BranchCrew,
        "hull"    => BranchHull,
        "center"  => BranchCenter,
        _         => BurnishedGold,
    };

    /// <summary>Parses a 6-digit "#RRGGBB" string into an opaque color.</summary>
    public static Vector4 FromHex(this string hex)
    {
        // TrimStart removes any number of leading '#', so "C5A059" and "#C5A059" parse alike; a
        // non-hex string makes int.Parse throw.
        int rgb = int.Parse(hex.TrimStart('#'), System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture);
        // Each channel is one byte scaled to 0..1; e.g. "#C5A059" gives red 197/255 ≈ 0.773, green
        // 160/255 ≈ 0.627, blue 89/255 ≈ 0.349.
        float r = ((rgb >> 16) & 0xFF) / 255f;
        float g = ((rgb >> 8) & 0xFF) / 255f;
        float b = (rgb & 0xFF) / 255f;
        // Alpha is always 1 and only the low 24 bits are read, so the input must be exactly six
        // hex digits.
        return new Vector4(r, g, b, 1f);
    }
}
