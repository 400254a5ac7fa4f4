using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Utils;
using static RALBENOR.Data.Extensions.FixtureStateExtensions;

namespace RALBENOR.Data.Models.State;

/// <summary>
/// The rig-wide fixture ledger. Single source of truth for which fixtures exist and where every
/// pixel currently sits.
///
/// A ledger mapping belongs to the rig, not to any one canvas. Each canvas receives the ledger
/// entries whose fixture it carries.
/// </summary>
public sealed record RigLayoutState
{
    /// <summary>The placed fixtures, in placement order.</summary>
    public ImmutableListWithValueSemantics<FixtureLedMappingState> FixtureMappings
    {
        get;
        init
        {
            // The init accessor only stores the value. Any normalisation added here would also run
            // on every with-expression copy.
            field = value;
        }
    } = [];

    /// <summary>True when no fixture has been placed on any canvas.</summary>
    public bool IsEmpty => FixtureMappings.Count == 0;

    #region Projection

    /// <summary>
    /// Projects this ledger onto one canvas's fixture membership.
    ///
    /// Membership is decided per fixture, not per pixel: a fixture the rig knows but <paramref name="canvas"/>
    /// doesn't carry is excluded whole, and a fixture the canvas carries but the ledger has never
    /// seen is passed through untouched — because without a ledger entry there is nothing to
    /// project.
    /// </summary>
    /// <remarks>
    /// A ledger pixel that has no counterpart on the canvas is dropped rather than guessed at,
    /// and a canvas pixel the ledger lacks keeps its canvas state.
    /// </remarks>
    public ImmutableListWithValueSemantics<FixtureLedMappingState> Project(CanvasState canvas)
    {
        ArgumentNullException.ThrowIfNull(canvas);

        // An empty ledger projects nothing, so the canvas list is returned as the same instance,
        // not a copy.
        if (FixtureMappings.Count == 0)
        {
            return canvas.FixtureMappings;
        }

        var byId = new Dictionary<Guid, FixtureLedMappingState>();
        foreach (var mapping in FixtureMappings)
        {
            // If the ledger ever holds two entries for one fixture, the first one wins here, the
            // same one SeedFrom and WithFixture keep.
            byId.TryAdd(mapping.FixtureInstanceId, mapping);
        }

        var projected = ImmutableList.CreateBuilder<FixtureLedMappingState>();
        foreach (var canvasMapping in canvas.FixtureMappings)
        {
            if (!byId.TryGetValue(canvasMapping.FixtureInstanceId, out var ledgerMapping))
            {
                // The rig has never seen this fixture — keep the canvas layout exactly as persisted.
                projected.Add(canvasMapping);
                continue;
            }

            var ledgerPixels = new Dictionary<ushort, LedPointState>();
            foreach (var pixel in ledgerMapping.LedPoints)
            {
                // If a fixture lists one channel offset twice, the first ledger pixel supplies the
                // position and lock for every canvas pixel at that offset.
                ledgerPixels.TryAdd(pixel.ChannelOffset, pixel);
            }

            var points = ImmutableList.CreateBuilder<LedPointState>();
            foreach (var canvasPixel in canvasMapping.LedPoints)
            {
                // Position and lock come from the ledger; everything else stays the canvas pixel's.
                points.Add(ledgerPixels.TryGetValue(canvasPixel.ChannelOffset, out var ledgerPixel)
                    ? canvasPixel with
                    {
                        HorizontalRelativeCenter = ledgerPixel.HorizontalRelativeCenter,
                        VerticalRelativeCenter = ledgerPixel.VerticalRelativeCenter,
                        IsLocked = ledgerPixel.IsLocked
                    }
                    : canvasPixel);
            }

            // Fixture order and per-pixel order follow the canvas, not the ledger, so the canvas
            // layout keeps its own ordering.
            projected.Add(canvasMapping with { LedPoints = points.ToImmutable().WithValueSemantics() });
        }

        return projected.ToImmutable().WithValueSemantics();
    }

    /// <summary>
    /// Carries a canvas's pixel positions and locks over onto <paramref name="live"/> for every
    /// fixture that both the ledger and <paramref name="canvas"/> hold. Any other fixture, and any
    /// live pixel the canvas has no counterpart for, is passed through unchanged.
    /// </summary>
    public ImmutableListWithValueSemantics<FixtureLedMappingState> Unproject(
        CanvasState canvas,
        IReadOnlyList<FixtureLedMappingState> live)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(live);

