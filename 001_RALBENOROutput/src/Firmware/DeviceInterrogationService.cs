/*
 * Watches device registry snapshots and, for each newly connected USB interface of a supported
 * type, opens a transport, writes a configuration read request and parses the firmware version
 * from the framed reply. Found versions are dispatched as SetDeviceFirmwareVersion and compared
 * with LatestFirmwareRegistry, raising FirmwareUpdateAvailable at most once per device ID while
 * that ID stays in snapshots. DinPixieV2 devices are tracked by address instead: each gets a
 * DinPixieQueryState that hooks the matching unit's Changed event to a query. Dispose detaches
 * those hooks, unsubscribes from both registries and cancels running USB probes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Mutations.DevicePatch;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Output.Transport;
using Serilog;

namespace RALBENOR.Output.Firmware;

public sealed partial class DeviceInterrogationService : IDeviceInterrogationService, IDisposable
{
	private readonly DeviceRegistry.IDeviceRegistry deviceRegistry;
	private readonly IDevicePatchStore devicePatchStore;
	private readonly IMutationDispatcher dispatcher;
	private readonly IDinPixieUnitRegistry dinPixieUnits;
	private readonly Func<IDeviceTransport> createTransport;
	private readonly CancellationTokenSource cancellationSource = new();
	/// <summary>
	/// Device IDs already queued for USB interrogation; an entry is removed on timeout or error so
	/// the next snapshot retries, or when the ID leaves the snapshot.
	/// </summary>
	private readonly ConcurrentDictionary<string, bool> interrogatedUsbDevices = new();
	/// <summary>
	/// Device IDs that already raised FirmwareUpdateAvailable; dropped once the ID is absent from a
	/// snapshot, so a reconnect can notify again.
	/// </summary>
	private readonly ConcurrentDictionary<string, bool> notifiedDevices = new();
	private readonly object dinPixieSyncRoot = new();
	/// <summary>
	/// Keyed by address ignoring case; the methods here touch it only inside dinPixieSyncRoot.
	/// </summary>
	private readonly Dictionary<string, DinPixieQueryState> dinPixieQueries = new(StringComparer.OrdinalIgnoreCase);
	private readonly object syncRoot = new();
	/// <summary>
	/// Starts completed, so the first enqueue simply takes the new continuation.
	/// </summary>
	private Task interrogationQueue = Task.CompletedTask;
	private bool isDisposed;

	public event Action<FirmwareUpdateInfo>? FirmwareUpdateAvailable;

	public DeviceInterrogationService(
		DeviceRegistry.IDeviceRegistry deviceRegistry,
		IDevicePatchStore devicePatchStore,
		IMutationDispatcher dispatcher,
		IDinPixieUnitRegistry dinPixieUnits)
		: this(deviceRegistry, devicePatchStore, dispatcher, dinPixieUnits, DeviceTransportFactory.Create)
	{
	}

	/// <summary>
	/// The transport factory is a parameter so another IDeviceTransport can be supplied; the public
	/// constructor passes DeviceTransportFactory.Create.
	/// </summary>
	internal DeviceInterrogationService(
		DeviceRegistry.IDeviceRegistry deviceRegistry,
		IDevicePatchStore devicePatchStore,
		IMutationDispatcher dispatcher,
		IDinPixieUnitRegistry dinPixieUnits,
		Func<IDeviceTransport> createTransport)
	{
		this.deviceRegistry = deviceRegistry ?? throw new ArgumentNullException(nameof(deviceRegistry));
		this.devicePatchStore = devicePatchStore ?? throw new ArgumentNullException(nameof(devicePatchStore));
		this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
		this.dinPixieUnits = dinPixieUnits ?? throw new ArgumentNullException(nameof(dinPixieUnits));
		this.createTransport = createTransport ?? throw new ArgumentNullException(nameof(createTransport));
		// Subscribing after every null check means a throwing check leaves no handler attached.
		dinPixieUnits.UnitChanged += OnDinPixieUnitChanged;
		deviceRegistry.SnapshotChanged += OnSnapshotChanged;
	}

	private void OnSnapshotChanged(DeviceSnapshot snapshot)
	{
		// Every listed ID counts as present, connected or not; only Connected devices are probed
		// or reconciled.
		HashSet<string> currentDevices = [];
		Dictionary<string, ResolvedDevice> dinPixies = new(StringComparer.OrdinalIgnoreCase);

		foreach (ResolvedDevice device in snapshot.Devices)
		{
			currentDevices.Add(device.DeviceId);
			if (device.ConnectionState != DeviceConnectionState.Connected)
			{
				continue;
			}

			if (device.DeviceType == DeviceType.DinPixieV2)
			{
				if (!string.IsNullOrEmpty(device.Address))
				{
					// Empty addresses are skipped; a later device with the same address overwrites
					// an earlier one.
					dinPixies[device.Address] = device;
				}

				continue;
			}

			// TryAdd is the once-only gate: a device already marked is not probed again until its
			// entry is removed.
			if (SupportsUsbInterrogation(device.DeviceType) &&
				interrogatedUsbDevices.TryAdd(device.DeviceId, true))
			{
				EnqueueInterrogation(Task.Run(() => InterrogateDeviceAsync(device)));
			}
		}

		ReconcileDinPixies(dinPixies);

		// A listed but disconnected device keeps its entry here, so on reconnect it is not probed
		// again unless it first vanished from a snapshot.
		foreach (string interrogatedDeviceId in interrogatedUsbDevices.Keys)
		{
			if (!currentDevices.Contains(interrogatedDeviceId))
			{
				interrogatedUsbDevices.TryRemove(interrogatedDeviceId, out _);
			}
		}

		foreach (string notifiedDeviceId in notifiedDevices.Keys)
		{
			if (!currentDevices.Contains(notifiedDeviceId))
			{
				notifiedDevices.TryRemove(notifiedDeviceId, out _);
			}
		}
	}

	private static bool SupportsUsbInterrogation(DeviceType deviceType) =>
		deviceType switch
		{
			DeviceType.DmxUsbPro => true,
			DeviceType.DmxUsbPro2 => true,
			DeviceType.DmxUsbPro2StudioPIR => true,
			DeviceType.RalbenorHardware => true,
			_ => false
		};

	private void EnqueueInterrogation(Task task)
	{
		// Reading Exception marks a faulted probe as observed, and the continuation itself
		// completes normally, so the WhenAll chain never faults.
		Task continuation = task.ContinueWith(
			static completedTask => _ = completedTask.Exception,
			CancellationToken.None,
			TaskContinuationOptions.ExecuteSynchronously,
			TaskScheduler.Default);

		lock (syncRoot)
		{
			// A finished queue is replaced outright rather than wrapped, so the chain does not
			// keep growing once work drains.
			interrogationQueue = interrogationQueue.IsCompleted
				? continuation
				: Task.WhenAll(interrogationQueue, continuation);
		}
	}

	/// <summary>
	/// Stale addresses are detached and removed, known ones get the fresh device, and new ones get
	/// a state whose callback queries that address; unit lookup and querying then run outside the
	/// lock.
	/// </summary>
	private void ReconcileDinPixies(IReadOnlyDictionary<string, ResolvedDevice> activeDinPixies)
	{
		lock (dinPixieSyncRoot)
		{
			string[] address = [.. dinPixieQueries.Keys];
			for (int index = 0; index < address.Length; index++)
			{
				string dinPixieAddress = address[index];
				if (!activeDinPixies.ContainsKey(dinPixieAddress))
				{
					dinPixieQueries[dinPixieAddress].EnsureAttached(null);
					_ = dinPixieQueries.Remove(dinPixieAddress);
				}
			}

			foreach ((string dinPixieAddress, ResolvedDevice device) in activeDinPixies)
			{
				if (dinPixieQueries.TryGetValue(dinPixieAddress, out DinPixieQueryState? state))
				{
					state.UpdateDevice(device);
					continue;
				}

				dinPixieQueries[dinPixieAddress] = new DinPixieQueryState(
					device,
					() => QueryDinPixieFirmware(dinPixieAddress));
			}
		}

		foreach (string dinPixieAddress in activeDinPixies.Keys)
		{
			UpdateDinPixieFirmware(dinPixieAddress);
		}
	}

	private void OnDinPixieUnitChanged(object? sender, string address)
	{
		UpdateDinPixieFirmware(address);
	}

	private void UpdateDinPixieFirmware(string address)
	{
		IDinPixieUnit? unit = dinPixieUnits.TryGetUnit(address);
		lock (dinPixieSyncRoot)
		{
			// After Dispose, or for an address not being tracked, nothing is attached or queried.
			if (isDisposed || !dinPixieQueries.TryGetValue(address, out DinPixieQueryState? state))
			{
				return;
			}

			// Re-attaches to whatever unit is current, possibly null, which just detaches the old
			// one.
			state.EnsureAttached(unit);
		}

		QueryDinPixieFirmware(address);
	}

	private void NotifyFirmwareUpdate(ResolvedDevice device, FirmwareVersion currentVersion)
	{
		// The read version is dispatched on every successful probe, before any comparison.
		dispatcher.Dispatch(
			new SetDeviceFirmwareVersion(device.DeviceId, currentVersion),
			null);

		FirmwareVersion? latestVersion = LatestFirmwareRegistry.GetLatestVersion(device.DeviceType, currentVersion.Major);
		// Only a strictly newer latest version for this type and major number goes on; e.g.
		// current 2.3 with latest 2.5 continues, while 2.5 or no registry entry returns here.
		if (latestVersion is not { } latest || currentVersion >= latest)
		{
			return;
		}

		if (!notifiedDevices.TryAdd(device.DeviceId, true))
		{
			return;
		}

		FirmwareUpdateInfo updateInfo = new(
			device.DeviceId,
			device.DisplayName,
			currentVersion,
			latest);

		FirmwareUpdateAvailable?.Invoke(updateInfo);
	}

	private async Task InterrogateDeviceAsync(ResolvedDevice device)
	{
		try
		{
			using CancellationTokenSource operationSource =
				CancellationTokenSource.CreateLinkedTokenSource(cancellationSource.Token);
			// The linked token fires after five seconds or when Dispose cancels the shared source.
			operationSource.CancelAfter(TimeSpan.FromSeconds(5));
			FirmwareVersion? firmwareVersion = await GetUsbFirmwareVersionAsync(
					device,
					3,
					operationSource.Token)
				.ConfigureAwait(false);
			// A null version leaves the device marked, so it is not retried; only cancellation or
			// an exception unmarks it.
			if (firmwareVersion is not null)
			{
				NotifyFirmwareUpdate(device, firmwareVersion.Value);
				return;
			}
		}
		catch (OperationCanceledException)
		{
			interrogatedUsbDevices.TryRemove(device.DeviceId, out _);
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Firmware interrogation failed for {DeviceId} ({DeviceName})",
				device.DeviceId, device.DisplayName);
			interrogatedUsbDevices.TryRemove(device.DeviceId, out _);
		}
	}

	/// <summary>
	/// Retries only on non-cancellation exceptions, 200 ms apart; a null from the core is an answer
	/// and returns at once. With 3 attempts, three failures give null after two delays.
	/// </summary>
	private async Task<FirmwareVersion?> GetUsbFirmwareVersionAsync(
		ResolvedDevice device,
		int attempts,
		CancellationToken cancellationToken)
	{
		for (int attempt = 0; attempt < attempts; attempt++)
		{
			cancellationToken.ThrowIfCancellationRequested();

			try
			{
				return await GetUsbFirmwareVersionCoreAsync(device, cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				Log.Debug(ex, "USB firmware probe attempt {Attempt}/{Attempts} failed for {DeviceId}",
					attempt + 1, attempts, device.DeviceId);

				if (attempt < attempts - 1)
				{
					await Task.Delay(200, cancellationToken).ConfigureAwait(false);
				}
			}
		}

		return null;
	}

	private async Task<FirmwareVersion?> GetUsbFirmwareVersionCoreAsync(
		ResolvedDevice device,
		CancellationToken cancellationToken)
	{
		if (device.DevicePath.Length == 0)
		{
			Log.Debug("Device {DeviceId} has no path, skipping interrogation", device.DeviceId, device.DisplayName);
			return null;
		}

		await using IDeviceTransport transport = createTransport();
		try
		{
			await transport.OpenAsync(device.DevicePath, cancellationToken).ConfigureAwait(false);
		}
		catch (IOException ex)
		{
			Log.Debug(ex, "Failed to open port {Path} for {DeviceId}", device.DevicePath, device.DeviceId);
			return null;
		}
		catch (PlatformNotSupportedException ex)
		{
			Log.Debug(ex, "Platform not supported for port {DeviceId}", device.DeviceId);
			return null;
		}

		if (device.DeviceType != DeviceType.RalbenorHardware)
		{
			// Non-RALBENOR devices get a 250 ms pause after opening before the request is written.
			await Task.Delay(250, cancellationToken).ConfigureAwait(false);
		}

		// The reply is read only after the request is written on the same open transport.
		await transport.WriteAsync(ReadConfigurationRequest(), cancellationToken).ConfigureAwait(false);

		byte[] buffer = new byte[36];
		int count = 0;
		// Bytes accumulate until ResponseLength says the frame is complete; a frame longer than 36
		// bytes or a zero-byte read yields null.
		while (count < ResponseLength(buffer.AsSpan(0, count)))
		{
			if (count == buffer.Length)
			{
				return null;
			}

			int read = await transport.ReadAsync(buffer.AsMemory(count), cancellationToken).ConfigureAwait(false);
			if (read == 0)
			{
				return null;
			}

			count += read;
		}

		return ParseResponse(buffer.AsSpan(0, count), device.DeviceType);
	}

	/// <summary>
	/// Empty input, or a matching start byte with under 4 bytes, asks for the 4-byte header; then
	/// the little-endian length in bytes 2 and 3 plus one trailing byte sets the total, e.g. length
	/// 30 gives 4 + 30 + 1 = 35. A different first byte returns the current count, ending the read
	/// loop.
	/// </summary>
	private static int ResponseLength(ReadOnlySpan<byte> bytes)
	{
		if (bytes.Length > 0 && bytes[0] != DORMEREL.Constants.DMXUSBPRO_LABEL_START)
		{
			return bytes.Length;
		}

		if (bytes.Length < 4)
		{
			return 4;
		}

		int declaredLength = bytes[2] | (bytes[3] << 8);
		return 4 + declaredLength + 1;
	}

	/// <summary>
	/// Requires the start byte, a second byte of 0x03 and the whole declared payload plus one
	/// trailing byte, whose value is not checked.
	/// </summary>
	private static FirmwareVersion? ParseResponse(ReadOnlySpan<byte> response, DeviceType deviceType)
	{
		if (response.Length < 7)
		{
			return null;
		}

		if (response[0] != DORMEREL.Constants.DMXUSBPRO_LABEL_START)
		{
			return null;
		}

		if (response[1] != 0x03)
		{
			return null;
		}

		int declaredLength = response[2] | (response[3] << 8);
		if (response.Length < 4 + declaredLength + 1)
		{
			return null;
		}

		ReadOnlySpan<byte> data = response.Slice(4, declaredLength);
		if (deviceType == DeviceType.RalbenorHardware)
		{
			// The size check returns null where MemoryMarshal.Read would otherwise throw on a
			// short payload.
			if (data.Length < Marshal.SizeOf<RalbenorHwGetParameters>())
			{
				return null;
			}

			RalbenorHwGetParameters parameters = MemoryMarshal.Read<RalbenorHwGetParameters>(data);
			return new FirmwareVersion(parameters.Firmware.FirmwareMSB, parameters.Firmware.FirmwareLSB);
		}

		if (data.Length < Marshal.SizeOf<global::DORMEREL.Devices.Data.DmxUsbProParamsType>())
		{
			return null;
		}

		global::DORMEREL.Devices.Data.DmxUsbProParamsType dmxParameters =
			MemoryMarshal.Read<global::DORMEREL.Devices.Data.DmxUsbProParamsType>(data);
		return new FirmwareVersion(dmxParameters.Firmware.FirmwareMSB, dmxParameters.Firmware.FirmwareLSB);
	}

	public void Dispose()
	{
		lock (dinPixieSyncRoot)
		{
			if (isDisposed)
			{
				return;
			}

			isDisposed = true;
			// isDisposed is set inside the lock, so a concurrent UpdateDinPixieFirmware either
			// finishes first or sees the flag and returns.
			foreach (DinPixieQueryState state in dinPixieQueries.Values)
			{
				state.EnsureAttached(null);
			}

			dinPixieQueries.Clear();
		}

		deviceRegistry.SnapshotChanged -= OnSnapshotChanged;
		dinPixieUnits.UnitChanged -= OnDinPixieUnitChanged;
		cancellationSource.Cancel();
		cancellationSource.Dispose();
	}

	/// <summary>
	/// Holds one tracked DinPixie: its latest device record, the unit whose Changed event is hooked
	/// and the last known firmware. The handler is built once so the same delegate can later be
	/// removed.
	/// </summary>
	private sealed class DinPixieQueryState
	{
		private readonly EventHandler changedHandler;
		private ResolvedDevice device;
		private IDinPixieUnit? watchedUnit;
		private FirmwareVersion? knownFirmware;

		public DinPixieQueryState(ResolvedDevice device, Action query)
		{
			this.device = device;
			changedHandler = (_, _) => query();
		}

		public ResolvedDevice Device => device;
		public IDinPixieUnit? WatchedUnit => watchedUnit;
		public FirmwareVersion? KnownFirmware
		{
			get => knownFirmware;
			set => knownFirmware = value;
		}

		public void UpdateDevice(ResolvedDevice device)
		{
			// A different device ID at the same address clears knownFirmware, so the new device
			// does not inherit the old version.
			if (!string.Equals(device.DeviceId, this.device.DeviceId, StringComparison.Ordinal))
			{
				knownFirmware = null;
			}

			this.device = device;
		}

		/// <summary>
		/// Moves the single subscription to the given unit; the same unit does nothing and null
		/// only detaches.
		/// </summary>
		public void EnsureAttached(IDinPixieUnit? unit)
		{
			if (ReferenceEquals(watchedUnit, unit))
			{
				return;
			}

			if (watchedUnit is not null)
			{
				watchedUnit.Changed -= changedHandler;
			}

			watchedUnit = unit;
			if (unit is not null)
			{
				unit.Changed += changedHandler;
			}
		}
	}
}
