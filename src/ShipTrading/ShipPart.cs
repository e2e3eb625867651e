/*
 * Ship parts; the part argument to IAtlasActions.RepairShip.
 */
namespace belvarex.ShipTrading;

public enum ShipPart
{
    Hull,
    Sails,
    Crew
}
