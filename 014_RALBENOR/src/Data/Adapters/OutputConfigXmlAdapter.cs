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
		Dictionary<string, DeviceRuntimeState> dictionary = state.RuntimeStates.ToDictionary(_ => _.DeviceId);
		ILookup<string, UniverseBindingState> lookup = state.Bindings.ToLookup(_ => _.DeviceId);
		List<OutputConfig> list = new List<OutputConfig>();
		foreach (DeviceConfigState device in state.Devices)
		{
			dictionary.TryGetValue(device.DeviceId, out DeviceRuntimeState? value);
			IEnumerable<UniverseBindingState> source = lookup[device.DeviceId];
			bool flag = value?.IsEnabled ?? false;
			List<UniverseBindingState> list2 = source.ToList();
			// Devices neither enabled nor bound are dropped from the XML.
			if (!flag && list2.Count == 0)
			{
				continue;
			}

			bool isConnected = value?.IsConnected ?? false;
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
				IsEnabled = flag,
				IsConnected = isConnected,
				OutputUniverseNumbers = device.OutputUniverseNumbers.ToList()
			};
			foreach (UniverseBindingState binding in list2)
			{
				// The offset is the position of the bound universe in the device's list; when
				// absent, the universe number itself is written instead, so FromXmlDtos can still
				// read it back.
				int num = device.OutputUniverseNumbers.IndexOf(binding.OutputUniverseNumber);
				if (num < 0)
				{
					num = binding.OutputUniverseNumber;
				}

				outputConfig.UniverseBindings.Add(new UniverseBindingDescription
				{
					RalbenorUniverseNumber = binding.RalbenorUniverseNumber,
					OutputUniverseOffset = Convert.ToUInt16(num),
					OutputUniverseNumber = binding.OutputUniverseNumber
				});
			}

			list.Add(outputConfig);
		}

		return list.ToArray();
	}

	public static DevicePatchState FromXmlDtos(OutputConfig[] configs, DevicePatchState existingState)
	{
		List<DeviceConfigState> list = new List<DeviceConfigState>();
		List<DeviceRuntimeState> list2 = new List<DeviceRuntimeState>();
		List<UniverseBindingState> list3 = new List<UniverseBindingState>();
		foreach (OutputConfig outputConfig in configs)
		{
			string text = ResolveDeviceId(outputConfig);
			// A missing universe list becomes empty, so any offset falls back to the raw value in
			// FromXmlDtos.
			List<ushort> list4 = outputConfig.OutputUniverseNumbers ?? new List<ushort>();
			list.Add(new DeviceConfigState
			{
				DeviceId = text,
				DisplayName = outputConfig.Name ?? outputConfig.DeviceName ?? "",
				Address = outputConfig.Address ?? "",
				MacAddress = outputConfig.MacAddress ?? "",
				SerialNumber = outputConfig.SerialNumber ?? "",
				NetworkMask = outputConfig.NetworkMask ?? "",
				Type = outputConfig.Type,
				Method = outputConfig.Method,
				UniverseCount = outputConfig.UniverseCount,
				OutputUniverseNumbers = new ImmutableListWithValueSemantics<ushort>(list4),
				IsConfigurable = false
			});
			list2.Add(new DeviceRuntimeState
			{
				DeviceId = text,
				IsConnected = outputConfig.IsConnected,
				IsEnabled = outputConfig.IsEnabled
			});
			foreach (UniverseBindingDescription universeBinding in outputConfig.UniverseBindings)
			{
				ushort num;
				// The stored number wins; a negative value means the entry has only an offset to
				// resolve.
				if (universeBinding.OutputUniverseNumber >= 0)
				{
					num = Convert.ToUInt16(universeBinding.OutputUniverseNumber);
				}
				else
				{
					// An offset past the list is taken as the universe number itself, matching the
					// fallback in ToXmlDtos; e.g. offset 1 with list [7, 9] gives 9, offset 5
					// gives 5.
					num = ((universeBinding.OutputUniverseOffset >= list4.Count) ? universeBinding.OutputUniverseOffset : list4[universeBinding.OutputUniverseOffset]);
				}

				list3.Add(new UniverseBindingState
				{
					DeviceId = text,
					RalbenorUniverseNumber = universeBinding.RalbenorUniverseNumber,
					OutputUniverseNumber = num
				});
			}
		}

		// Only the three device lists are replaced; other fields of the existing state carry over.
		DevicePatchState result = existingState with
		{
			Devices = new ImmutableListWithValueSemantics<DeviceConfigState>(list),
			RuntimeStates = new ImmutableListWithValueSemantics<DeviceRuntimeState>(list2),
			Bindings = new ImmutableListWithValueSemantics<UniverseBindingState>(list3)
		};
		return result;
	}

	public static string ResolveDeviceId(OutputConfig config)
	{
		// A blank stored id is treated as absent and recomputed from the device's identifying
		// fields.
		if (!string.IsNullOrWhiteSpace(config.DeviceId))
		{
			return config.DeviceId;
		}

		return DeviceIdHelper.ComputeDeviceId(config.SerialNumber, config.MacAddress, config.Address, config.Type, config.Method);
	}
}
