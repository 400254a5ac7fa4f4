namespace RALBENOR.GDTF.Models.DmxModes;

using RALBENOR.GDTF.Values;

/// <summary>
/// Immutable. Represents a single function of a DMX channel, with its DMX mapping and parameters.
/// </summary>
public sealed record ChannelFunction
{
  /// <summary>Name of the function (e.g. "ColorAdd_R").</summary>
  public required string Name { get; init; }

  /// <summary>GDTF AttributeDefinitions reference (e.g. "Dimmer", "Pan").</summary>
  public required string Attribute { get; init; }

  /// <summary>Raw attribute reference before resolution (for diagnostics).</summary>
  public string? OriginalAttribute { get; init; }

  /// <summary>DMX value that starts this function (inclusive).</summary>
  public required DmxValue DmxFrom { get; init; }

  /// <summary>Default DMX value if none specified.</summary>
  public DmxValue? Default { get; init; }

  /// <summary>Physical-equivalent value at DmxFrom (default 0).</summary>
  public float PhysicalFrom { get; init; } = 0f;

  /// <summary>Physical-equivalent value at end of the function range (default 1).</summary>
  public float PhysicalTo { get; init; } = 1f;

  /// <summary>Seconds to reach 100% on increment (e.g. Dimmer).</summary>
  public float RealFade { get; init; } = 0f;

  /// <summary>Acceleration factor for increments.</summary>
  public float RealAcceleration { get; init; } = 0f;

  /// <summary>Reference to Wheel definition (for Color/Gobo wheel functions).</summary>
  public string? Wheel { get; init; }

  /// <summary>Reference to Emitter definition (prism etc.).</summary>
  public string? Emitter { get; init; }

  /// <summary>Reference to Filter definition.</summary>
  public string? Filter { get; init; }

  /// <summary>Color space (e.g. "sRGB", "CIE1931").</summary>
  public string? ColorSpace { get; init; }

  /// <summary>Color gamut reference.</summary>
  public string? Gamut { get; init; }

  /// <summary>Name of DMX profile to use for value extrapolation.</summary>
  public string? DmxProfile { get; init; }

  /// <summary>Min physical value (references a physical unit).</summary>
  public float? Min { get; init; }

  /// <summary>Max physical value (references a physical unit).</summary>
  public float? Max { get; init; }

  /// <summary>Name of attribute in Attribute Definitions (used as CustomName if set).</summary>
  public string? CustomName { get; init; }

  /// <summary>Name of the Master channel that controls activation of this function.</summary>
  public string? ModeMaster { get; init; }

  /// <summary>Minimum value (inclusive) for this function to be active (e.g. extended mode).</summary>
  public DmxValue? ModeFrom { get; init; }

  /// <summary>Maximum value (inclusive) for this function to be active.</summary>
  public DmxValue? ModeTo { get; init; }

  /// <summary>ChannelSets defining color wheel slots for this function.</summary>
  public IReadOnlyList<ChannelSet> ChannelSets { get; init; } = [];

  /// <summary>True if this function has a ModeMaster dependency.</summary>
  public bool HasModeDependency => ModeMaster != null;

  /// <summary>
  /// Whether this function is active given the current value of its ModeMaster.
  /// </summary>
  public bool IsActiveForMasterValue(int masterDmxValue)
  {
    // Functions without a ModeMaster are always active, whatever master value is passed.
    if (!HasModeDependency)
    {
      return true;
    }
    // A missing ModeFrom or ModeTo leaves that side open across the full 0–255 range, and both
    // bounds are inclusive.
    var minVal = ModeFrom?.To8Bit ?? 0;
    var maxVal = ModeTo?.To8Bit ?? 255;
    return masterDmxValue >= minVal && masterDmxValue <= maxVal;
  }

  /// <summary>
  /// Converts a physical-range value to 8-bit DMX using linear interpolation
  /// between PhysicalFrom and PhysicalTo over the DmxFrom→255 range.
  /// </summary>
  public int PhysicalToDmx(float physicalValue)
  {
    // A near-zero physical span would divide by almost nothing below, so every input maps to the
    // start of the range instead.
    if (Math.Abs(PhysicalTo - PhysicalFrom) < 0.0001f)
    {
      return DmxFrom.To8Bit;
    }
    var t = (physicalValue - PhysicalFrom) / (PhysicalTo - PhysicalFrom);
    t = Math.Clamp(t, 0f, 1f);
    // Output is truncated, not rounded: with DmxFrom 128 and t 0.5, 128 + 0.5 * 127 = 191.5 gives
    // 191.
    return (int)(DmxFrom.To8Bit + t * (255 - DmxFrom.To8Bit));
  }

  /// <summary>
  /// Converts an 8-bit DMX value to a physical-range value.
  /// </summary>
  public float DmxToPhysical(int dmxValue)
  {
    // The range always ends at 255, not at the next function's DmxFrom, so both conversions span
    // DmxFrom to the 8-bit maximum.
    var range = 255 - DmxFrom.To8Bit;
    // A function starting at 255 covers a single value and has no span to divide by.
    if (range == 0)
    {
      return PhysicalFrom;
    }
    // Inputs below DmxFrom clamp to PhysicalFrom. With DmxFrom 55, DMX 155 gives t = 100 / 200 =
    // 0.5, the midpoint of the physical range.
    var t = (dmxValue - DmxFrom.To8Bit) / (float)range;
    t = Math.Clamp(t, 0f, 1f);
    return PhysicalFrom + t * (PhysicalTo - PhysicalFrom);
  }
}
