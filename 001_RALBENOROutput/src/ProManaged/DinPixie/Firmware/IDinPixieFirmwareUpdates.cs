using System;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// Carries the firmware updates of the devices
/// </summary>
public interface IDinPixieFirmwareUpdates
{
  /// <summary>
  /// Null when no update has been started for the serial, or after Dismiss.
  /// </summary>
  DinPixieFirmwareUpdate? Latest(string usbSerial);
  /// <summary>
  /// The argument is the serial of the unit whose update changed.
  /// </summary>
  event EventHandler<string>? Changed;
  /// <summary>
  /// Returns the update object straight away; progress after that is reported through Changed.
  /// </summary>
  DinPixieFirmwareUpdate Start(DinPixieFirmwareUpdateRequest request);
  /// <summary>
  /// Drops the latest result so Latest returns null for the serial.
  /// </summary>
  void Dismiss(string usbSerial);

  /// <summary>The firmware last seen on the unit</summary>
  RALBENOR.Data.DinPixieFirmwareSeen? LastSeen(string usbSerial);

  /// <summary>
  /// Puts back the settings, the show or both from a backup
  /// </summary>
  Task<DinPixieRestoreResult> RestoreAsync(string usbSerial, bool settings, bool show, CancellationToken ct);

  /// <summary>What is waiting for the unit, or null if nothing is</summary>
  Task<DinPixiePendingRestore?> CheckPendingAsync(string usbSerial, CancellationToken ct);

  /// <summary>Carries out what is waiting for it on the chosen kind - settings, the show or both</summary>
  Task<DinPixieRestoreResult> RestorePendingAsync(string usbSerial, bool settings, bool show, CancellationToken ct);

  /// <summary>Lets go of what is waiting, leaving the unit running as it is</summary>
  void KeepAsIs(string usbSerial);

  /// <summary>True while any update is still running</summary>
  bool IsAnyRunning { get; }

  /// <summary>
  /// The kind the device gave itself at connection
  /// </summary>
  Task<DinPixieHardwareProbe> ProbeHardwareAsync(string usbSerial, CancellationToken ct);
}
