/*
 * Marks or unmarks pixels as mapped, and can be cut down to the fixtures a caller keeps. Touches
 * reports one LedMapped key per distinct fixture, and Only filters pixels by those same keys.
 */
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.LedMapping;

using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>Marks or unmarks fixture pixels as mapped onto the canvas.</summary>
public sealed record SetCanvasFixturesMapped(
    Guid CanvasId,
    IReadOnlyList<PixelRef> Pixels,
    bool Mapped)
    : IDivisiblePerformanceShowMutation, ILockedInLiveMutation
{
    /// <inheritdoc />
    public string Description => Mapped ? "Map fixtures" : "Unmap fixtures";

    /// <inheritdoc />
    public IEnumerable<AttributeKey> Touches =>
        Pixels.Select(p => p.FixtureId).Distinct()
            .Select(id => new AttributeKey(id, AttributeKind.LedMapped));

    /// <inheritdoc />
    public IPerformanceShowMutation? Only(Func<AttributeKey, bool> keeps)
    {
        // Each pixel is tested by its fixture's key, so all pixels of one fixture are kept or
        // dropped together.
        var keptPixels = Pixels
            .Where(p => keeps(new AttributeKey(p.FixtureId, AttributeKind.LedMapped)))
            .ToList();

        if (keptPixels.Count == Pixels.Count)
        {
            // When nothing was dropped, no copy is made.
            return this;
        }

        // For example, with pixels of fixtures A and B and only A kept, this gives a copy holding
        // A's pixels. If neither is kept, it gives null.
        return keptPixels.Count == 0 ? null : this with { Pixels = keptPixels };
    }

    /// <inheritdoc />
    public ShowState Apply(ShowState state) =>
        state.WithCanvasFixturesMapped(CanvasId, Pixels, Mapped);
}
