namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>What a record ended because of</summary>
public enum DinPixieRecordEnd
{
  /// <summary>Nothing has ended the record - still waiting, or still taking frames</summary>
  None,
  /// <summary>The record was stopped</summary>
  Stopped,
  /// <summary>The trigger let go before the limit came</summary>
  TriggerReleased,
  /// <summary>The card had no room left for another frame</summary>
  Full,
  /// <summary>The limit of time or of data came first</summary>
  TooLong
}
