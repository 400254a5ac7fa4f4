/*
 * Sets the enabled flag on the runtime record with a matching device id. When a device with no
 * universe binding is enabled, a default binding is added.
 */
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Mutations.DevicePatch;

/// <summary>
/// Mutation that enables or disables a runtime device.
/// </summary>
public sealed record SetDeviceEnabled(string DeviceId, bool Enabled) : IDevicePatchMutation
{
    /// <inheritdoc />
    public string Description => $"{(Enabled ? "Enable" : "Disable")} device {DeviceId}";

    /// <inheritdoc />
    public DevicePatchState Apply(DevicePatchState state)
    {
        List<DeviceRuntimeState> runtimeStates = [.. state.RuntimeStates];
        int index = runtimeStates.FindIndex(r => r.DeviceId == DeviceId);
        // An unknown device id leaves the state untouched.
        if (index < 0)
            return state;

        runtimeStates[index] = runtimeStates[index] with { IsEnabled = Enabled };

        List<UniverseBindingState>? bindings = null;
        // The default binding maps output universe 0 to universe 1. Disabling a device never
        // removes its existing bindings.
        if (Enabled && !state.Bindings.Any(b => b.DeviceId == DeviceId))
        {
            bindings = [.. state.Bindings];
            bindings.Add(new UniverseBindingState
            {
                DeviceId = DeviceId,
                OutputUniverseNumber = 0,
                RalbenorUniverseNumber = 1,
            });
        }

        // A new runtime list is returned even if the flag was already set, while the original
        // bindings list is reused when nothing was added.
        return state with
        {
            RuntimeStates = new(runtimeStates),
            Bindings = bindings is null
                ? state.Bindings
                : new(bindings),
        };
    }
}
