using RALBENOR.Mutations;

namespace RALBENOR.Data.Services;

/// <summary>
/// A copy of one <c>ProgrammerFader</c>'s state for a read-only view to work from.
/// </summary>
public readonly record struct ProgrammerFaderSnapshot
{
    /// <summary>
    /// Each member is required, so a snapshot can only be built with all four values set.
    /// </summary>
    public required ChannelTarget Target { get; init; }
    public required byte Value { get; init; }
    public required bool IsActivelyGrabbed { get; init; }
    public required ProgrammerEntryOrigin Origin { get; init; }
}
