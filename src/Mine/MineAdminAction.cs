/*
 * Admin operations on a mine: set grade, toggle addon or enable, reset timers.
 */
namespace belvarex.Mine;

public enum MineAdminAction
{
    SetGrade,
    ToggleAddon,
    ToggleEnable,
    ResetTimers
}
