/*
 * Translates between the persisted OutputConfig DTO array and the immutable DevicePatchState.
 * ToXmlDtos joins each configured device with its runtime state and bindings by DeviceId and
 * writes one DTO per device that is enabled or has at least one binding. FromXmlDtos rebuilds the
 * device, runtime and binding lists from the DTOs, with each id taken from ResolveDeviceId.
 * Bindings are written with both an output universe number and an offset into the device's
 * universe list; reading prefers the number and falls back to the offset.
 */
using RALBENOR.Data.Models.State.DevicePatch;
using System.Collections.Immutable;
using System.Linq;

namespace RALBENOR.Data.Adapters;

/// <summary>
/// Anti-corruption adapter between persisted <see cref="OutputConfig"/> XML DTOs and the immutable
/// domain model. This class intentionally has zero dependency on IPersistenceManager, R3, or Avalonia.
/// </summary>
public static class OutputConfigXmlAdapter
{
	public static ISet<string> KnownDeviceIds(DevicePatchState state)
	{
		// Ordinal comparison, so ids that differ only in case count as different devices.
		HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
		foreach (DeviceConfigState device in state.Devices)
		{
			set.Add(device.DeviceId);
		}

		return set;
	}

	/// <summary>
	/// Projects immutable state into the XML DTO array. Disabled configured devices are still
	/// written so the XML compatibility snapshot does not forget a durable binding between restarts.
	/// </summary>
	public static OutputConfig[] ToXmlDtos(DevicePatchState state)
	{
		// ToDictionary throws if two runtime states share a DeviceId.
		Dictionary<string, DeviceRuntimeState> runtimeById = state.RuntimeStates.ToDictionary(runtime => runtime.DeviceId);
		ILookup<string, UniverseBindingState> bindingsByDevice = state.Bindings.ToLookup(binding => binding.DeviceId);
		List<OutputConfig> configs = new List<OutputConfig>();
		foreach (DeviceConfigState device in state.Devices)
		{
			runtimeById.TryGetValue(device.DeviceId, out DeviceRuntimeState? runtime);
			// The lookup returns an empty sequence for a device with no bindings, never null.
			IEnumerable<UniverseBindingState> deviceBindings = bindingsByDevice[device.DeviceId];
			// A device with no runtime state is written as disabled and, below, as disconnected.
			bool isEnabled = runtime?.IsEnabled ?? false;
			List<UniverseBindingState> bindings = deviceBindings.ToList();
			if (!isEnabled && bindings.Count == 0)
			{
				continue;
			}

			bool isConnected = runtime?.IsConnected ?? false;
			OutputConfig outputConfig = new OutputConfig
			{
				DeviceId = device.DeviceId,
				Name = device.DisplayName,
				DeviceName = device.DisplayName,
				Address = device.Address,
				MacAddress = device.MacAddress,
				SerialNumber = device.SerialNumber,
				NetworkMask = device.NetworkMask,
				Type = device.Type,
				Method = device.Method,
				UniverseCount = device.UniverseCount,
				IsEnabled = isEnabled,
				IsConnected = isConnected,
				OutputUniverseNumbers = device.OutputUniverseNumbers.ToList()
			};
			foreach (UniverseBindingState binding in bindings)
			{
				// With OutputUniverseNumbers [5, 6, 7], a binding to universe 6 gets offset 1,
				// while universe 9, which is not in the list, gets offset 9.
				int offset = device.OutputUniverseNumbers.IndexOf(binding.OutputUniverseNumber);
				if (offset < 0)
				{
					offset = binding.OutputUniverseNumber;
				}

				outputConfig.UniverseBindings.Add(new UniverseBindingDescription
				{
					RalbenorUniverseNumber = binding.RalbenorUniverseNumber,
					OutputUniverseOffset = Convert.ToUInt16(offset),
					OutputUniverseNumber = binding.OutputUniverseNumber
				});
			}

			configs.Add(outputConfig);
		}

		return configs.ToArray();
	}

	/// <summary>
	/// Replaces Devices, RuntimeStates and Bindings wholesale while keeping every other member of
	/// existingState; an empty array yields three empty lists.
	/// </summary>
	public static DevicePatchState FromXmlDtos(OutputConfig[] configs, DevicePatchState existingState)
	{
		List<DeviceConfigState> devices = new List<DeviceConfigState>();
		List<DeviceRuntimeState> runtimes = new List<DeviceRuntimeState>();
		List<UniverseBindingState> bindings = new List<UniverseBindingState>();
		foreach (OutputConfig outputConfig in configs)
		{
			string deviceId = ResolveDeviceId(outputConfig);
			// A missing universe list is read as empty, so every offset-based binding below falls
			// back to the offset itself.
			List<ushort> universeNumbers = outputConfig.OutputUniverseNumbers ?? new List<ushort>();
			// Name wins over DeviceName, and null text fields become empty strings.
			devices.Add(new DeviceConfigState
			{
				DeviceId = deviceId,
				DisplayName = outputConfig.Name ?? outputConfig.DeviceName ?? "",
				Address = outputConfig.Address ?? "",
				MacAddress = outputConfig.MacAddress ?? "",
				SerialNumber = outputConfig.SerialNumber ?? "",
				NetworkMask = outputConfig.NetworkMask ?? "",
				Type = outputConfig.Type,
				Method = outputConfig.Method,
				UniverseCount = outputConfig.UniverseCount,
				OutputUniverseNumbers = new ImmutableListWithValueSemantics<ushort>(universeNumbers),
				IsConfigurable = false
			});
			runtimes.Add(new DeviceRuntimeState
			{
				DeviceId = deviceId,
				IsConnected = outputConfig.IsConnected,
				IsEnabled = outputConfig.IsEnabled
			});
			foreach (UniverseBindingDescription universeBinding in outputConfig.UniverseBindings)
			{
				ushort outputUniverseNumber;
				// A negative number means no explicit universe was stored: with universes [5, 6,
				// 7], offset 2 maps to 7, and offset 4, past the end, is used directly as universe
				// 4.
				if (universeBinding.OutputUniverseNumber >= 0)
				{
					// Convert.ToUInt16 throws OverflowException for values above 65535.
					outputUniverseNumber = Convert.ToUInt16(universeBinding.OutputUniverseNumber);
				}
				else
				{
					outputUniverseNumber = ((universeBinding.OutputUniverseOffset >= universeNumbers.Count) ? universeBinding.OutputUniverseOffset : universeNumbers[universeBinding.OutputUniverseOffset]);
				}

				bindings.Add(new UniverseBindingState
				{
					DeviceId = deviceId,
					RalbenorUniverseNumber = universeBinding.RalbenorUniverseNumber,
					OutputUniverseNumber = outputUniverseNumber
				});
			}
		}

		return existingState with
		{
			Devices = new ImmutableListWithValueSemantics<DeviceConfigState>(devices),
			RuntimeStates = new ImmutableListWithValueSemantics<DeviceRuntimeState>(runtimes),
			Bindings = new ImmutableListWithValueSemantics<UniverseBindingState>(bindings)
		};
	}

	public static string ResolveDeviceId(OutputConfig config)
	{
		// A non-blank stored id wins; otherwise the id is computed from serial number, MAC
		// address, address, type and method.
		if (!string.IsNullOrWhiteSpace(config.DeviceId))
		{
			return config.DeviceId;
		}

		return DeviceIdHelper.ComputeDeviceId(config.SerialNumber, config.MacAddress, config.Address, config.Type, config.Method);
	}
}
