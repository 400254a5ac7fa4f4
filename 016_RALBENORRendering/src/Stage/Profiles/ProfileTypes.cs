using System.Collections.Immutable;

namespace RALBENOR.Rendering.Stage.Profiles;

/// <summary>One parameter's place in the fixture's 512-byte universe.</summary>
public readonly record struct ChannelRef(int AbsoluteIndex,
    int? FineAbsoluteIndex)
{
}

/// <summary>A read shutter band, in raw DMX and resolved to a kind.</summary>
public readonly record struct ShutterRange(
    byte Min, byte Max, ShutterKind Kind);

/// <summary>One emitter cell of a RealMapped strip, with its colour and
/// the channels that colour reads from.</summary>
public sealed record LedCell(ColourModel Colour,
    ImmutableArray<ChannelRef> ColourChannels)
{
}
