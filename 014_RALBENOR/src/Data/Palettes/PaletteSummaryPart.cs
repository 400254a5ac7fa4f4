using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Data.Palettes;

/// <summary>
///   One part of a palette summary: its kind and the optional channel, number, level,
///   slot and colour that make up its content.
/// </summary>
public sealed record PaletteSummaryPart(
  PaletteSummaryKind                 Kind,
  ChannelType?                       Channel = null,
  int?                               Number  = null,
  double?                            Level   = null,
  string?                            Slot    = null,
  RgbIntent?                         Colour  = null)
{
  /// <summary>
  ///   Whether the part is left to vary: it is not a spot and carries neither a level, a
  ///   slot nor a colour.
  /// </summary>
  public bool Varies => Kind != PaletteSummaryKind.Spot
                     && !Level.HasValue
                     && (Slot is null)
                     && !Colour.HasValue;
}
