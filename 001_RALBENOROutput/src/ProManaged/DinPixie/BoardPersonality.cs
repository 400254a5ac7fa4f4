namespace RALBENOR.Output.ProManaged.DinPixie;

/// <summary>Device type values for the configuration/status response</summary>
public enum BoardPersonality : byte
{
  /// <summary>
  /// Byte values are part of the configuration/status response and must not be renumbered.
  /// </summary>
  BasicCombined = 0,
  BasicStraightThrough = 1,
  Dmx1Only = 2,
  Dmx2Only = 3
}
