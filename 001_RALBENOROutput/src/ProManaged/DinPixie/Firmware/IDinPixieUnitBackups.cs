using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Utils.RecycleBin;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>Takes and restores a DIN Pixie's own save - its settings and its show</summary>
public interface IDinPixieUnitBackups
{
  /// <summary>
  /// Copies what a v2 unit holds - the settings and the stored show - into a backup folder under its serial.
  /// </summary>
  Task<DinPixieBackupResult> BackUpV2Async(IDinPixieUnit unit, IDinPixieConfigClient config, string usbSerial, RALBENOR.Data.DinPixieFirmwareSeen firmware, CancellationToken ct);

  /// <summary>
  /// Copies what a v2 unit holds into a backup folder under its serial, as the request asks.
  /// </summary>
  Task<DinPixieBackupResult> BackUpV2Async(IDinPixieUnit unit, IDinPixieConfigClient config, string usbSerial, RALBENOR.Data.DinPixieFirmwareSeen firmware, DinPixieBackupRequest request, CancellationToken ct);

  /// <summary>Copies what a v1 unit holds - its settings and its show - into a backup folder under its serial.</summary>
  Task<DinPixieBackupResult> BackUpV1Async(IDinPixieV1BackupSource source, string usbSerial, RALBENOR.Data.DinPixieFirmwareSeen firmware, CancellationToken ct);

  /// <summary>Reads what is stored on the unit and compares it with the backup.</summary>
  Task<DinPixieDataCheck> CheckAsync(IDinPixieUnit unit, IDinPixieConfigClient config, DinPixieUnitBackup backup, CancellationToken ct);

  /// <summary>Puts back the settings a backup holds</summary>
  Task<DinPixieRestoreResult> RestoreSettingsAsync(IDinPixieConfigClient config, IReadOnlyDictionary<DinPixieConfigKey, uint> settings, CancellationToken ct);

  /// <summary>Puts back the show a backup holds</summary>
  Task<DinPixieRestoreResult> RestoreShowAsync(IDinPixieUnit unit, DinPixieUnitBackup backup, CancellationToken ct, IProgress<DinPixieShowProgress>? progress = null);

  /// <summary>Whether a path is a backup waiting to be restored</summary>
  bool IsPendingRestore(string path);

  /// <summary>Sends a backup to the Recycle Bin</summary>
  Task<RecycleOutcome> RecycleAsync(string path);

  /// <summary>Removes a backup for good</summary>
  Task<RecycleOutcome> DeletePermanentlyAsync(string path);
}
