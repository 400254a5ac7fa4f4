namespace RALBENOR.Data.Models.State;

/// <summary>
/// One LED pixel of a mapped fixture: its place on the canvas (relative centres), its channel
/// offset in the fixture, the faders it follows and its lock, visible and mapped flags.
/// </summary>
public sealed record LedPointState
{
    public double HorizontalRelativeCenter { get; init; }
    public double VerticalRelativeCenter { get; init; }
    public ushort ChannelOffset { get; init; }
    public ImmutableListWithValueSemantics<Guid> FaderIds { get; init; } = [];
    public bool IsLocked { get; init; }
    public bool IsVisible { get; init; }
    public bool IsMapped { get; init; }
}
