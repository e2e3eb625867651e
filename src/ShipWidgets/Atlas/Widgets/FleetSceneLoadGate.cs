/*
 * Holds three caller-supplied callbacks a scene loader queries: settled, keep looping, and
 * repaint.
 */
namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>Callbacks that tell a scene loader whether loading has settled, whether it should keep
/// looping, and how to request a repaint.</summary>
internal sealed class FleetSceneLoadGate
{
    internal Func<bool> IsSettled, WantsLoop;
    internal Action Repaint;
}
