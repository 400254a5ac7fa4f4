namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>What a described failure means about the unit</summary>
public enum DinPixieFirmwareUpdateStatus
{
  /// <summary>The update went through and the unit came back as the version named</summary>
  Succeeded,
  /// <summary>The image was turned away before anything was written - nothing is wrong with the unit</summary>
  Refused,
  /// <summary>The update was stopped before anything was written</summary>
  BackupFailed,
  /// <summary>The unit never stood by in the bootloader - nothing was written</summary>
  NotEntered,
  /// <summary>Writing began and stopped with the unit short of the new image</summary>
  WriteAborted,
  /// <summary>Writing finished and the unit never stood up in the application after being reset</summary>
  BootloaderHung,
  /// <summary>Everything was done and the unit answered, but what it answers as is not the version that was asked for</summary>
  NotProven,
}
