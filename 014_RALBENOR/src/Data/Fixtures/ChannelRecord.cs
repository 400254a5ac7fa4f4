
/*
 * Immutable record describing one fixture channel by id, offset and metadata, with optional
 * settings.
 */
namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Unset limits default to the full byte range, 0 to 255.
/// </summary>
public sealed record ChannelRecord(
    Guid Id,
    ushort Offset,
    LedChannelMetadata Metadata,
    string MappingName = "",
    ChannelMetadata? EnrichedMetadata = null,
    bool Inverted = false,
    bool IsLocked = false,
    double Minimum = 0.0,
    double Maximum = 255.0,
    byte LowerBound = 0,
    byte UpperBound = 255 );
