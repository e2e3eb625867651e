using OpenTK.Mathematics;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>Resolved geometry for one prerequisite line, in stage coordinates.</summary>
public readonly record struct ShipyardLinkData(
    Vector2 From,
    Vector2 To,
    bool Active,
    Vector4 Branch,
    Vector2? Control = null,
    bool Gate = false);
