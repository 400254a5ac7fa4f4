/*
 * Immutable snapshot of the device patch view, holding device configurations, their runtime
 * states, universe bindings, routing, cells, layout and viewport settings, where every change
 * returns a new record through `with`.
 */
#nullable enable
using System;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Merge;

namespace RALBENOR.Data.Models.State.DevicePatch;

[RecordAutoEqualityComparer]
public sealed record DevicePatchState
{
    public ImmutableListWithValueSemantics<DeviceConfigState> Devices { get; init; } = [];

    public ImmutableListWithValueSemantics<DeviceRuntimeState> RuntimeStates { get; init; } = [];

    public ImmutableListWithValueSemantics<UniverseBindingState> Bindings { get; init; } = [];

    public RoutingSnapshot Routing { get; init; } = RoutingSnapshot.Empty;

    public ImmutableListWithValueSemantics<UniverseCellState> UniverseCells { get; init; } = [];

    public DevicePatchLayoutMode LayoutMode { get; init; }

    public int GridColumns { get; init; } = 8;

    public DevicePatchViewportState Viewport { get; init; } = new();

    /// <summary>
    /// Copies the runtime list, replaces the first entry whose DeviceId matches with the updater's
    /// result, and returns a new state that keeps every other property.
    /// </summary>
    public DevicePatchState WithUpdatedRuntimeState(
        string deviceId,
        Func<DeviceRuntimeState, DeviceRuntimeState> updater)
    {
        var states = RuntimeStates.ToList();
        var index = states.FindIndex(state => state.DeviceId == deviceId);
        if (index < 0)
        {
            // For an unknown id the same instance comes back and the updater is never called.
            return this;
        }

        states[index] = updater(states[index]);
        return this with
        {
            RuntimeStates = new ImmutableListWithValueSemantics<DeviceRuntimeState>(states)
        };
    }
}
