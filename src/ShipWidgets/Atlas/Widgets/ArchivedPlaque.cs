/*
 * Holds the top and foot colours of the dark plaque gradient, parsed once from hex.
 * AtlasActionButton builds its enabled Primary face and that face's hover and press variants from
 * these two stops.
 */
using OpenTK.Mathematics;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// The dark blued-steel plate at a qualifier's heart — the navy watch-dial gradient from
/// <c>.qualifier-btn</c> / <c>.qz-test</c> in docs/design/ports-atlas.jsx, one authored listing
/// per channel (the CSS gradient runs #232832 → #14171D down the face).
/// Used by <see cref="AtlasActionButton"/> for its enabled Primary face.
/// </summary>
internal static class ArchivedPlaque
{
    internal static readonly Vector4 Top = AtlasPalette.FromHex("#232832");
    internal static readonly Vector4 Foot = AtlasPalette.FromHex("#14171D");
}
