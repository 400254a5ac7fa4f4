#nullable enable
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

public sealed class DinPixieFirmwareUpdates : IDinPixieFirmwareUpdates, IAsyncDisposable
{
	/// <summary>
	/// Lazy defaults to thread-safe creation, so Create runs only once even when the first accesses
	/// race.
	/// </summary>
	private static readonly Lazy<DinPixieFirmwareUpdates> lazyInstance = new(Create);

	private readonly DinPixieFirmwareUpdater updater;
	private readonly IRalbenorLogger logger;
	private readonly CancellationTokenSource stopping = new();
	private readonly object gate = new();

	/// <summary>
	/// Serials that differ only in case share one entry, so one device can't run two updates at
	/// once.
	/// </summary>
	private readonly Dictionary<string, DinPixieFirmwareUpdate> updates = new(StringComparer.OrdinalIgnoreCase);

	private readonly HashSet<Task> backupOps = [];

	private IDinPixieFirmwareHistory? firmwareHistory;
	private bool disposed;

	internal DinPixieFirmwareUpdates(DinPixieFirmwareUpdater updater, IRalbenorLogger logger)
	{
		this.updater = updater ?? throw new ArgumentNullException(nameof(updater));
		this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
	}

	public static DinPixieFirmwareUpdates Instance => lazyInstance.Value;

	// Non-forcing access; null if the instance was never created.
	public static DinPixieFirmwareUpdates? IfCreated => lazyInstance.IsValueCreated ? lazyInstance.Value : null;

	public event EventHandler<string>? Changed;

	// Attaches the firmware history and hands it on to the unit backups.
	public void AttachHistory(IDinPixieFirmwareHistory history)
	{
		ArgumentNullException.ThrowIfNull(history);
		// A volatile write lets LastSeen and the updater's lookup read the history without taking
		// the lock.
		Volatile.Write(ref firmwareHistory, history);
		DinPixieUnitBackups.Instance.AttachHistory(history);
	}

	public DinPixieFirmwareUpdate? Latest(string usbSerial)
	{
		lock (gate)
		{
			return updates.TryGetValue(usbSerial, out DinPixieFirmwareUpdate? update)
				? update
				: null;
		}
	}

	public DinPixieFirmwareUpdate Start(DinPixieFirmwareUpdateRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);
		ArgumentException.ThrowIfNullOrEmpty(request.UsbSerial);
		ArgumentNullException.ThrowIfNull(request.Image);

		DinPixieFirmwareUpdate update = new(request.UsbSerial, request.Image);

		// All state mutation, and the runner closure, happen under the lock
		// so Changed subscribers never run while it is held.
		lock (gate)
		{
			// The disposed check sits inside the lock, so Start can't add an update after
			// DisposeAsync has taken its snapshot.
			ObjectDisposedException.ThrowIf(disposed, this);

			// A finished update for the same serial is not an obstacle. It is replaced at the
			// assignment below.
			if (
				updates.TryGetValue(request.UsbSerial, out DinPixieFirmwareUpdate? current) &&
				current.IsRunning
			)
			{
				throw new InvalidOperationException(
					$"A firmware update for {request.UsbSerial} is already running."
				);
			}

			CancellationToken stoppingToken = stopping.Token;
			// CancellationToken.None makes sure the runner always starts, so Completion can't end
			// up cancelled before RunAsync runs. The stopping token is captured inside the lock
			// after the disposed check, so any update started here is cancelled by DisposeAsync.
			update.Completion = Task.Run(
				() => updater.RunAsync(request, update.Progress, stoppingToken),
				CancellationToken.None
			);
			// The entry is stored only after Completion is set, so readers never see an update
			// without a task.
			updates[request.UsbSerial] = update;
		}

