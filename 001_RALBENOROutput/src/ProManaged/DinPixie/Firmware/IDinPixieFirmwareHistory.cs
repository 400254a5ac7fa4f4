namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// Remembers each unit's firmware between launches
/// </summary>
public interface IDinPixieFirmwareHistory
{
  /// <summary>
  /// Keyed by USB serial so a unit is matched even when it shows up at another address.
  /// </summary>
  RALBENOR.Data.DinPixieFirmwareSeen? LastSeen(string usbSerial);
  void Record(string usbSerial, RALBENOR.Data.DinPixieFirmwareSeen seen);
  bool IsWriteInProgress(string usbSerial);
  /// <summary>
  /// Left set across launches, so a write cut off halfway can be seen at the next start.
  /// </summary>
  void SetWriteInProgress(string usbSerial, bool inProgress);

  /// <summary>The backup waiting to be restored on the unit, kept from one run to the next</summary>
  string? PendingRestore(string unitFolder);
  /// <summary>
  /// A null path clears the waiting restore.
  /// </summary>
  void SetPendingRestore(string unitFolder, string? backupPath);

  /// <summary>Writes any record still held back, now - called once at the end of a run</summary>
  void FlushPendingSave();
}
