/*
 * An immutable record holds a device's identity, network data, universes and connection state.
 * ToOutputConfig copies it into a new OutputConfig for output settings.
 */
using System.Collections.Immutable;

namespace RALBENOR.Data.Models.Devices;

/// <summary>
/// Pure-data record representing a device resolved from cache and/or discovery.
/// </summary>
public sealed record ResolvedDevice(
    string DeviceId,
    string DisplayName,
    string Address,
    string MacAddress,
    string NetworkMask,
    string SerialNumber,
    DeviceType DeviceType,
    OutputMethod OutputMethod,
    ushort UniverseCount,
    ImmutableArray<ushort> OutputUniverseNumbers,
    ImmutableArray<DiscoverySource> DiscoveredVia,
    DeviceConnectionState ConnectionState,
    bool IsEnabled,
    ImmutableArray<UniverseBindingDescription> UniverseBindings,
    bool IsConfigurable = false,
    string ParentDeviceId = "",
    string DevicePath = "")
{
    /// <summary>
    /// Converts this device into an <see cref="OutputConfig"/>.
    /// </summary>
    public OutputConfig ToOutputConfig()
    {
        // DisplayName fills both Name and DeviceName. IsConnected is true for every state except
        // Disconnected. The universe numbers are spread into a new collection. DeviceId,
        // DiscoveredVia, ParentDeviceId and DevicePath are not carried over.
        var config = new OutputConfig
        {
            Name = DisplayName,
            Address = Address,
            MacAddress = MacAddress,
            NetworkMask = NetworkMask,
            SerialNumber = SerialNumber,
            Type = DeviceType,
            Method = OutputMethod,
            DeviceName = DisplayName,
            IsEnabled = IsEnabled,
            IsConnected = ConnectionState != DeviceConnectionState.Disconnected,
            IsConfigurable = IsConfigurable,
            UniverseCount = UniverseCount,
            OutputUniverseNumbers = [.. OutputUniverseNumbers],
        };

        // Bindings are added one by one, in order, to the config's own UniverseBindings collection
        // rather than assigned in the initializer.
        foreach (var binding in UniverseBindings)
        {
            config.UniverseBindings.Add(binding);
        }

        return config;
    }
}
