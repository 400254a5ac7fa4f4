namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>What a play or stop of a show came to</summary>
public enum DinPixieV2ShowTestOutcome
{
  /// <summary>Carried out</summary>
  Ok,
  /// <summary>A write was occupying the unit - nothing was sent</summary>
  Busy,
  /// <summary>There was no show on the unit to test</summary>
  NoShow,
  /// <summary>The unit's firmware does not support it</summary>
  NeedsFirmware,
  /// <summary>The request was dropped or the unit said no</summary>
  Failed,
  /// <summary>Not available for this unit</summary>
  Unavailable
}
