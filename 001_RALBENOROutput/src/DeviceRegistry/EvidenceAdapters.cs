using System.Collections.Immutable;
using RALBENOR.Data;
using RALBENOR.Data.Models.Devices;

namespace RALBENOR.Output.DeviceRegistry;

/// <summary>
/// Builds <see cref="DeviceEvidence"/> from domain models for submission to the registry.
/// </summary>
public static class EvidenceAdapters
{
	/// <summary>
	/// Creates evidence from an existing <see cref="OutputConfig"/> (e.g., stored config),
	/// preserving its identity fields so the resolver computes the same deviceId as any
	/// fresh evidence from the same device.
	/// </summary>
	public static DeviceEvidence FromOutputConfig(OutputConfig config, DiscoverySource source)
	{
		// The gateway id is always empty here, so evidence from stored config never names a parent
		// gateway.
		return new DeviceEvidence(
			RawAddress: config.Address ?? string.Empty,
			RawMacAddress: config.MacAddress ?? string.Empty,
			RawName: config.Name ?? string.Empty,
			Type: config.Type,
			OutputMethod: config.Method,
			Source: source,
			UniverseCount: config.UniverseCount,
			OutputUniverseNumbers: config.OutputUniverseNumbers.ToImmutableArray(),
			SerialNumber: config.SerialNumber ?? string.Empty,
			NetworkMask: config.NetworkMask ?? string.Empty,
			IsConfigurable: config.IsConfigurable,
			ParentDeviceId: string.Empty);
	}
}
