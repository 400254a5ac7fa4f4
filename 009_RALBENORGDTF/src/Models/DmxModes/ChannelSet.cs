namespace RALBENOR.GDTF.Models.DmxModes;

using RALBENOR.GDTF.Values;

/// <summary>
/// Represents a discrete DMX range for a color wheel slot.
/// </summary>
public sealed record ChannelSet
{
  /// <summary>Name of the ChannelSet (e.g. "Red", "Color 1").</summary>
  public required string Name { get; init; }

  /// <summary>Start DMX value for this slot (inclusive).</summary>
  public required DmxValue DmxFrom { get; init; }

  /// <summary>Physical value at DmxFrom (percentage, 0-1).</summary>
  public float PhysicalFrom { get; init; } = 0f;

  /// <summary>Physical value at end of range (percentage, 0-1).</summary>
  public float PhysicalTo { get; init; }

  /// <summary>Reference to WheelSlot by index (optional).</summary>
  public int? WheelSlotIndex { get; init; }
}
