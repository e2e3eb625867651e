/*
 * Badge tones from Info to Danger; Info is the zero default.
 */
namespace belvarex.ShipWidgets.Atlas.Widgets;

public enum BadgeTone
{
    Info,
    Good,
    Warning,
    Danger
}
