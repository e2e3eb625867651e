/*
 * Stat fold modes: additive, multiplicative or maximum; Additive is zero.
 */
namespace belvarex.ShipTrading;

public enum StatFold
{
    Additive,
    Multiplicative,
    Max
}
