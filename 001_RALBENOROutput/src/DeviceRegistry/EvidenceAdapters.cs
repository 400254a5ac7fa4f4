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
			ipv4Address: config.Address ?? string.Empty,
			macAddress: config.MacAddress ?? string.Empty,
			displayName: config.Name ?? string.Empty,
			type: config.Type,
			outputMethod: config.Method,
			source: source,
			universeCount: config.UniverseCount,
			outputUniverseNumbers: config.OutputUniverseNumbers.ToImmutableArray(),
			serialNumber: config.SerialNumber ?? string.Empty,
			networkMask: config.NetworkMask ?? string.Empty,
			isConfigurable: config.IsConfigurable,
			ralbenorHwGatewayDeviceId: string.Empty);
	}
}
