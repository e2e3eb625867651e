/*
 * Holds a zone's settings and its progress through the idle, waiting, shrinking, paused and
 * completed phases, advanced by one AdvanceOneSecond call per elapsed second. Once the delay has
 * passed, the radius falls linearly from the initial to the final value over the duration.
 */
using System;

namespace belvarex.BattleZone;

public sealed class BattleZoneState
{
    public float InitialRadius { get; set; } = 100f;
    public float FinalRadius { get; set; } = 10f;
    public int DelaySeconds { get; set; }
    public int DurationSeconds { get; set; } = 600;
    public float DamagePerSecond { get; set; } = 1f;
    public float CurrentRadius { get; set; } = 100f;
    public int ElapsedSeconds { get; set; }
    public BattleZonePhase Phase { get; set; } = BattleZonePhase.Idle;
    public bool IsActive => Phase != BattleZonePhase.Idle;
    public void Configure(float initialRadius, float finalRadius, int delaySeconds, int durationSeconds, float damagePerSecond)
    { InitialRadius = Math.Clamp(initialRadius, 1f, 2000f); FinalRadius = Math.Clamp(finalRadius, 1f, InitialRadius); DelaySeconds = Math.Clamp(delaySeconds, 0, 86400); DurationSeconds = Math.Clamp(durationSeconds, 0, 86400); DamagePerSecond = Math.Clamp(damagePerSecond, 0f, 100f); Reset(); }
    /// <summary>
    /// A paused zone resumes from its elapsed time, and an idle or completed one restarts from
    /// zero. Calling Start while waiting or shrinking changes nothing.
    /// </summary>
    public void Start() { if (Phase == BattleZonePhase.Paused) Phase = ElapsedSeconds < DelaySeconds ? BattleZonePhase.Waiting : BattleZonePhase.Shrinking; else if (Phase is BattleZonePhase.Idle or BattleZonePhase.Completed) { ElapsedSeconds = 0; CurrentRadius = InitialRadius; Phase = DelaySeconds > 0 ? BattleZonePhase.Waiting : BattleZonePhase.Shrinking; } }
    public void Pause() { if (Phase is BattleZonePhase.Waiting or BattleZonePhase.Shrinking) Phase = BattleZonePhase.Paused; }
    public void Reset() { ElapsedSeconds = 0; CurrentRadius = InitialRadius; Phase = BattleZonePhase.Idle; }
    public void AdvanceOneSecond()
    {
        if (Phase is BattleZonePhase.Idle or BattleZonePhase.Paused or BattleZonePhase.Completed) return;
        ElapsedSeconds++;
        // With a delay of 30, calls 1 through 29 stay in Waiting and the radius is untouched.
        if (ElapsedSeconds < DelaySeconds) { Phase = BattleZonePhase.Waiting; return; }
        Phase = BattleZonePhase.Shrinking;
        int shrinkSeconds = ElapsedSeconds - DelaySeconds;
        // A duration of 0 jumps straight to the final radius once the delay is reached.
        if (DurationSeconds == 0 || shrinkSeconds >= DurationSeconds) { CurrentRadius = FinalRadius; Phase = BattleZonePhase.Completed; return; }
        // With initial 100, final 10, delay 30 and duration 600, elapsed 330 gives shrinkSeconds
        // 300 and a radius of 100 - 90 * 300 / 600 = 55.
        CurrentRadius = InitialRadius + (FinalRadius - InitialRadius) * shrinkSeconds / DurationSeconds;
    }
}
