/*
 * Exercises DeviceRegistry built on a FixedClock. ArtNetNode turns an output config into discovery
 * evidence as an Art-Net scan reports it. One test runs two scans and shows that a device heard
 * during the first is connected and turns disconnected when the second hears nothing. The other
 * loads a saved device, pins its universe count, submits evidence for it and finally removes it.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Output.DeviceRegistry;
using Xunit;

namespace RALBENOR.Tests.Output;

/// <summary>The device registry that scans and gateways report into.</summary>
public sealed class DeviceRegistryTests
{
    private static DeviceEvidence ArtNetNode(string address, string mac) =>
        EvidenceAdapters.FromOutputConfig(new OutputConfig
        {
            Name = "Node", Address = address, MacAddress = mac, Type = DeviceType.ArtNet, Method = OutputMethod.ArtNetDmx,
            UniverseCount = 2, OutputUniverseNumbers = [0, 1],
        }, DiscoverySource.ArtNet);

    [Fact]
    public void Scan_ConnectsHeardDevices_AndDisconnectsSilentOnesAtTheNextScan()
    {
        var registry = new DeviceRegistry(new FixedClock(new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero)));
        var published = new List<DeviceSnapshot>();
        // Collecting every published snapshot lets the test see the one taken during the scan,
        // which the final Snapshot no longer shows.
        registry.SnapshotChanged += published.Add;

        registry.BeginScan();
        registry.SubmitEvidence(ArtNetNode("10.0.0.5", "00:11:22:33:44:55"));
        registry.EndScan();

        var node = Assert.Single(registry.Snapshot.Devices);
        Assert.Equal(DeviceConnectionState.Connected, node.ConnectionState);
        // The universe count of 2 comes from the evidence's config.
        Assert.Equal(2, node.UniverseCount);
        Assert.False(registry.Snapshot.IsScanning);
        Assert.Contains(published, s => s.IsScanning);

        // A scan that submits no evidence leaves the known device listed but marks it
        // disconnected.
        registry.BeginScan();
        registry.EndScan();
        Assert.Equal(DeviceConnectionState.Disconnected, Assert.Single(registry.Snapshot.Devices).ConnectionState);
    }

    [Fact]
    public void SavedDevice_KeepsItsEnabledFlag_AndAnOverridePinsTheUniverseCount()
    {
        var registry = new DeviceRegistry(new FixedClock(new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero)));
        registry.LoadSavedPreferences([new OutputConfig
        {
            Name = "Saved", Address = "10.0.0.5", MacAddress = "00:11:22:33:44:55", Type = DeviceType.ArtNet, Method = OutputMethod.ArtNetDmx, IsEnabled = true,
        }]);
        // A saved device with no evidence yet is listed as disconnected.
        Assert.Equal(DeviceConnectionState.Disconnected, Assert.Single(registry.Snapshot.Devices).ConnectionState);

        // The override is keyed by address and set before the evidence arrives; it wins over the
        // evidence's count of 2.
        registry.SetUniverseCountOverride("10.0.0.5", 8);
        registry.SubmitEvidence(ArtNetNode("10.0.0.5", "00:11:22:33:44:55"));

        var device = Assert.Single(registry.Snapshot.Devices);
        Assert.True(device.IsEnabled);
        Assert.Equal(DeviceConnectionState.Connected, device.ConnectionState);
        Assert.Equal(8, device.UniverseCount);

        // Removal drops the device even though it was saved and is connected.
        registry.RemoveDevice(device.DeviceId);
        Assert.Empty(registry.Snapshot.Devices);
    }
}
