/*
 * Routes every backend write through Persist, which starts the task, keeps it in _writes and logs
 * failures without ever awaiting. FlushWritesAsync is the only place that awaits writes, gathering
 * the unfinished ones.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Vintagestory.API.Config;

namespace belvarex.ShipTrading;

public partial class ShipTradingManager
{
    // ---- persistence helper ---------------------------------------------------------------------

    /// <summary>
    /// Fire-and-forget persist with a synchronous-failure safety net and fault logging. Never blocks.
    /// </summary>
    private void Persist(Func<Task> write)
    {
        try {
            // The write delegate is invoked inside the try, so a backend that throws before
            // returning a task lands in the catch.
            var task = write();
            // Completed tasks are pruned on each call, so the list holds only writes that may
            // still be running.
            _writes.RemoveAll(t => t.IsCompleted);
            _writes.Add(task);
            // OnlyOnFaulted keeps the log line off successful and cancelled writes.
            task.ContinueWith(t => _log("ShipTrading: backend write failed: " + t.Exception?.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }
        catch (Exception ex) {
            _log("ShipTrading: backend write failed: " + ex.Message);
        }
    }

    /// <summary>Settles every in-flight backend write. Tests call this before reading persisted state;
    /// production code never awaits writes.</summary>
    public async Task FlushWritesAsync()
    {
        var pending = _writes.Where(t => !t.IsCompleted).ToList();
        _writes.RemoveAll(t => t.IsCompleted);
        if (pending.Count == 0) return;
        try {
            // Awaiting WhenAll lets every pending write finish before the first fault is rethrown;
            // it is caught and logged, so one failed write does not fail the flush.
            await Task.WhenAll(pending);
        }
        catch (Exception ex) {
            _log("ShipTrading: backend flush saw a failed write: " + ex.GetBaseException().Message);
        }
    }
}
