/*
 * String tags naming why a backup was taken, next to the separate Auto or Named kind.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>Why a backup was taken</summary>
public static class DinPixieBackupReason
{
  public const string FirmwareUpdate = "firmware-update";
  public const string BeforeApply = "before-apply";
  public const string Manual = "manual";
  public const string BeforeRename = "before-rename";
}
