/*
 * Battle zone phases; Idle is the default zero value.
 */
namespace belvarex.BattleZone;

public enum BattleZonePhase
{
    Idle,
    Waiting,
    Shrinking,
    Paused,
    Completed
}
