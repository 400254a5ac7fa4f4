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
    private sealed class Clock : ITimingProvider
    {
        public DateTimeOffset GetNowUtc() => new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
        public Task<double> GetCpuUsageForProcessInPercentAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public long GetRamUsedSizeInBytes() => throw new NotSupportedException();
        public Task DelayAsync(TimeSpan timeSpan, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task DelayAsync(int millisecondsDelay) => throw new NotSupportedException();
        public Task ExecuteInUIThreadAsync(Action action, CancellationToken cancellationToken) => throw new NotSupportedException();
        public void ExecuteInUIThread(Action action) => throw new NotSupportedException();
        public bool CheckUiThread() => throw new NotSupportedException();
        public DateTimeOffset ConvertToLocalTime(DateTimeOffset dateTimeOffset) => throw new NotSupportedException();
        public bool IsWindowsPlatform() => throw new NotSupportedException();
        public bool IsMacOSPlatform() => throw new NotSupportedException();
        public string GetOSVersion() => throw new NotSupportedException();
        public void ThreadSleep(int milliseconds) => throw new NotSupportedException();
        public void WaitExactly(Stopwatch sw, int waitIntervalMilliseconds) => throw new NotSupportedException();
        public void WaitExactly(Stopwatch sw, int waitIntervalMilliseconds, double waitOneCoefficientMacOS, double waitOneCoefficientWindows) => throw new NotSupportedException();
    }

    private static DeviceEvidence ArtNetNode(string address, string mac) =>
        EvidenceAdapters.FromOutputConfig(new OutputConfig
        {
            Name = "Node", Address = address, MacAddress = mac, Type = DeviceType.ArtNet, Method = OutputMethod.ArtNetDmx,
            UniverseCount = 2, OutputUniverseNumbers = [0, 1],
        }, DiscoverySource.ArtNet);

    [Fact]
    public void Scan_ConnectsHeardDevices_AndDisconnectsSilentOnesAtTheNextScan()
    {
        var registry = new DeviceRegistry(new Clock());
        var published = new List<DeviceSnapshot>();
        registry.SnapshotChanged += published.Add;

        registry.BeginScan();
        registry.SubmitEvidence(ArtNetNode("10.0.0.5", "00:11:22:33:44:55"));
        registry.EndScan();

        var node = Assert.Single(registry.Snapshot.Devices);
        Assert.Equal(DeviceConnectionState.Connected, node.ConnectionState);
        Assert.Equal(2, node.UniverseCount);
        Assert.False(registry.Snapshot.IsScanning);
        Assert.Contains(published, s => s.IsScanning);

        registry.BeginScan();
        registry.EndScan();
        Assert.Equal(DeviceConnectionState.Disconnected, Assert.Single(registry.Snapshot.Devices).ConnectionState);
    }

    [Fact]
    public void SavedDevice_KeepsItsEnabledFlag_AndAnOverridePinsTheUniverseCount()
    {
        var registry = new DeviceRegistry(new Clock());
        registry.LoadSavedPreferences([new OutputConfig
        {
            Name = "Saved", Address = "10.0.0.5", MacAddress = "00:11:22:33:44:55", Type = DeviceType.ArtNet, Method = OutputMethod.ArtNetDmx, IsEnabled = true,
        }]);
        Assert.Equal(DeviceConnectionState.Disconnected, Assert.Single(registry.Snapshot.Devices).ConnectionState);

        registry.SetUniverseCountOverride("10.0.0.5", 8);
        registry.SubmitEvidence(ArtNetNode("10.0.0.5", "00:11:22:33:44:55"));

        var device = Assert.Single(registry.Snapshot.Devices);
        Assert.True(device.IsEnabled);
        Assert.Equal(DeviceConnectionState.Connected, device.ConnectionState);
        Assert.Equal(8, device.UniverseCount);

        registry.RemoveDevice(device.DeviceId);
        Assert.Empty(registry.Snapshot.Devices);
    }
}
