namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>What a show access was about</summary>
public enum DinPixieShowTransferKind
{
  /// <summary>
  /// Each kind has its own progress reporting.
  /// </summary>
  Upload,
  Read,
  Erase
}
