namespace RALBENOR.Data.Fixtures;

public sealed record ChannelPreset : IDmxRange
{
    #region IDmxRange

    /// <summary>
    /// Explicit implementations expose the range to IDmxRange users under Min and Max without
    /// adding public members.
    /// </summary>
    byte IDmxRange.Min => MinValue;
    byte IDmxRange.Max => MaxValue;

    #endregion

    #region Properties

    public required string Name { get; init; }
    /// <summary>
    /// Nothing here checks that MinValue is at most MaxValue.
    /// </summary>
    public required byte MinValue { get; init; }
    public required byte MaxValue { get; init; }

    /// <summary>
    /// Numeric attribute identifier.
    /// </summary>
    public int? AttribId { get; init; }

    /// <summary>
    /// High-level function category.
    /// </summary>
    public ChannelFunctionCategory Category { get; init; }

    /// <summary>
    /// Hex color string for visual representation (color wheels).
    /// </summary>
    public string? ColorHex { get; init; }

    public string? SecondaryColorHex { get; init; }

    /// <summary>
    /// Name of the parent colour wheel.
    /// </summary>
    public string? WheelName { get; init; }

    /// <summary>
    /// Index of this slot within its wheel.
    /// </summary>
    public int? WheelSlotIndex { get; init; }

    /// <summary>
    /// Physical range start value.
    /// </summary>
    public float? PhysicalFrom { get; init; }

    /// <summary>
    /// Physical range end value.
    /// </summary>
    public float? PhysicalTo { get; init; }

    /// <summary>
    /// Only the id decides HasModeMaster; ModeFromDmx and ModeToDmx may stay null even when it is
    /// set.
    /// </summary>
    public string? ModeMasterChannelId { get; init; }
    public byte? ModeFromDmx { get; init; }
    public byte? ModeToDmx { get; init; }

    /// <summary>
    /// True when another channel (specified by ModeMasterChannelId) controls whether
    /// this preset is active, with ModeFromDmx/ModeToDmx defining the range.
    /// </summary>
    public bool HasModeMaster => ModeMasterChannelId != null;

    #endregion

    /// <summary>
    /// Midpoint value of the range.
    /// </summary>
    public byte MidpointValue => (byte)( ( MinValue + MaxValue ) / 2 );

    /// <summary>
    /// True if this is a single-value preset (not a range).
    /// </summary>
    public bool IsSingleValue => MinValue == MaxValue;

    /// <summary>
    /// True if this is a range preset.
    /// </summary>
    public bool IsRange => MinValue != MaxValue;

}