        if (FixtureMappings.Count == 0)
        {
            // An input that is already a value-semantics list is handed back as is. Any other list
            // is copied once into one.
            return live as ImmutableListWithValueSemantics<FixtureLedMappingState>
                   ?? live.ToImmutableList().WithValueSemantics();
        }

        var ledgerIds = new HashSet<Guid>();
        foreach (var mapping in FixtureMappings)
        {
            ledgerIds.Add(mapping.FixtureInstanceId);
        }

        var canvasById = new Dictionary<Guid, FixtureLedMappingState>();
        foreach (var mapping in canvas.FixtureMappings)
        {
            canvasById.TryAdd(mapping.FixtureInstanceId, mapping);
        }

        var unprojected = ImmutableList.CreateBuilder<FixtureLedMappingState>();
        foreach (var liveMapping in live)
        {
            // A fixture is written back only when both the ledger and the canvas hold it. A
            // fixture on the canvas that the ledger lacks keeps its live state, mirroring how
            // Project passes it through.
            if (!ledgerIds.Contains(liveMapping.FixtureInstanceId)
                || !canvasById.TryGetValue(liveMapping.FixtureInstanceId, out var canvasMapping))
            {
                unprojected.Add(liveMapping);
                continue;
            }

            var canvasPixels = new Dictionary<ushort, LedPointState>();
            foreach (var pixel in canvasMapping.LedPoints)
            {
                // With duplicate offsets on the canvas, the first canvas pixel is the one copied
                // onto the live pixel.
                canvasPixels.TryAdd(pixel.ChannelOffset, pixel);
            }

            var points = ImmutableList.CreateBuilder<LedPointState>();
            foreach (var livePixel in liveMapping.LedPoints)
            {
                // Only position and lock cross over. Mapped, visible and every other live field
                // stay as they were.
                points.Add(canvasPixels.TryGetValue(livePixel.ChannelOffset, out var canvasPixel)
                    ? livePixel with
                    {
                        HorizontalRelativeCenter = canvasPixel.HorizontalRelativeCenter,
                        VerticalRelativeCenter = canvasPixel.VerticalRelativeCenter,
                        IsLocked = canvasPixel.IsLocked
                    }
                    : livePixel);
            }

            unprojected.Add(liveMapping with { LedPoints = points.ToImmutable().WithValueSemantics() });
        }