		// This is attached outside the lock because it runs synchronously if the update has
		// already finished, and FinishUpdate raises Changed. Passing this as state keeps the
		// handler pointed at this instance.
		update.Completion.ContinueWith(
			(task, state) => ((DinPixieFirmwareUpdates)state!).FinishUpdate(update, task),
			this,
			CancellationToken.None,
			TaskContinuationOptions.ExecuteSynchronously,
			TaskScheduler.Default
		);
		OnChanged(request.UsbSerial);

		return update;
	}

	public void Dismiss(string usbSerial)
	{
		lock (gate)
		{
			if (
				!updates.TryGetValue(usbSerial, out DinPixieFirmwareUpdate? update) ||
				update.IsRunning
			)
			{
				// A running update can't be dismissed. An unknown serial raises no Changed event.
				return;
			}

			updates.Remove(usbSerial);
		}

		OnChanged(usbSerial);
	}

	public DinPixieFirmwareSeen? LastSeen(string usbSerial)
	{
		return Volatile.Read(ref firmwareHistory)?.LastSeen(usbSerial);
	}

	public bool IsAnyRunning
	{
		get
		{
			lock (gate)
			{
				return updates.Values.Any(static u => u.IsRunning);
			}
		}
	}

	// Restores the backup captured by this session's successful update, with the
	// parts (settings, show) chosen by the caller.
	public Task<DinPixieRestoreResult> RestoreAsync(
		string usbSerial,
		bool settings,
		bool show,
		CancellationToken ct
	)
	{
		ArgumentException.ThrowIfNullOrEmpty(usbSerial);
		DinPixieFirmwareUpdate? update = Latest(usbSerial);
		// A backup counts only from an update that succeeded. The drive check is read from any
		// update whose task completed without fault.
		DinPixieUnitBackup? backup = update?.Completion is { IsCompletedSuccessfully: true } task &&
			task.Result is { Status: DinPixieFirmwareUpdateStatus.Succeeded } succeeded
			? succeeded.Backup?.Backup
			: null;
		DinPixieDataCheck? driveCheck = update?.Completion is { IsCompletedSuccessfully: true } done
			? done.Result?.DataCheck
			: null;
		if (backup is null || driveCheck is null)
		{
			return Task.FromResult(
				DinPixieRestoreResult.Failed(
					"No backup this session",
					"Updater didn't save one, so there's nothing to restore."
				)
			);
		}

		return DoBackupOpAsync(
			stoppingToken => RestoreAsync(usbSerial, update!, backup, driveCheck, settings, show, ct, stoppingToken),
			DinPixieRestoreResult.Failed(
				"Restore cancelled",
				"Session is shutting down. Drive is unchanged from before."
			)
		);
	}

	// Checks whether the drive has a backup pending restore.
	public Task<DinPixiePendingRestore?> CheckPendingAsync(string usbSerial, CancellationToken ct)
	{
		ArgumentException.ThrowIfNullOrEmpty(usbSerial);

		// Skipped while an update holds the drive open.
		DinPixieFirmwareUpdate? update = Latest(usbSerial);
		// Returns null at once rather than waiting for the update to release the drive.
		if (update is not null && update.IsRunning)
		{
			return Task.FromResult<DinPixiePendingRestore?>(null);
		}

		return DoBackupOpAsync(
			async stoppingToken =>
			{
				using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, stoppingToken);
				return await updater.CheckPendingAsync(usbSerial, linked.Token).ConfigureAwait(false);
			},
			null
		);
	}

	// Applies a pending backup by USB serial. Unlike RestoreAsync this needs no
	// in-memory update; the backup and its check come from the updater.
	public Task<DinPixieRestoreResult> RestorePendingAsync(
		string usbSerial,
		bool settings,
		bool show,
		CancellationToken ct
	)
	{
		ArgumentException.ThrowIfNullOrEmpty(usbSerial);
		// Skipped while an update holds the drive open.
		DinPixieFirmwareUpdate? update = Latest(usbSerial);
		if (update is not null && update.IsRunning)
		{
			return Task.FromResult(
				DinPixieRestoreResult.Failed(
					"Update in progress",
					"A firmware update is using the drive. Drive is unchanged from before."
				)
			);
		}

		return DoBackupOpAsync(
			async stoppingToken =>
			{
				using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, stoppingToken);
				DinPixiePendingRestore? pending = await updater.CheckPendingAsync(usbSerial, linked.Token)
					.ConfigureAwait(false);
				// A pending backup whose drive couldn't be checked is refused as well. Changed is
				// raised on both paths so listeners reread the pending state.
				if (pending?.Backup is not { } backup || pending.Check is not { } driveCheck ||
				    pending.CouldNotCheck)
				{
					OnChanged(usbSerial);
					return pending?.Damage is { } damage
						? DinPixieRestoreResult.Failed(
							damage,
							"The drive is damaged rather than missing its data: use a new controller. A backup would fail the same way here."
						)
						: pending?.CouldNotCheck == true
							? DinPixieRestoreResult.Failed(
								"Couldn't verify restore space",
								"The drive didn't answer. Unplug and try again"
							)
							: DinPixieRestoreResult.Failed(
								"No backup to restore",
								"The drive is empty: no Settings or show present."
							);
				}

				(DinPixieRestoreResult restoreResult, _) = await updater.RestoreAsync(
					usbSerial, backup, driveCheck, settings, show, linked.Token
				)
					.ConfigureAwait(false);
				OnChanged(usbSerial);
				return restoreResult;
			},
			DinPixieRestoreResult.Failed(
				"Restore cancelled",
				"Session is shutting down. Drive is unchanged from before."
			)
		);
	}

	// Clears the drive's pending restore record.
	public void KeepAsIs(string usbSerial)
	{
		ArgumentException.ThrowIfNullOrEmpty(usbSerial);
		updater.ClearPending(usbSerial);
		OnChanged(usbSerial);
	}

	// Read-only hardware probe. Runs as a tracked backup operation and is
	// skipped while a firmware update is running, which holds the drive open.
	public Task<DinPixieHardwareProbe> ProbeHardwareAsync(string usbSerial, CancellationToken ct)
	{
		ArgumentException.ThrowIfNullOrEmpty(usbSerial);
		DinPixieFirmwareUpdate? update = Latest(usbSerial);
		// NoCard is both the answer while an update runs and the fallback once shutdown has begun.
		return update is not null && update.IsRunning
			? Task.FromResult(DinPixieHardwareProbe.NoCard)
			: DoBackupOpAsync(
				async stoppingToken =>
				{
					using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, stoppingToken);
					return await updater.ProbeHardwareAsync(usbSerial, linked.Token).ConfigureAwait(false);
				},
				DinPixieHardwareProbe.NoCard
			);
	}

	// Restores through the updater; when the restore yields a verified check,
	// the update's record is refreshed and Changed is raised.
	private async Task<DinPixieRestoreResult> RestoreAsync(
		string usbSerial,
		DinPixieFirmwareUpdate update,
		DinPixieUnitBackup backup,
		DinPixieDataCheck driveCheck,
		bool settings,
		bool show,
		CancellationToken ct,
		CancellationToken stoppingToken
	)
	{
		using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, stoppingToken);
		(DinPixieRestoreResult result, DinPixieDataCheck? verified) =
			await updater.RestoreAsync(
					usbSerial, backup, driveCheck, settings, show, linked.Token
				)
				.ConfigureAwait(false);
		if (verified is not null)
		{
			// Refresh happens under gate because Latest hands out the same update object to other
			// threads.
			lock (gate)
			{
				update.Refresh(verified);
			}

			OnChanged(usbSerial);
		}

		return result;
	}

	// Runs a backup-dependent operation with the stopping token and tracks it
	// so DisposeAsync waits for it. Returns fallback if shutdown already began.
	private async Task<T> DoBackupOpAsync<T>(
		Func<CancellationToken, Task<T>> work,
		T fallback
	)
	{
		// A separate completion source is registered before the work starts, so a DisposeAsync
		// that takes its snapshot during this call still waits for it. Asynchronous continuations
		// stop the shutdown awaiter from running inline inside the finally below.
		TaskCompletionSource tracked = new(TaskCreationOptions.RunContinuationsAsynchronously);
		CancellationToken stoppingToken;
		lock (gate)
		{
			if (disposed)
			{
				return fallback;
			}

			stoppingToken = stopping.Token;
			backupOps.Add(tracked.Task);
		}

		try
		{
			return await work(stoppingToken).ConfigureAwait(false);
		}
		finally
		{
			lock (gate)
			{
				backupOps.Remove(tracked.Task);
			}

			// This is completed even when the work throws, so DisposeAsync never waits forever on
			// an operation that failed.
			tracked.SetResult();
		}
	}

	public async ValueTask DisposeAsync()
	{
		Task[] shutdown;
		lock (gate)
		{
			if (disposed)
			{
				return;
			}

			disposed = true;
			// The snapshot is taken under the lock together with the disposed flag. Operations
			// that arrive later see the flag and return their fallback instead of being tracked.
			shutdown = updates.Values.Select(static u => u.Completion).Concat(backupOps).ToArray();
		}

		// Cancellation happens outside the lock so token callbacks can't deadlock against gate.
		await stopping.CancelAsync().ConfigureAwait(false);

		// A faulted update was already logged by FinishUpdate; shutdown doesn't fail on it.
		try
		{
			// Waiting covers both the updates and the backup operations, so the drive is idle
			// before the token source is disposed.
			await Task.WhenAll(shutdown).ConfigureAwait(false);
		}
		catch (Exception)
		{
		}

		// The source is disposed only after every tracked task has finished, because those tasks
		// hold its token.
		stopping.Dispose();
	}

	// Continuation for updates started in Start: logs a fault or cancellation, then raises Changed.
	private void FinishUpdate(DinPixieFirmwareUpdate update, Task<DinPixieFirmwareUpdateResult> task)
	{
		Exception? fault = task.Exception?.GetBaseException();
		if (fault is not null)
		{
			logger.LogException(fault);
			logger.LogInfo($"Firmware: update failed: {update.UsbSerial} ({fault.GetType().Name}: {fault.Message})");
		}
		else if (task.IsCanceled)
		{
			logger.LogInfo($"Firmware: update cancelled: {update.UsbSerial}");
		}

		OnChanged(update.UsbSerial);
	}

	private void OnChanged(string usbSerial)
	{
		EventHandler<string>? changed = Changed;
		if (changed is null)
		{
			return;
		}

		// Each subscriber is called on its own, so one that throws neither stops the rest nor
		// faults the caller, which may be the FinishUpdate continuation.
		foreach (Delegate subscriber in changed.GetInvocationList())
		{
			try
			{
				((EventHandler<string>)subscriber)(this, usbSerial);
			}
			catch (Exception ex)
			{
				logger.LogException(ex);
			}
		}
	}

	private static DinPixieFirmwareUpdates Create()
	{
		IRalbenorLogger logger = SerilogLogger.Instance;

		// The history lookup reads only the field, so it yields null until
		// the instance has been created.
		DinPixieFirmwareUpdates? instance = null;

		DinPixieUnitBackups backups = DinPixieUnitBackups.Instance;
		DinPixieFirmwareUpdater updater = new(
			DinPixieUnitRegistry.Instance,
			new DinPixieFirmwareFtdiSession(DeviceContainer.Instance, logger),
			backups,
			delegate
			{
				// The instance is read when the lookup is called, not when it is built. The
				// updater is created before the instance is assigned, so calls made in between get
				// null.
				return instance is null ? null : Volatile.Read(ref instance.firmwareHistory);
			},
			logger
		);

		instance = new DinPixieFirmwareUpdates(updater, logger);
		return instance;
	}
}
