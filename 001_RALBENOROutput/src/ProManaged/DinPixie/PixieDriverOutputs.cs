namespace RALBENOR.Output.ProManaged.DinPixie;

public enum PixieDriverOutputs
{
  /// <summary>
  ///   Only applies to 2-pixie2
  /// </summary>
  D1AndD2BothOutputs,
  /// <summary>
  /// The first member's summary about 2-pixie2 applies to that member only.
  /// </summary>
  D1Only,
  D2Only,
}
