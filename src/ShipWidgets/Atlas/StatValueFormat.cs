/*
 * Stat display formats: points, percent, multiplier, count or flag; Points is zero.
 */
namespace belvarex.ShipWidgets.Atlas;

public enum StatValueFormat
{
    Points,
    Percent,
    Multiplier,
    Count,
    Flag
}
