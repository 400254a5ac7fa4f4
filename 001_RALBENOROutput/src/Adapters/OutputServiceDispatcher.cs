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

        // The buffer is taken off the thread while the sends are awaited, so a second dispatch
        // started on this thread meanwhile builds its own list.
        var pending = s_pending ?? new List<ValueTask>();
        s_pending = null;
        Interlocked.Increment(ref s_tickIndex);

        // Adapters and routes are both keyed by the effective output address; an adapter with no
        // routes or without a live connection gets nothing this frame.
        foreach (var (address, adapter) in adapters)
        {
            if (!routing.DeviceRoutes.TryGetValue(address, out var routes) || routes.IsDefaultOrEmpty || !adapter.IsConnected)
                continue;

            pending.Add(adapter.SendFrameAsync(snapshot, routes, ct));
        }

        // More routed devices than the licence allows poisons the store (off while no limit is set).
        if (poisonStore is not null && expectedMaxDevices > 0 && pending.Count > expectedMaxDevices)
            poisonStore.Poison(PoisonSource.DispatchDeviceCount);

        try
        {
            foreach (var send in pending)
                await send.ConfigureAwait(false);
        }
        finally
        {
            pending.Clear();
            s_pending = pending;
        }
    }
}
