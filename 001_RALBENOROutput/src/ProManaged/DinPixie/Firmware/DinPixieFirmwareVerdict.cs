namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>What the checks said about a backup being offered for restore</summary>
public enum DinPixieFirmwareVerdict
{
  /// <summary>Fine to restore</summary>
  Allowed,
  /// <summary>Restorable and older than the device - the caller warns then allows</summary>
  AllowedWithWarning,
  /// <summary>Not restorable - a newer backup never restores silently</summary>
  RefusedDowngrade
}
