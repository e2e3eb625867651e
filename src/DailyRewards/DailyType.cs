/*
 * Shared float constants for daily rewards code, from 30 down to 13.5.
 */
namespace belvarex.DailyRewards;

internal static class DailyType
{
    internal const float Display = 30;
    internal const float Figure = 18;
    internal const float Row = 15;
    internal const float Note = 13.5f;
}
