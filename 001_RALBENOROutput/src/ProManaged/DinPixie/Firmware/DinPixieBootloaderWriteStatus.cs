namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>What a flash page's answer needs carrying on</summary>
public enum DinPixieBootloaderWriteStatus
{
  /// <summary>Written and stood by - carry on</summary>
  Completed,
  /// <summary>The boot block refused the image</summary>
  Refused,
  /// <summary>An answer came but was not for this step or not recognised</summary>
  Malformed,
  /// <summary>Nothing answered - the bootloader has gone quiet</summary>
  TimedOut,
  /// <summary>The link to the device dropped</summary>
  LinkLost
}
