/*
 * Ship log categories: Voyage, which is zero, and Fleet.
 */
namespace belvarex.ShipTrading;

public enum ShipLogCategory
{
    Voyage,
    Fleet
}
