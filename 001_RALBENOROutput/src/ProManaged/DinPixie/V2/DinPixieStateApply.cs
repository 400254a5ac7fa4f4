namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>What an update did to the holder's knowledge of the unit's state</summary>
public enum DinPixieStateApply
{
  /// <summary>Applied to the snapshot there and then</summary>
  Applied,
  /// <summary>
  /// The snapshot was dropped - the caller is asked to take a fresh read.
  /// </summary>
  NeedsSnapshot
}
