namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>What a read of a unit's settings or a check of a set of changes said</summary>
public enum DinPixieConfigQueryStatus
{
  /// <summary>The unit answered</summary>
  Ok,
  /// <summary>Not supported by the unit</summary>
  Unsupported,
  /// <summary>Nothing came from it</summary>
  Failed,
  /// <summary>The unit turned them away</summary>
  Rejected
}
