using System.Collections.Generic;
using System.Collections.Immutable;
using RALBENOR.Data;
using RALBENOR.Data.Adapters;
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Mutations.DevicePatch;

/// <summary>
/// Replaces the device and runtime state nodes with a fresh discovery snapshot.
///
/// <para>
/// When <see cref="PreserveStoreIsEnabled"/> is <c>true</c>, the mutation delegates to
/// <see cref="DiscoveryMergePolicy.Merge"/>.
/// </para>
///
/// <para>
/// When <c>false</c>, the full snapshot replaces both device config and runtime states entirely.
/// </para>
/// </summary>
public sealed record ApplyDiscoverySnapshot(
    IReadOnlyList<DeviceConfigState> Devices,
    IReadOnlyList<DeviceRuntimeState> Runtimes,
    bool PreserveStoreIsEnabled) : IDevicePatchMutation
{
    public string Description => $"Apply discovery snapshot ({Devices.Count} devices)";

    public DevicePatchState Apply(DevicePatchState state)
    {
        // Both the merge and the full replacement below rely on the snapshot lists; Devices and
        // Runtimes are passed on as given.
        if (PreserveStoreIsEnabled)
        {
            // Delegate to the domain-specific merge policy.
            return DiscoveryMergePolicy.Merge(state, Devices, Runtimes);
        }

        // Full replacement: use the snapshot as-is
        var mergedRuntimes = new List<DeviceRuntimeState>(Runtimes.Count);
        // Copying into a fresh list keeps the new state from sharing the caller's runtime list.
        mergedRuntimes.AddRange(Runtimes);

        var deviceConfigs = new ImmutableListWithValueSemantics<DeviceConfigState>(Devices.ToArray());
        var runtimeStates = new ImmutableListWithValueSemantics<DeviceRuntimeState>(mergedRuntimes);

        // Returning the original instance when both lists compare equal lets callers detect that
        // the snapshot changed nothing; this depends on the value equality of
        // ImmutableListWithValueSemantics.
        if (state.Devices.Equals(deviceConfigs) && state.RuntimeStates.Equals(runtimeStates))
            return state;

        return state with { Devices = deviceConfigs, RuntimeStates = runtimeStates };
    }
}
