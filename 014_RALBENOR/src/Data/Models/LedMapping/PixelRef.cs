/*
 * Identifies a pixel by fixture id and channel offset, compared by value.
 */
namespace RALBENOR.Data.Models.LedMapping;

public readonly record struct PixelRef(Guid FixtureId, ushort ChannelOffset);
