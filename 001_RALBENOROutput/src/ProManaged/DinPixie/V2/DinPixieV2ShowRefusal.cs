namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>Why a show put towards a v2 device was turned away before the device was asked for anything</summary>
public enum DinPixieV2ShowRefusal
{
  /// <summary>Accepted</summary>
  None,
  /// <summary>The bytes are not a show at all</summary>
  Invalid,
  /// <summary>It is the unit's earlier format</summary>
  OldFormat,
  /// <summary>Longer than the card has room for</summary>
  TooLong,
  /// <summary>More than the unit's show region holds</summary>
  TooLarge
}
