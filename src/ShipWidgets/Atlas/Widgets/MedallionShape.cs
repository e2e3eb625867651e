/*
 * Medallion outline shapes: circle, octagon or hexagon; Circle is zero.
 */
namespace belvarex.ShipWidgets.Atlas.Widgets;

public enum MedallionShape
{
    Circle,
    Octagon,
    Hexagon
}
