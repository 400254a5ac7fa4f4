namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>How long gets left between writing a setting and reading it back</summary>
public enum DinPixieSettleRule
{
  /// <summary>No settings were written, nothing to settle for</summary>
  None,
  /// <summary>A new show was sent, so allow for the unit settling after a reboot</summary>
  ShowImageAfterReboot,
  /// <summary>The show is unchanged, so the only change was on the device itself - allow for it to settle before reading back</summary>
  ShowImageWithoutRecord
}
