namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>The kind the product string gave at connection</summary>
public enum DinPixieHardwareProbe
{
  /// <summary>The first read has not happened, or the read failed</summary>
  Unknown,
  /// <summary>
  /// Unknown is the default value, so an unread probe is never taken for a known kind.
  /// </summary>
  DinPixie2,
  NotADinPixie2
}
