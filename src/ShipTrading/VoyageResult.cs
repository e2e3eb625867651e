/*
 * Outcome of a voyage: the affected orders, new journal entries, and failure, wreck and broken
 * flags, all fixed at construction.
 */
using System.Collections.Generic;

namespace belvarex.ShipTrading;

public sealed class VoyageResult
{
    public List<TradeOrder> Orders { get; init; } = new();
    public List<VoyageLogEntry> Logs { get; init; } = new();
    public bool Failed { get; init; }
    public bool Wrecked { get; init; }
    public bool Broken { get; init; }
}
