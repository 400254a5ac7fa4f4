/*
 * Covers DeviceRegistry, which merges evidence from scans and saved preferences into published
 * snapshots. It also covers the gateway provider, which turns a USB gateway's device reports into
 * OutputDeviceProvider entries. FixedClock pins time for every registry and provider. Gateway is a
 * DispatchProxy that captures the handlers the provider attaches to the gateway's events, so the
 * test can raise them by hand.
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
    /// <summary>
    /// Builds evidence as an Art-Net discovery reports it: an output config with two universes,
    /// passed through EvidenceAdapters.FromOutputConfig.
    /// </summary>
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
        registry.SnapshotChanged += published.Add;

        // While the scan is open a snapshot with IsScanning set is published, which the published
        // list catches; after EndScan the flag is clear.
        registry.BeginScan();
        registry.SubmitEvidence(ArtNetNode("10.0.0.5", "00:11:22:33:44:55"));
        registry.EndScan();

        var node = Assert.Single(registry.Snapshot.Devices);
        Assert.Equal(DeviceConnectionState.Connected, node.ConnectionState);
        Assert.Equal(2, node.UniverseCount);
        Assert.False(registry.Snapshot.IsScanning);
        Assert.Contains(published, s => s.IsScanning);

        // A scan that hears nothing keeps the device but marks it Disconnected.
        registry.BeginScan();
        registry.EndScan();
        Assert.Equal(DeviceConnectionState.Disconnected, Assert.Single(registry.Snapshot.Devices).ConnectionState);
    }

    [Fact]
    public void GatewayProvider_AUnitSeenOverUsbAndArtNetAtOneAddress_KeepsItsUsbDeviceOnLaterArtNetReports()
    {
        var gateway = System.Reflection.DispatchProxy.Create<RALBENOR.Output.OutputDevices.Usb.Ralbenor.IRalbenorHwDevice, Gateway>();
        var events = (Gateway)(object)gateway;
        var host = new OutputConfig { Address = "LUSB-06EN011001", DeviceName = "Gateway" };
        // The unit's Art-Net description lists universe 1, and the report below serializes it.
        var node = new RALBENOR.Output.OutputDevices.Usb.Ralbenor.RalbenorArtNetDeviceDescription(new ushort[] { 1 }) { Ipv4Address = System.Net.IPAddress.Parse("127.0.0.9"), ShortName = "ODE" };
        // The same unit reported through the gateway's USB side, at the address its Art-Net report gives.
        events.UsbConfig = new OutputConfig { Address = $"127.0.0.9 ({host.Address}: {host.DeviceName})", Name = "ODE", Type = DeviceType.Ode, Method = OutputMethod.DMX };
        // Only the gateway and clock matter here; the hub, logger and classificator are Recording
        // proxies.
        var devices = new RALBENOR.Output.DeviceProviders.OutputDeviceProvider(
            System.Reflection.DispatchProxy.Create<RALBENOR.Output.IOutputHub, RunFaultsTests.Recording>(),
            System.Reflection.DispatchProxy.Create<RALBENOR.Data.Logger.IRalbenorLogger, RunFaultsTests.Recording>(),
            System.Reflection.DispatchProxy.Create<RALBENOR.Output.OutputDevices.IOutputDeviceClassificator, RunFaultsTests.Recording>(),
            DORMEREL.Devices.DeviceFabric.Instance,
            new FixedClock(new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero)));
        using var provider = new RALBENOR.Output.DeviceProviders.RalbenorHwDeviceProvider(host, devices, gateway, new FixedClock(new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero)));

        // The captured handlers raise the USB-side device list first, then the same Art-Net report
        // twice, so a repeated report is covered too.
        events.Dormerel!(gateway, [new DORMEREL.Devices.Ralbenor.RalbenorOdeDeviceDescription()]);
        // The report bytes are a leading 1 followed by the node's ToBytes output.
        var artNetReport = new RALBENOR.Output.OutputDevices.Usb.Ralbenor.RalbenorArtNetDeviceDescriptions([1, .. node.ToBytes()]);
        events.ArtNet!(gateway, artNetReport);
        events.ArtNet!(gateway, artNetReport);

        // One device remains, still at the USB config's address with the DMX method, so the
        // Art-Net reports neither replaced nor duplicated it.
        var kept = Assert.Single(devices.Devices);
        Assert.Equal((events.UsbConfig.Address, OutputMethod.DMX), (kept.Device.Address, kept.Device.Method));
    }

    /// <summary>A gateway whose change events the test raises; it reports no device until then.</summary>
    public class Gateway : System.Reflection.DispatchProxy
    {
        public EventHandler<IEnumerable<DORMEREL.Devices.Ralbenor.IRalbenorDormerelDeviceDescription>>? Dormerel;
        public EventHandler<RALBENOR.Output.OutputDevices.Usb.Ralbenor.RalbenorArtNetDeviceDescriptions>? ArtNet;
        public OutputConfig? UsbConfig;

        /// <summary>
        /// Dispatches on the member name. The add_ accessors store the provider's handler, the
        /// device list starts empty, GetOutputConfigForRemoteDevice returns UsbConfig, and every
        /// other member returns null.
        /// </summary>
        protected override object? Invoke(System.Reflection.MethodInfo? targetMethod, object?[]? args) => targetMethod!.Name switch
        {
            "add_DormerelDevicesChanged" => Dormerel = (EventHandler<IEnumerable<DORMEREL.Devices.Ralbenor.IRalbenorDormerelDeviceDescription>>)args![0]!,
            "add_RalbenorArtNetDeviceDescriptionsChanged" => ArtNet = (EventHandler<RALBENOR.Output.OutputDevices.Usb.Ralbenor.RalbenorArtNetDeviceDescriptions>)args![0]!,
            "get_DormerelDevices" => Array.Empty<DORMEREL.Devices.Ralbenor.IRalbenorDormerelDeviceDescription>(),
            "GetOutputConfigForRemoteDevice" => UsbConfig,
            _ => null,
        };
    }

    [Fact]
    public void SavedDevice_KeepsItsEnabledFlag_AndAnOverridePinsTheUniverseCount()
    {
        var registry = new DeviceRegistry(new FixedClock(new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero)));
        // A saved device with no evidence yet is listed as Disconnected.
        registry.LoadSavedPreferences([new OutputConfig
        {
            Name = "Saved", Address = "10.0.0.5", MacAddress = "00:11:22:33:44:55", Type = DeviceType.ArtNet, Method = OutputMethod.ArtNetDmx, IsEnabled = true,
        }]);
        Assert.Equal(DeviceConnectionState.Disconnected, Assert.Single(registry.Snapshot.Devices).ConnectionState);

        // The override is set before any evidence arrives; the node reports 2 universes, but the
        // snapshot shows 8.
        registry.SetUniverseCountOverride("10.0.0.5", 8);
        // Evidence submitted outside a scan still marks the saved device Connected, and the device
        // keeps its IsEnabled flag.
        registry.SubmitEvidence(ArtNetNode("10.0.0.5", "00:11:22:33:44:55"));

        var device = Assert.Single(registry.Snapshot.Devices);
        Assert.True(device.IsEnabled);
        Assert.Equal(DeviceConnectionState.Connected, device.ConnectionState);
        Assert.Equal(8, device.UniverseCount);

        // RemoveDevice drops the entry entirely rather than marking it Disconnected.
        registry.RemoveDevice(device.DeviceId);
        Assert.Empty(registry.Snapshot.Devices);
    }
}
