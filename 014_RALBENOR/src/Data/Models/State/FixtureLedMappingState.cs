/*
 * Groups the LED points of one fixture and reports whether none of them has been placed yet.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RALBENOR.Data.Models.State;

/// <summary>
/// Immutable value representing LED point placements for one fixture.
/// </summary>
public sealed record FixtureLedMappingState
{
    /// <summary>
    /// This is the relative center that both axes hold before placement; IsUnplaced checks for it.
    /// </summary>
    public const double UnplacedCenter = 0.5;

    public Guid FixtureInstanceId { get; init; }

    public ImmutableListWithValueSemantics<LedPointState> LedPoints { get; init; } = [];

    /// <summary>
    /// True only when every point is unmapped, hidden, unlocked, has no fader ids and sits exactly
    /// at 0.5 on both axes; a point at 0.5001 counts as placed. An empty LedPoints list also yields
    /// true, since All holds over no elements.
    /// </summary>
    public bool IsUnplaced
        => LedPoints.All(point => !point.IsMapped
            && !point.IsVisible
            && !point.IsLocked
            && point.FaderIds.Count == 0
            && point.HorizontalRelativeCenter == UnplacedCenter
            && point.VerticalRelativeCenter == UnplacedCenter);
}
