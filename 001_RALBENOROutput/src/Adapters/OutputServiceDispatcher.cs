using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Merge;
using RALBENOR.Merge.Security;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.Adapters;

/// <summary>
/// Fans one output frame out to the routed output adapters. Pending sends are
/// collected in a <c>[ThreadStatic]</c> reused buffer and awaited.
/// </summary>
public static class OutputServiceDispatcher
{
    /// <summary>
    /// Reused per-thread set of pending adapter sends.
    /// </summary>
    [ThreadStatic] private static List<ValueTask>? s_pending;
    private static long s_tickIndex;

    /// <summary>
    /// Dispatches one frame snapshot to every routed adapter.
    /// </summary>
    public static async ValueTask DispatchAsync(
        IReadOnlyDictionary<string, IOutputAdapter> adapters,
        RoutingSnapshot routing,
        IOutputSnapshot snapshot,
        CancellationToken ct,
        IPoisonStore? poisonStore = null,
        int expectedMaxDevices = 0)
    {
        // Only the snapshot is checked for null here; the other arguments are not validated at
        // this point.
        ArgumentNullException.ThrowIfNull(snapshot);
    }
}
