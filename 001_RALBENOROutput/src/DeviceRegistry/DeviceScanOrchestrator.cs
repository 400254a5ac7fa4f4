/*
 * Runs one discovery pass against a shared device registry. It marks the registry as scanning,
 * seeds per-interface broadcast targets, then starts an ArtNet poll and an ESP poll, plus a USB
 * refresh when a watcher is given, and waits for all of them. Each network branch logs and
 * swallows its own exceptions. EndScan runs in a finally block, so the registry always leaves the
 * scanning state.
 */
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Output.ArtNetScan;
using RALBENOR.Output.Network;
using RALBENOR.Output.OutputDevices.ESP;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;
using RALBENOR.Output.Usb;
using RALBENOR.Utils;

namespace RALBENOR.Output.DeviceRegistry;

/// <summary>
/// Coordinates device discovery through the unified registry.
/// </summary>
public sealed class DeviceScanOrchestrator
{
	/// <summary>
	/// ArtNet replies are collected only during this window after the poll, and the timing provider
	/// performs the wait.
	/// </summary>
	private static readonly TimeSpan ArtNetWaitTimeout = TimeSpan.FromSeconds (2);
	private readonly IDeviceRegistry _registry;
	private readonly ArtNetScanService _artNetScanService;
	private readonly IEspDeviceDetector _espDetector;
	private readonly ITimingProvider _timingProvider;
	private readonly IRalbenorLogger? _logger;
	private readonly IUsbDeviceWatcher? _usbWatcher;

	public DeviceScanOrchestrator(
		IDeviceRegistry registry,
		ArtNetScanService artNetScanService,
		IEspDeviceDetector espDetector,
		ITimingProvider timingProvider,
		IRalbenorLogger? logger = null,
		IUsbDeviceWatcher? usbWatcher = null)
	{
		_registry = registry ?? throw new ArgumentNullException(nameof(registry));
		_artNetScanService = artNetScanService ?? throw new ArgumentNullException(nameof(artNetScanService));
		_espDetector = espDetector ?? throw new ArgumentNullException(nameof(espDetector));
		_timingProvider = timingProvider ?? throw new ArgumentNullException(nameof(timingProvider));
		_logger = logger;
		_usbWatcher = usbWatcher;
	}

	public async Task ScanAsync(CancellationToken cancellationToken)
	{
		// A call made while a scan is running returns at once instead of starting an overlapping
		// pass.
		if (_registry.IsScanning)
		{
			return;
		}

		_registry.BeginScan();

		try
		{
			// Seeding comes before the pollers start, so the broadcast targets are in place before
			// any ArtNet poll is sent.
			SeedNicBroadcastsFromInterfaces();

			List<Task> tasks =
			[
				RunArtNetScanAsync(cancellationToken),
				RunEspScanAsync(cancellationToken),
			];

			if (_usbWatcher is not null)
			{
				// The USB refresh is synchronous, so Task.Run moves it off the calling thread and
				// lets it overlap the network waits.
				tasks.Add(Task.Run(() => _usbWatcher.Refresh()));
			}

			await Task.WhenAll(tasks)
				.ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger?.LogException(ex);
		}
		finally
		{
			_registry.EndScan();
		}
	}

	/// <summary>
	/// Seeds <see cref="IDeviceRegistry.NicBroadcastByInterfaceMac"/> from host network-interface metadata
	/// (every non-localhost interface) before an ArtNet poll burst.
	/// </summary>
	private void SeedNicBroadcastsFromInterfaces()
	{
		List<NetworkInterfaceMeta> interfaces = NetworkUtils.GetNetworkInterfaces ();
		IEnumerable<(string Broadcast, string NetworkMask, string MacAddress)> eligible = interfaces
			.Where(i => i.IpAddress != NetworkUtils.LOCALHOST)
			// With a scan address set, only the interface whose broadcast it is stays a target.
			.Where(i => NetworkConstants.ScanAddress is null || i.Broadcast == NetworkConstants.ScanAddress)
			.Select(i => (i.Broadcast, i.NetworkMask, i.MacAddress));
		_registry.SeedNicBroadcasts(eligible);
	}

	private async Task RunArtNetScanAsync(CancellationToken cancellationToken)
	{
		try
		{
			// The scan service is pointed at this registry before StartScan, so replies arriving
			// in the window land there. StopScan in the finally block ends collection even when
			// the delay is cancelled.
			_artNetScanService.ScanRegistry = _registry;
			_artNetScanService.StartScan();
			_artNetScanService.SendArtPoll();
			await _timingProvider.DelayAsync(ArtNetWaitTimeout, cancellationToken)
				.ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger?.LogException(ex);
		}
		finally
		{
			_artNetScanService.StopScan();
		}
	}

	private async Task RunEspScanAsync(CancellationToken cancellationToken)
	{
		try
		{
			_espDetector.SendEspPoll();
			await _espDetector.ListenAsync(_registry, cancellationToken)
				.ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger?.LogException(ex);
		}
	}
}
