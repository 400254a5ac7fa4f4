namespace RALBENOR.Output.ProManaged.DinPixie;

public enum PixieDriverOutputSections
{
  /// <summary>
  ///   Only applies to 2-pixie2
  /// </summary>
  Section1Only,
  /// <summary>
  /// The first member's summary about 2-pixie2 applies to that member only.
  /// </summary>
  Section2Only,
  AllSections,
}
