/*
 * Voyage policy passed to IAtlasActions.BookVoyage; Cautious is the zero value.
 */
namespace belvarex.ShipTrading;

public enum VoyagePolicy
{
    Cautious,
    Balanced,
    Risky
}
