/*
 * Describes one wheel: its index channel, an optional rotation channel, and its slots.
 */
using System.Collections.Immutable;

namespace RALBENOR.Rendering.Stage.Profiles;

public sealed record WheelCapability(
    ChannelFunction Index,
    ChannelFunction? Rotation,
    ImmutableArray<WheelSlot> Slots);
