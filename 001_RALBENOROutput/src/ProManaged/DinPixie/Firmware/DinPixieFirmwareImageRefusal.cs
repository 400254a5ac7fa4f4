namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>The first thing wrong with a firmware image</summary>
public enum DinPixieFirmwareImageRefusal
{
  None,
  /// <summary>
  /// Checked in this order, so the first one that fails is the one reported.
  /// </summary>
  NotDecodable,
  WrongLength,
  NoLabel,
  CrcMismatch,
  NoVersion
}