        return unprojected.ToImmutable().WithValueSemantics();
    }

    #endregion

    #region Seed

    /// <summary>
    /// Builds the first ledger from a persisted show's canvases: every fixture appears once, in
    /// the order a full iteration over canvases and their fixtures would have placed it.
    ///
    /// Nothing on disk guarantees a fixture appears on only one canvas, so the single-instance
    /// invariant is established here, where the ledger is first built — the first canvas that
    /// carries a fixture wins.
    /// </summary>
    public static RigLayoutState SeedFrom(IReadOnlyList<CanvasState> canvases)
    {
        ArgumentNullException.ThrowIfNull(canvases);

        var placed = new HashSet<Guid>();
        var mappings = ImmutableList.CreateBuilder<FixtureLedMappingState>();
        foreach (var canvas in canvases)
        {
            foreach (var mapping in canvas.FixtureMappings)
            {
                // HashSet.Add returns false for an id already seen, so a fixture that appears on a
                // later canvas is skipped. For example, with canvases [A,B] and [B,C], the ledger
                // is A,B,C and B is taken from the first canvas.
                if (placed.Add(mapping.FixtureInstanceId))
                {
                    mappings.Add(mapping);
                }
            }
        }

        return new RigLayoutState
        {
            FixtureMappings = mappings.ToImmutable().WithValueSemantics()
        };
    }

    #endregion

    #region Mutation

    /// <summary>
    /// Adds a fixture, or re-positions it if one with the same id is already present — place and
    /// move are the same verb with and without an existing ledger entry.
    ///
    /// A re-place REPLACES the existing entry in place rather than adding a second entry under
    /// the same id.
    /// </summary>
    public RigLayoutState WithFixture(FixtureLedMappingState mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);

        // Both checks are needed. An equal entry alone could sit beside a stale duplicate, and a
        // single entry with different data still needs replacing. Returning this keeps reference
        // identity, so callers can spot "no change" cheaply.
        if (FixtureMappings.Count(x => x.FixtureInstanceId == mapping.FixtureInstanceId) == 1
            && FixtureMappings.Contains(mapping))
        {
            // A fixture already held exactly once with this mapping needs no new node. A
            // duplicated ledger falls through to the rebuild below so the copies collapse.
            return this;
        }

        var done = false;
        // The capacity allows for one appended entry when the fixture is new.
        var mappings = new List<FixtureLedMappingState>(FixtureMappings.Count + 1);
        foreach (var existing in FixtureMappings)
        {
            if (existing.FixtureInstanceId != mapping.FixtureInstanceId)
            {
                mappings.Add(existing);
                continue;
            }

            // First occurrence takes the incoming mapping's slot; any later occurrence of the
            // same id is dropped rather than replaced, so a ledger that already carries a
            // duplicate entry converges to one entry per fixture.
            if (!done)
            {
                mappings.Add(mapping);
                done = true;
            }
        }

        // A fixture not yet present goes at the end, which keeps placement order. A re-place keeps
        // its original slot.
        if (!done)
        {
            mappings.Add(mapping);
        }

        return this with { FixtureMappings = mappings.ToImmutableList().WithValueSemantics() };
    }

    /// <summary>Moves pixels to the positions given, keyed by <see cref="LedMapping.PixelRef.ChannelOffset"/>.</summary>
    /// <remarks>
    /// A pixel that has no existing state is created mapped and visible at its position.
    /// </remarks>
    public RigLayoutState WithPixelPositions(IReadOnlyList<PixelPosition> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);

        // Built once, not per pixel; a later entry for the same pixel overrides an earlier one.
        var byPixel = new Dictionary<PixelRef, PixelPosition>();
        foreach (var position in positions)
        {
            // The indexer overwrites, so with [p→(1,2), p→(3,4)] the pixel ends at (3,4).
            byPixel[position.Pixel] = position;
        }

        return Apply(IdempotentlyUpdateLedPointStates(FixtureMappings, byPixel.Keys, (pixel, existing) =>
        {
            var position = byPixel[pixel];

            if (existing is not null)
            {
                return existing with
                {
                    HorizontalRelativeCenter = position.X,
                    VerticalRelativeCenter = position.Y
                };
            }

            // A created pixel is left unlocked, since IsLocked keeps its default.
            return new LedPointState
            {
                ChannelOffset = pixel.ChannelOffset,
                HorizontalRelativeCenter = position.X,
                VerticalRelativeCenter = position.Y,
                IsMapped = true,
                IsVisible = true
            };
        }));
    }

    /// <summary>Locks or unlocks pixels. A pixel the ledger has never seen has no position to hold, so it is left alone.</summary>
    public RigLayoutState WithPixelsLocked(IReadOnlyList<PixelRef> pixels, bool locked)
    {
        ArgumentNullException.ThrowIfNull(pixels);

        return Apply(IdempotentlyUpdateLedPointStates(FixtureMappings, pixels,
            (_, existing) => existing is null ? null : existing with { IsLocked = locked }));
    }

    /// <summary>
    /// Writes fixture-node entries back into the ledger.
    /// </summary>
    public RigLayoutState WithFixtureEntries(IReadOnlyList<FixtureMappingEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        return Apply(IdempotentlyUpdateFixtures(FixtureMappings, entries));
    }

    /// <summary>True when the ledger holds an entry for this fixture.</summary>
    public bool Contains(Guid fixtureId) => FindFixtureState(FixtureMappings, fixtureId) is not null;

    /// <summary>
    /// This reference check relies on the mutation helpers handing back the same list instance when
    /// nothing changed. Then a no-op edit returns this rather than a fresh but equal record.
    /// </summary>
    private RigLayoutState Apply(ImmutableListWithValueSemantics<FixtureLedMappingState> mappings)
        => ReferenceEquals(mappings, FixtureMappings)
            ? this
            : this with { FixtureMappings = mappings };

    #endregion

    /// <summary>
    /// Equality compares the record type and the fixture list by its value semantics, so two
    /// ledgers built separately with equal entries in the same order are equal.
    /// </summary>
    public bool Equals(RigLayoutState? other)
    {
        return ReferenceEquals(this, other)
               || other is not null && EqualityContract == other.EqualityContract
               && EqualityComparer<ImmutableListWithValueSemantics<FixtureLedMappingState>>.Default.Equals(
                   FixtureMappings, other.FixtureMappings);
    }

    /// <summary>
    /// The hash combines the same two inputs as Equals, so equal ledgers hash equally. Change both
    /// methods together if another compared member is added.
    /// </summary>
    public override int GetHashCode()
    {
        return EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 +
               EqualityComparer<ImmutableListWithValueSemantics<FixtureLedMappingState>>.Default.GetHashCode(
                   FixtureMappings);
    }
}
