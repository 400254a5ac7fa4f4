/*
 * Applies a batch of connection-flag changes to device runtime states. The runtime list is rebuilt
 * only when at least one flag actually changes; otherwise the same state instance is returned.
 */
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Mutations.DevicePatch;

/// <summary>
/// Mutation that updates <see cref="DeviceRuntimeState.IsConnected"/> for one or more devices.
/// </summary>
public sealed record SetDeviceConnectivity(IReadOnlyList<(string DeviceId, bool IsConnected)> Changes) : IDevicePatchMutation
{
    /// <inheritdoc />
    public string Description => $"Update connectivity for {Changes.Count} device(s)";

    /// <inheritdoc />
    public DevicePatchState Apply(DevicePatchState state)
    {
        if (Changes.Count == 0)
            return state;

        // Indexing by device id means a later entry for the same device overrides an earlier one,
        // e.g. [(a, true), (a, false)] sets a to false.
        Dictionary<string, bool> indexed = new(Changes.Count);
        foreach ((string? deviceId, bool isConnected) in Changes)
            indexed[deviceId] = isConnected;

        List<DeviceRuntimeState> updated = new(state.RuntimeStates.Count);
        bool any = false;

        foreach (DeviceRuntimeState runtime in state.RuntimeStates)
        {
            // Ids absent from the runtime list are ignored, and records whose flag already matches
            // are kept as they are.
            if (indexed.TryGetValue(runtime.DeviceId, out bool isConnected) && runtime.IsConnected != isConnected)
            {
                updated.Add(runtime with { IsConnected = isConnected });
                any = true;
            }
            else
            {
                updated.Add(runtime);
            }
        }

        if (!any)
            return state;

        return state with { RuntimeStates = new(updated) };
    }
}
