/*
 * Attaches a BattleZoneState to the placed block and saves and restores it through the block
 * entity's tree attributes. On the server, the entity registers with BattleZoneModSystem while
 * loaded and unregisters by position when removed or unloaded.
 */
using System.Diagnostics.CodeAnalysis;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace belvarex.BattleZone;
[SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable", Justification = "VintageStory never disposes block entity instances")]
public class BlockEntityBattleZone : BlockEntity
{
    public BattleZoneState State { get; } = new();
    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // Only the server registers; client instances just hold the state that the interaction
        // dialog receives.
        if (api.Side == EnumAppSide.Server) api.ModLoader.GetModSystem<BattleZoneModSystem>().Register(this);
    }
    /// <summary>
    /// The null-conditional calls cover instances whose Api was never set, and the client side,
    /// where nothing was registered.
    /// </summary>
    public override void OnBlockRemoved() { Api?.ModLoader.GetModSystem<BattleZoneModSystem>()?.Unregister(Pos); base.OnBlockRemoved(); }
    public override void OnBlockUnloaded() { Api?.ModLoader.GetModSystem<BattleZoneModSystem>()?.Unregister(Pos); base.OnBlockUnloaded(); }
    /// <summary>
    /// Values are assigned directly, so Configure's clamping and reset do not apply on load.
    /// Defaults for missing keys match BattleZoneState's initial values.
    /// </summary>
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        State.InitialRadius = tree.GetFloat("initialRadius", 100);
        State.FinalRadius = tree.GetFloat("finalRadius", 10);
        State.DelaySeconds = tree.GetInt("delaySeconds");
        State.DurationSeconds = tree.GetInt("durationSeconds", 600);
        State.DamagePerSecond = tree.GetFloat("damagePerSecond", 1);
        // This must come after the InitialRadius line, because a missing current radius defaults
        // to the just-loaded initial radius.
        State.CurrentRadius = tree.GetFloat("currentRadius", State.InitialRadius);
        State.ElapsedSeconds = tree.GetInt("elapsedSeconds");
        // The phase is stored as the enum's integer value, so reordering the enum would change
        // what saved data means.
        State.Phase = (BattleZonePhase)tree.GetInt("phase");
    }
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        // The keys must match the ones read in FromTreeAttributes.
        tree.SetFloat("initialRadius", State.InitialRadius); tree.SetFloat("finalRadius", State.FinalRadius); tree.SetInt("delaySeconds", State.DelaySeconds);
        tree.SetInt("durationSeconds", State.DurationSeconds); tree.SetFloat("damagePerSecond", State.DamagePerSecond); tree.SetFloat("currentRadius", State.CurrentRadius);
        tree.SetInt("elapsedSeconds", State.ElapsedSeconds); tree.SetInt("phase", (int)State.Phase);
    }
}
