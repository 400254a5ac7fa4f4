using System.Threading;
using RALBENOR.Data;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Output.ProManaged.StandaloneShow;
using RALBENOR.Utils.RecycleBin;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// Backs up a unit's configuration and standalone show to this machine, checks a unit against
/// a backup, and writes saved settings back.
/// </summary>
public sealed partial class DinPixieUnitBackups : IDinPixieUnitBackups
{
  /// <summary>Unpinned automatic backups kept per unit.</summary>
  public const int KeepAuto = 5;

  /// <summary>How long to give the unit to restart after a transfer, across the
  /// couple-of-seconds internal confirmation wait and the unit's own reset.</summary>
  private static readonly TimeSpan ReconnectTimeout = TimeSpan.FromMilliseconds(7000) + TimeSpan.FromSeconds(5);

  /// <summary>A shorter wait than <see cref="ReconnectTimeout"/>.</summary>
  private static readonly TimeSpan GoneTimeout = TimeSpan.FromSeconds(5);

  /// <summary>
  /// Built on first access to Instance, with its store under the RALBENOR data root.
  /// </summary>
  private static readonly Lazy<DinPixieUnitBackups> Shared = new(() =>
    new DinPixieUnitBackups(new DinPixieUnitBackupStore(Path.Combine(Data.RalbenorDataRoot.Current, "DinPixie/Backups"), null), DinPixieConfigSchema.LoadBundled()));

  private readonly DinPixieUnitBackupStore store;
  private readonly DinPixieConfigSchema schema;
  private IDinPixieFirmwareHistory? history;

  /// <param name="store">Where backups are kept on this machine.</param>
  /// <param name="schema">Decides which settings are backed up and compared.</param>
  public DinPixieUnitBackups(DinPixieUnitBackupStore store, DinPixieConfigSchema schema)
  {
    this.store = store ?? throw new ArgumentNullException(nameof(store));
    this.schema = schema ?? throw new ArgumentNullException(nameof(schema));
  }

  /// <summary>The shared instance that uploads use.</summary>
  public static DinPixieUnitBackups Instance => Shared.Value;

  /// <summary>Where this machine's record of each unit's backups is kept.</summary>
  public DinPixieUnitBackupStore Store => store;

  /// <summary>
  /// Gives this service the firmware history, which records each unit's pending restore.
  /// Optional: without it, no copy counts as a pending restore.
  /// </summary>
  public void AttachHistory(IDinPixieFirmwareHistory history)
  {
    ArgumentNullException.ThrowIfNull(history);
    // Written with Volatile so that threads reading it through Volatile.Read see the attached
    // history.
    Volatile.Write(ref this.history, history);
  }

  /// <summary>
  /// Reads a unit's configuration and current show and records them against this device
  /// before anything is overwritten.
  /// </summary>
  /// <param name="unit">An unlocked unit in normal operation.</param>
  /// <param name="config">The configuration client of the same connection.</param>
  /// <param name="usbSerial">The adapter serial, kept so the record survives a toolkit move.</param>
  /// <param name="firmware">The firmware as currently recorded for the unit, kept with the
  /// copy so it can later be matched to a firmware revision.</param>
  /// <param name="ct">Cancellation.</param>
  public Task<DinPixieBackupResult> BackUpV2Async(IDinPixieUnit unit, IDinPixieConfigClient config, string usbSerial, DinPixieFirmwareSeen firmware, CancellationToken ct)
    => BackUpV2Async(unit, config, usbSerial, firmware, DinPixieBackupRequest.FirmwareUpdate, ct);

