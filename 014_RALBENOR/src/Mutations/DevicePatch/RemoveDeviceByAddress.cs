using System.Linq;
using RALBENOR.Data.Models.State.DevicePatch;

using RALBENOR.Data;

namespace RALBENOR.Mutations.DevicePatch;

/// <summary>
/// Remove the device defined at the specified address and remove all runtime state and binding entries for the removed device(s).
/// </summary>
/// <param name="Address">Remove the device present at this address.</param>
public sealed record RemoveDeviceByAddress(string Address) : IDevicePatchMutation
{
    public string Description => "Remove device at " + Address;

    public DevicePatchState Apply(DevicePatchState state)
    {
        // A set, because more than one device may share the address; all of them are removed.
        var removedDeviceIds = state.Devices
            .Where(device => device.Address == Address)
            .Select(device => device.DeviceId)
            .ToHashSet();

        // No device at this address: state is returned untouched, even if runtime states or
        // bindings exist for it.
        if (removedDeviceIds.Count == 0)
        {
            return state;
        }

        var keptDevices = state.Devices
            .Where(device => !removedDeviceIds.Contains(device.DeviceId))
            .ToList();

        // Runtime states and bindings are pruned by the collected device ids, not by address, so
        // entries of removed devices go too.
        var keptRuntimeStates = state.RuntimeStates
            .Where(device => !removedDeviceIds.Contains(device.DeviceId))
            .ToList();

        var keptBindings = state.Bindings
            .Where(binding => !removedDeviceIds.Contains(binding.DeviceId))
            .ToList();

        return state with
        {
            Devices = new ImmutableListWithValueSemantics<DeviceConfigState>(keptDevices),
            RuntimeStates = new ImmutableListWithValueSemantics<DeviceRuntimeState>(keptRuntimeStates),
            Bindings = new ImmutableListWithValueSemantics<UniverseBindingState>(keptBindings),
        };
    }
}
