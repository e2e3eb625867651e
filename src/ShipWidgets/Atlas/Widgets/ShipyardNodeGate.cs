/*
 * Shipyard node gate reasons; None, the zero value, means no gate.
 */
namespace belvarex.ShipWidgets.Atlas.Widgets;

internal enum ShipyardNodeGate
{
    None,
    ReadOnly,
    KeystoneTaken,
    SpecLocked,
    Voyages,
    NodeCap,
    Prerequisites
}
