/*
 * Map pin kinds: Open, Locked or Empty; Open is the zero value.
 */
namespace belvarex.ShipWidgets.Atlas.Widgets;

public enum MapPinKind
{
    Open,
    Locked,
    Empty
}
