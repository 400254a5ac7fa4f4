using RALBENOR.Data.Models.State.DevicePatch;
using System.Linq;

namespace RALBENOR.Data.Adapters;

/// <summary>
/// Pure policy for ArtNet discovery. Discovered devices take their enabled bit from the prior state,
/// and durable devices that did not answer discovery are kept as disconnected.
/// </summary>
/// <remarks>
/// Stateless, so worker threads can merge concurrently; the caller publishes the result.
/// </remarks>
public static class DiscoveryMergePolicy
{
	public static DevicePatchState Merge(
		DevicePatchState state,
		IReadOnlyList<DeviceConfigState> discoveredDevices,
		IReadOnlyList<DeviceRuntimeState> discoveredRuntimes)
	{
		// ToDictionary throws on a duplicate DeviceId in the prior runtime states.
		Dictionary<string, DeviceRuntimeState> priorRuntimes = state.RuntimeStates.ToDictionary(runtime => runtime.DeviceId);
		List<DeviceConfigState> mergedDevices = discoveredDevices.ToList();
		List<DeviceRuntimeState> mergedRuntimes = discoveredRuntimes.ToList();

		for (int i = 0; i < mergedRuntimes.Count; i++)
		{
			DeviceRuntimeState runtime = mergedRuntimes[i];
			if (priorRuntimes.TryGetValue(runtime.DeviceId, out DeviceRuntimeState? existing))
			{
				// Discovery reports the connection; the enabled bit is kept from the prior state.
				mergedRuntimes[i] = runtime with { IsEnabled = existing.IsEnabled };
			}
		}

		PreservePersistedDevices(state, discoveredDevices, priorRuntimes, mergedDevices, mergedRuntimes);

		ImmutableListWithValueSemantics<DeviceConfigState> devices = new ImmutableListWithValueSemantics<DeviceConfigState>(mergedDevices);
		ImmutableListWithValueSemantics<DeviceRuntimeState> runtimes = new ImmutableListWithValueSemantics<DeviceRuntimeState>(mergedRuntimes);
		// Returning the same instance when nothing changed lets callers detect a no-op merge by
		// reference.
		if (state.Devices.Equals(devices) && state.RuntimeStates.Equals(runtimes))
		{
			return state;
		}

		return state with { Devices = devices, RuntimeStates = runtimes };
	}

	/// <summary>
	/// Keeps durable devices that did not answer discovery, marked as disconnected, so a silent
	/// controller does not disappear from the patch.
	/// </summary>
	private static void PreservePersistedDevices(
		DevicePatchState state,
		IReadOnlyList<DeviceConfigState> discoveredDevices,
		Dictionary<string, DeviceRuntimeState> priorRuntimes,
		List<DeviceConfigState> mergedDevices,
		List<DeviceRuntimeState> mergedRuntimes)
	{
		// Durable means bound to a universe or enabled in the prior state.
		HashSet<string> durableDeviceIds = DurableDeviceIds(state);
		if (durableDeviceIds.Count == 0)
		{
			// No durable devices yet, so there is nothing to preserve.
			return;
		}

		HashSet<string> discoveredDeviceIds = new HashSet<string>(discoveredDevices.Count, StringComparer.Ordinal);
		foreach (DeviceConfigState discoveredDevice in discoveredDevices)
		{
			discoveredDeviceIds.Add(discoveredDevice.DeviceId);
		}

		foreach (DeviceConfigState deviceConfig in state.Devices)
		{
			if (durableDeviceIds.Contains(deviceConfig.DeviceId) && !discoveredDeviceIds.Contains(deviceConfig.DeviceId))
			{
				mergedDevices.Add(deviceConfig);
				// A device with no prior runtime gets a new disconnected entry with default flags.
				mergedRuntimes.Add(priorRuntimes.TryGetValue(deviceConfig.DeviceId, out DeviceRuntimeState? prior)
					? prior with { IsConnected = false }
					: new DeviceRuntimeState { DeviceId = deviceConfig.DeviceId, IsConnected = false });
			}
		}
	}

	public static HashSet<string> DurableDeviceIds(DevicePatchState state)
	{
		HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
		foreach (UniverseBindingState binding in state.Bindings)
		{
			set.Add(binding.DeviceId);
		}

		foreach (DeviceRuntimeState runtimeState in state.RuntimeStates)
		{
			if (runtimeState.IsEnabled)
			{
				set.Add(runtimeState.DeviceId);
			}
		}

		return set;
	}
}
