namespace RALBENOR.Output.ProManaged.StandaloneShow;

/// PSA1 was v1; PSA2 is v2. Binary only
public enum DinPixieShowFormat : byte
{
  /// <summary>
  /// Values are stored in the file, so they are fixed.
  /// </summary>
  Psa1 = 1,
  Psa2 = 2,
}
