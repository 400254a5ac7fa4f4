/*
 * Sets LED pixel positions for fixtures on one canvas. It reports one LED position attribute for
 * each distinct fixture it moves, and it can be narrowed to the fixtures a caller keeps.
 */
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Move fixture pixels on a canvas.
/// Locked in as a live change while the show does not use the shared rig layout.
/// </summary>
public sealed record MoveCanvasFixturePixels(
    Guid CanvasId,
    IReadOnlyList<PixelPosition> Positions) : IDivisiblePerformanceShowMutation, ILockedInLiveMutation
{
    /// <summary>
    /// It counts as locked in only while UseSharedRigLayout is false.
    /// </summary>
    bool ILockedInLiveMutation.IsLockedIn(ShowState show) => !show.UseSharedRigLayout;

    public string Description => "Move fixtures on canvas";

    public IEnumerable<AttributeKey> Touches => Positions
        .Select(p => p.Pixel.FixtureId)
        .Distinct()
        .Select(fid => new AttributeKey(fid, AttributeKind.LedPosition));

    /// <summary>
    /// Returns itself if every position is kept and null if none are; otherwise it returns a copy
    /// with only the kept positions. For example, positions for fixtures A, A and B with B rejected
    /// give a copy holding the two A positions.
    /// </summary>
    public IPerformanceShowMutation? Only(Func<AttributeKey, bool> keeps)
    {
        if (Positions.All(p => keeps(new AttributeKey(p.Pixel.FixtureId, AttributeKind.LedPosition))))
            return this;
        var kept = Positions
            .Where(p => keeps(new AttributeKey(p.Pixel.FixtureId, AttributeKind.LedPosition)))
            .ToList();
        return kept.Count == 0 ? null : this with { Positions = kept };
    }

    public ShowState Apply(ShowState state) => state.WithCanvasPixelPositions(CanvasId, Positions);
}