  /// <summary>
  /// Reads a unit's configuration and current show and records them as a backup the caller
  /// describes: the ordinary firmware-update backup, or a manual backup with its own kind,
  /// name and reason.
  /// </summary>
  /// <param name="unit">An unlocked unit in normal operation.</param>
  /// <param name="config">The configuration client of the same connection.</param>
  /// <param name="usbSerial">The adapter serial, kept so the record survives a toolkit move.</param>
  /// <param name="firmware">The firmware as currently recorded for the unit, kept with the
  /// copy so it can later be matched to a firmware revision.</param>
  /// <param name="request">What kind of backup this is, its name, and the reason it was taken.</param>
  /// <param name="ct">Cancellation.</param>
  public async Task<DinPixieBackupResult> BackUpV2Async(IDinPixieUnit unit, IDinPixieConfigClient config, string usbSerial, DinPixieFirmwareSeen firmware, DinPixieBackupRequest request, CancellationToken ct)
  {
    ArgumentNullException.ThrowIfNull(request);
    ArgumentNullException.ThrowIfNull(unit);
    ArgumentNullException.ThrowIfNull(config);
    // Refuses to start while any transfer is running on the unit, so a backup never reads the unit
    // in the middle of an upload.
    if (unit.Transfers.Current is { } busy)
      return DinPixieBackupResult.Fail($"An upload is already in progress ({busy.Kind}).");

    // Settings can only be read once the unit is out of the loader with its identity known; this
    // waits up to the reconnect timeout of 12 seconds.
    if (!await WaitForThorAsync(unit, ct).ConfigureAwait(false))
      return DinPixieBackupResult.Fail("The unit is not in normal operation, so its settings could not be read. Release its faults and switch the lock off.");

    var read = await config.ReadAsync(ct).ConfigureAwait(false);
    if (read is not { Status: DinPixieConfigQueryStatus.Ok, Values: { } values })
      return DinPixieBackupResult.Fail("The configuration could not be read (status " + (read!.Error ?? read.Status.ToString()) + ").");

    // Only schema-writable settings are kept, sorted by id and then by output, so two backups of
    // the same unit list their values in the same order whatever order the read returned them in.
    var values16 = values.Values
      .Where(m => IsConfigured(m.Key.Id))
      .OrderBy(m => m.Key.Id).ThenBy(m => m.Key.Output)
      .Select(m => new DinPixieBackupValue(m.Key.Id, m.Key.Output, m.Value))
      .ToArray();
    // Generation 2 marks settings that CheckAsync compares; a backup with any other generation has
    // its settings skipped there.
    var config16 = new DinPixieBackupConfig(2, values.Revision, values16, null);

    DinPixieBackupShow? show = null;
    // With no device state the image counts as none, so the backup is saved without a show.
    var imageState = unit.State?.ShowImage ?? DinPixieShowImageState.None;
    if (imageState.IsValid)
    {
      var (captured, error) = await CaptureShowAsync(unit, imageState, ct).ConfigureAwait(false);
      show = captured;
      // A failed show capture fails the whole backup and nothing is saved, so the record never
      // holds settings paired with a partial show.
      if (error is not null)
        return DinPixieBackupResult.Fail(error);
    }

    var snapshot = unit.Snapshot;
    var backup = new DinPixieUnitBackup(usbSerial, DateTime.UtcNow, firmware, config16, show)
    {
      Kind = request.Kind,
      Name = string.IsNullOrWhiteSpace(request.Name) ? null : request.Name.Trim(),
      Reason = request.Reason,
      UniqueId = snapshot.UniqueId,
      SchemaHash = snapshot.SchemaHash
    };
    var result = await SaveBackupAsync(backup, ct).ConfigureAwait(false);

    // Only a successfully saved automatic backup updates the folder's latest marker; manual
    // backups and failed saves leave it as it was.
    if (result.Succeeded && request.Kind == DinPixieBackupKind.Auto)
    {
      WriteFolderLatest(DinPixieUnitBackupStore.FolderFor(usbSerial, snapshot.UniqueId));
    }

    return result;
  }

  /// <summary>
  /// Confirms the unit still runs the settings and the exact show this machine backed up.
  /// </summary>
  public async Task<DinPixieDataCheck> CheckAsync(IDinPixieUnit unit, IDinPixieConfigClient config, DinPixieUnitBackup backup, CancellationToken ct)
  {
    ArgumentNullException.ThrowIfNull(unit);
    ArgumentNullException.ThrowIfNull(config);
    ArgumentNullException.ThrowIfNull(backup);
    if (!await WaitForThorAsync(unit, ct).ConfigureAwait(false))
      throw new TimeoutException("The comparison needs the unit in normal operation. Release its faults and switch the lock off.");

    var mismatches = new Dictionary<DinPixieConfigKey, uint>();
    // Settings are compared only for generation 2 backups; for any other generation the unit's
    // configuration is not read at all.
    var settingsSkipped = backup.Config.Generation != 2;
    if (!settingsSkipped)
    {
      var read = await config.ReadAsync(ct).ConfigureAwait(false);
      if (read is not { Status: DinPixieConfigQueryStatus.Ok, Values: { } current })
        throw new InvalidOperationException("The configuration could not be read (status " + (read!.Error ?? read.Status.ToString()) + ").");

      foreach (var value in backup.Config.Values)
      {
        var key = new DinPixieConfigKey(value.Id, value.Output);
        // The filter is applied again against the current schema, so a setting that is no longer
        // wire-writable is ignored even if the backup holds it.
        if (!IsConfigured(value.Id))
          continue;

        // A setting missing from the unit counts as a mismatch, and the mismatch records the
        // backed-up value, which is the value a restore would write.
        if (!current.Values.TryGetValue(key, out var actual) || actual != value.Value)
          mismatches[key] = value.Value;
      }
    }

    var image = (unit.State ?? throw new InvalidOperationException("No unit state was available.")).ShowImage;
    var held = backup.Show;
    // A backup without a show never reports a show difference.
    var showDiffers = held is not null && !ImageHolds(image, held.Length, held.Crc32);
    // A differing show whose format is not the one this unit runs is reported apart from an
    // ordinary difference.
    var showFormatDiffers = showDiffers
      && DinPixieShowCodec.FormatOf(held!.Bytes) is { } heldFormat
      && heldFormat != unit.Snapshot.ShowFormat;
    return new DinPixieDataCheck(mismatches, settingsSkipped, showDiffers && !showFormatDiffers, showFormatDiffers);
  }

