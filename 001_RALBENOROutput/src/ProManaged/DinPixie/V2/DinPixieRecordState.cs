namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>Where a request to a device has got to, in the words a user would use</summary>
public enum DinPixieRecordState
{
  /// <summary>Asked for - not yet carrying</summary>
  Waiting,
  /// <summary>The unit is carrying - taking frames</summary>
  Recording,
  /// <summary>Finished</summary>
  Ended
}