  /// <inheritdoc />
  public bool IsPendingRestore(string path)
  {
    ArgumentException.ThrowIfNullOrEmpty(path);
    // Without an attached history nothing is pending. Both paths are made full and compared
    // without regard to case, so relative and absolute forms of the same file match.
    var pending = Volatile.Read(ref history)?.PendingRestore(FolderOf(path));
    if (pending is not null)
      return string.Equals(Path.GetFullPath(pending), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
    return false;
  }

  /// <inheritdoc />
  public void AttachRecycleBin(IRecycleBinQueue recycleBin) => store.AttachRecycleBin(recycleBin);

  /// <inheritdoc />
  public Task<RecycleOutcome> RecycleAsync(string path) => SelfCleanedAsync(path, store.RecycleAsync(path));

  /// <inheritdoc />
  public Task<RecycleOutcome> DeletePermanentlyAsync(string path) => SelfCleanedAsync(path, store.DeletePermanentlyAsync(path));

  /// <summary>
  /// Forgets a pending restore that points at the removed copy, rather than leaving the folder
  /// carrying a marker to a file that will never be uploaded.
  /// </summary>
  /// <param name="path">The copy that was removed.</param>
  /// <param name="removed">The store's result for it.</param>
  private async Task<RecycleOutcome> SelfCleanedAsync(string path, Task<RecycleOutcome> removed)
  {
    var outcome = await removed.ConfigureAwait(false);
    // The pending marker is cleared only when the copy was actually removed; any other outcome
    // keeps it, because the file may still be there.
    if (outcome.Result == RecycleResult.Moved)
      ClearIfReferencedBy(path);
    return outcome;
  }

  private void ClearIfReferencedBy(string path)
  {
    ArgumentException.ThrowIfNullOrEmpty(path);

    // The marker is cleared only when it points at this exact copy, so a pending restore of
    // another copy in the same folder survives.
    if (IsPendingRestore(path))
      Volatile.Read(ref history)?.SetPendingRestore(FolderOf(path), null);
  }

  /// <summary>The name of the folder holding <paramref name="path"/> on this machine.</summary>
  private static string FolderOf(string path)
    => Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(path))) ?? string.Empty;

  /// <summary>
  /// The show's name from its header, or <c>null</c> when the header cannot be read or
  /// carries no name.
  /// </summary>
  private static string? ShowNameOf(byte[] bytes)
  {
    if (DinPixieShowCodec.DecodeHeader(bytes, DinPixieShowFormat.V2, out var header) != 0 || header is null)
      return null;

    // Header names are padded with NUL characters and spaces; a name that is nothing but padding
    // counts as no name.
    var name = header.Name.Trim('\0', ' ');
    return string.IsNullOrEmpty(name) ? null : name;
  }

  /// <summary>
  /// Whether a configuration value is one that is backed up and compared: a setting the
  /// bundled schema marks as writable over the wire.
  /// </summary>
  private bool IsConfigured(ushort id)
  {
    var setting = schema.FindSetting(id);
    return setting is not null && setting.IsWireWritable;
  }

  /// <summary>
  /// Whether the device reports a valid show image of this length and CRC.
  /// </summary>
  private static bool ImageHolds(DinPixieShowImageState state, uint length, uint crc32)
    => state.IsValid && state.Length == length && state.Crc32 == crc32;

  /// <summary>
  /// Pads standalone-show bytes to the firmware's required transfer length. The padding is a
  /// delimiter the format ignores. Returns the original array when already aligned.
  /// </summary>
  private static byte[] NormalizeShowBytes(byte[] bytes)
  {
    // With a chunk size of 256, 1000 bytes gives (256 - 232) % 256 = 24 bytes of padding, for 1024
    // in all; 1024 bytes gives 256 % 256 = 0 and is returned unchanged.
    var padding = (ShowChunkSize - bytes.Length % ShowChunkSize) % ShowChunkSize;
    if (padding == 0)
      return bytes;

    var padded = new byte[bytes.Length + padding];
    bytes.CopyTo(padded, 0);
    padded.AsSpan(bytes.Length).Fill((byte)'-');
    return padded;
  }

  /// <summary>
  /// Waits for the unit to be fully usable: out of the loader, with its typed responses
  /// confirmed and its identity read.
  /// </summary>
  private static Task<bool> WaitForThorAsync(IDinPixieUnit unit, CancellationToken ct)
    => WaitUntilAsync(unit, state => state is
      {
        // All four must hold at once; a unit in normal operation whose identity has not been read
        // yet keeps the wait going.
        Connection.State: DinPixieConnectionState.Normal,
        FieldWriteOnline: true,
        ProductCode: not null,
        SerialText: not null
      }, ReconnectTimeout, ct);

  /// <returns>True once the condition holds, false when the wait times out first.</returns>
  private static async Task<bool> WaitUntilAsync(IDinPixieUnit unit, Func<DinPixieDeviceState?, bool> done, TimeSpan timeout, CancellationToken ct)
  {
    // Continuations run asynchronously so that completing the signal from the event thread does
    // not run the waiting loop on that thread.
    var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    // The handler reads the captured variable when it fires, so it always completes whichever
    // signal is current after the loop replaces it.
    void StateChanged(object? sender, EventArgs args) => changed.TrySetResult();

    using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
    linked.CancelAfter(timeout);
    // Subscribing before the first check means a change that happens during the check still wakes
    // the loop.
    unit.DeviceStateChanged += StateChanged;
    try
    {
      // The signal is armed again before the state is read, so a change in between still
      // ends the next wait.
      while (!done(unit.State))
      {
        await changed.Task.WaitAsync(linked.Token).ConfigureAwait(false);
        changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
      }

      return true;
    }
    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
    {
      return false;
    }
    finally
    {
      unit.DeviceStateChanged -= StateChanged;
    }
  }

  /// <summary>
  /// Writes the given settings to the unit in one save against its current revision.
  /// </summary>
  public async Task<DinPixieRestoreResult> RestoreSettingsAsync(IDinPixieConfigClient config, IReadOnlyDictionary<DinPixieConfigKey, uint> settings, CancellationToken ct)
  {
    ArgumentNullException.ThrowIfNull(config);
    ArgumentNullException.ThrowIfNull(settings);
    // An empty set is reported as accepted without reading or writing anything on the unit.
    if (settings.Count == 0)
      return new DinPixieRestoreResult(DinPixieOperationOutcome.Accepted);

    // The save needs the unit's current revision; without it nothing is written.
    var read = await config.ReadAsync(ct).ConfigureAwait(false);
    if (read is not { Status: DinPixieConfigQueryStatus.Ok, Values: { } values })
      return new DinPixieRestoreResult(DinPixieOperationOutcome.Rejected, $"The unit's settings could not be read first (status {read!.Error ?? read.Status.ToString()}). Nothing was written.");

    // The save is made against the revision just read, so it is tied to the state the unit
    // reported immediately beforehand.
    var start = await config.SaveAsync(values.Revision, settings, ct).ConfigureAwait(false);
    if (start.Operation is not { } operation)
    {
      // When the save starts no operation, the refusal is expected to be present and names the
      // first setting the unit rejected.
      var refused = start.Refused!.Value;
      return new DinPixieRestoreResult(DinPixieOperationOutcome.Rejected,
        $"The unit refused the setting {refused.SettingId:X} (output {refused.Output}, reason {refused.Reason}).");
    }
    // The token only ends this wait; it does not stop an operation the unit has already accepted.
    var operationResult = await operation.Completion.WaitAsync(ct).ConfigureAwait(false);
    if (operationResult.Outcome != DinPixieOperationOutcome.Accepted)
      return new DinPixieRestoreResult(operationResult.Outcome, $"The unit refused {operationResult.Outcome} (status {operationResult.Status}); the settings were not written.");

    return new DinPixieRestoreResult(DinPixieOperationOutcome.Accepted);
  }
}
