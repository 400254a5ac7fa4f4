using System.Collections.Immutable;
using System.Numerics;

namespace RALBENOR.Data.Models.State.Visualiser;

/// <summary>
/// Where every fixture is placed, plus the structures it hangs from: truss, decks and floors.
///
/// A record with init-only members, not a mutable tracker. The `With…` methods each return a
/// new layout, with `same inputs ⇒ the same instance`, so "nothing changed" can be detected with
/// `ReferenceEquals`.
/// </summary>
public sealed record VisualiserLayout(
    ImmutableArray<FixturePlacement> Placements,
    ImmutableArray<TrussPiece> Truss,
    ImmutableArray<StageDeck> Decks,
    ImmutableArray<StageFloor> Floors)
{
    /// <summary>
    /// A single shared instance, which is possible because the layout is immutable.
    /// </summary>
    public static VisualiserLayout Empty { get; } = new(
        Placements: ImmutableArray<FixturePlacement>.Empty,
        Truss: ImmutableArray<TrussPiece>.Empty,
        Decks: ImmutableArray<StageDeck>.Empty,
        Floors: ImmutableArray<StageFloor>.Empty);

    /// <summary>Spacing used for a copy when the clone map reports no usable spacing; see
    /// <see cref="WithCopiesBeside"/>.</summary>
    public const float DefaultDuplicateSpacing = 0.75f;

    /// <summary>Gap added on top of a measured fixture length. See <see cref="WithCopiesBeside"/>.</summary>
    public const float DuplicateGap = 0.15f;

    /// <summary>How many spacing steps <see cref="WithCopiesBeside"/> tries before it settles for
    /// the last candidate, overlapping or not.</summary>
    private const int MaxCloneClearanceAttempts = 64;

    /// <summary>
    /// Index in <see cref="Truss"/> where rig truss is inserted — `null` means at the end of the run.
    /// Kept valid by <see cref="WithTrussPieceAt"/>, <see cref="WithoutTrussPiece"/> and
    /// <see cref="WithBlocks"/>.
    /// </summary>
    public int? RigTrussAt { get; init; }

    /// <summary>
    /// <see cref="RigTrussAt"/> resolved to a concrete index — `null` resolves to
    /// <see cref="Truss"/>'s current length, i.e. the end of the run.
    /// </summary>
    public int RigTrussSlot => RigTrussAt ?? Truss.Length;

    /// <summary>Sets <see cref="RigTrussAt"/> through <see cref="Clamp"/> — an out-of-range value
    /// falls back to "the end" rather than throwing. `same inputs ⇒ same instance` holds (a no-op
    /// when the clamped value is unchanged).</summary>
    public VisualiserLayout WithRigTrussAt(int? at)
    {
        int? clamped = Clamp(at, Truss.Length);
        // The comparison is made after clamping, so setting an out-of-range value while already at
        // the end is a no-op.
        return clamped == RigTrussAt ? this : this with { RigTrussAt = clamped };
    }

    /// <summary>
    /// Inserts the rig's truss pieces as one contiguous block at <see cref="RigTrussSlot"/>, in
    /// their given order, and resets <see cref="RigTrussAt"/> to the end. Pieces whose `Id` is
    /// already in the run are skipped, so announcing the same pieces again is a no-op.
    /// </summary>
    public VisualiserLayout WithRigTruss(IEnumerable<TrussPiece> rigTruss)
    {
        ArgumentNullException.ThrowIfNull(rigTruss);
        // Membership is checked against the run before insertion, and the chosen pieces keep the
        // order they were given in.
        var additions = rigTruss.Where(p => IndexOfTruss(p.Id) < 0)
                                .ToImmutableArray();
        return additions.IsEmpty
            ? this
            : this with { Truss = Truss.InsertRange(RigTrussSlot, additions), RigTrussAt = null };
    }

    /// <summary>Keeps <paramref name="at"/> only when it lies in `[0, <paramref name="count"/>)` —
    /// `null`, a negative value, or a value at or past the end all mean "the end".</summary>
    private static int? Clamp(int? at, int count)
        => at is { } i && i >= 0 && i < count ? i : null;

    /// <summary>Whether the layout holds no placements, truss, decks or floors.</summary>
    public bool IsEmpty => Placements.IsEmpty && Truss.IsEmpty && Decks.IsEmpty && Floors.IsEmpty;

    public FixturePlacement? PlacementOf(Guid fixtureId)
    {
        // Linear scan that returns the first match; placements are kept to one per FixtureId by
        // WithPlacements.
        foreach (FixturePlacement placement in Placements)
        {
            if (placement.FixtureId == fixtureId)
                return placement;
        }
        return null;
    }

    /// <summary>The truss piece with <paramref name="id"/>, or <c>null</c>.</summary>
    public TrussPiece? TrussPieceOf(Guid id)
    {
        int index = IndexOfTruss(id);
        return index < 0 ? null : Truss[index];
    }

    /// <summary>The deck with <paramref name="id"/>, or <c>null</c> — the deck equivalent of
    /// <see cref="TrussPieceOf"/>.</summary>
    public StageDeck? DeckOf(Guid id)
    {
        int index = IndexOfDeck(id);
        return index < 0 ? null : Decks[index];
    }

    /// <summary>The floor with <paramref name="id"/>, or <c>null</c> — the floor equivalent of
    /// <see cref="TrussPieceOf"/>.</summary>
    public StageFloor? FloorOf(Guid id)
    {
        int index = IndexOfFloor(id);
        return index < 0 ? null : Floors[index];
    }

    public int IndexOfTruss(Guid id) => IndexOf(Truss, id, p => p.Id);
    public int IndexOfDeck(Guid id) => IndexOf(Decks, id, d => d.Id);
    public int IndexOfFloor(Guid id) => IndexOf(Floors, id, f => f.Id);

    /// <summary>
    /// Returns the first match, or -1 when the id is absent; callers test for a negative result.
    /// </summary>
    private static int IndexOf<T>(ImmutableArray<T> list, Guid id, Func<T, Guid> key)
    {
        for (int i = 0; i < list.Length; i++)
        {
            if (key(list[i]) == id)
                return i;
        }
        return -1;
    }

    /// <summary>Places each fixture: a new one appends, an existing one (by
    /// <see cref="FixturePlacement.FixtureId"/>) replaces — undoing a move just places again.</summary>
    public VisualiserLayout WithPlacements(IEnumerable<FixturePlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(placements);
        ImmutableArray<FixturePlacement> updated = Placements;
        foreach (FixturePlacement placement in placements)
            updated = AddOrReplace(updated, placement, (a, b) => a.FixtureId == b.FixtureId);
        // ImmutableArray's == compares the underlying array reference. AddOrReplace returns the
        // same instance for an equal item, so a call that changes nothing returns this.
        return updated == Placements ? this : this with { Placements = updated };
    }

    /// <summary>
    /// Removes the placements of <paramref name="fixtureIds"/>. Returns <c>this</c> unchanged when
    /// none of them is placed.
    /// </summary>
    public VisualiserLayout WithoutPlacements(IEnumerable<Guid> fixtureIds)
    {
        ArgumentNullException.ThrowIfNull(fixtureIds);
        // A set passed in is used as is. Any other sequence is copied once into a HashSet, which
        // also drops duplicate ids.
        IReadOnlySet<Guid> ids = fixtureIds as IReadOnlySet<Guid> ?? new HashSet<Guid>(fixtureIds);
        if (!PlacesAnyOf(ids))
            return this;

        return this with
        {
            Placements = Placements.RemoveAll(p => ids.Contains(p.FixtureId))
        };
    }

    /// <summary>
    /// Whether any of <paramref name="fixtureIds"/> is placed in this layout.
    /// </summary>
    public bool PlacesAnyOf(IReadOnlySet<Guid> fixtureIds)
    {
        ArgumentNullException.ThrowIfNull(fixtureIds);
        // An empty set can match nothing, so the scan over placements is skipped.
        if (fixtureIds.Count == 0)
            return false;

        foreach (FixturePlacement placement in Placements)
        {
            if (fixtureIds.Contains(placement.FixtureId))
                return true;
        }
        return false;
    }

    public VisualiserLayout WithTrussPiece(TrussPiece piece)
    {
        ArgumentNullException.ThrowIfNull(piece);
        ImmutableArray<TrussPiece> updated = AddOrReplace(Truss, piece, (a, b) => a.Id == b.Id);
        return updated == Truss ? this : this with { Truss = updated };
    }

    /// <summary>
    /// Inserts <paramref name="piece"/> at <paramref name="index"/>, clamped into the run. An
    /// existing <c>Id</c> still *replaces* in place, as in <see cref="WithTrussPiece"/>.
    /// </summary>
    public VisualiserLayout WithTrussPieceAt(TrussPiece piece, int index)
    {
        ArgumentNullException.ThrowIfNull(piece);
        if (IndexOfTruss(piece.Id) >= 0)
            return WithTrussPiece(piece);

        // An out-of-range index is clamped to the start or the end instead of throwing; it is not
        // turned into "the end" as with Clamp.
        int at = Math.Clamp(index, 0, Truss.Length);
        // Inserting before the rig slot pushes it right; inserting at or after it leaves it.
        return this with
        {
            Truss = Truss.Insert(at, piece),
            RigTrussAt = RigTrussAt is { } rig ? (at < rig ? rig + 1 : rig) : null,
        };
    }

    /// <summary>
    /// Removes the truss piece with <paramref name="id"/>. A rig slot after the removed piece
    /// shifts down with it, one at or before it stays, and one the shorter run can no longer
    /// reach falls back to the end via <see cref="Clamp"/>.
    /// </summary>
    public VisualiserLayout WithoutTrussPiece(Guid id)
    {
        int index = IndexOfTruss(id);
        if (index < 0)
            return this;

        ImmutableArray<TrussPiece> trussAfter = Truss.RemoveAt(index);
        // A rig slot equal to the removed index stays put, because the piece that followed slides
        // into that slot.
        int? rigAfter = RigTrussAt is { } rig
            ? (index < rig ? rig - 1 : rig)
            : null;
        return this with
        {
            Truss = trussAfter,
            RigTrussAt = Clamp(rigAfter, trussAfter.Length),
        };
    }

    public VisualiserLayout WithDeck(StageDeck deck)
    {
        ArgumentNullException.ThrowIfNull(deck);
        ImmutableArray<StageDeck> updated = AddOrReplace(Decks, deck, (a, b) => a.Id == b.Id);
        return updated == Decks ? this : this with { Decks = updated };
    }

    public VisualiserLayout WithoutDeck(Guid id)
    {
        ImmutableArray<StageDeck> updated = Decks.RemoveAll(d => d.Id == id);
        // RemoveAll keeps the length when nothing matched, so comparing lengths detects the no-op.
        return updated.Length == Decks.Length ? this : this with { Decks = updated };
    }

    public VisualiserLayout WithFloor(StageFloor floor)
    {
        ArgumentNullException.ThrowIfNull(floor);
        ImmutableArray<StageFloor> updated = AddOrReplace(Floors, floor, (a, b) => a.Id == b.Id);
        return updated == Floors ? this : this with { Floors = updated };
    }

    public VisualiserLayout WithoutFloor(Guid id)
    {
        ImmutableArray<StageFloor> updated = Floors.RemoveAll(f => f.Id == id);
        return updated.Length == Floors.Length ? this : this with { Floors = updated };
    }

    /// <summary>
    /// Replaces all three block lists at once. A <c>default</c> array counts as empty. Returns
    /// <c>this</c> unchanged when every passed list equals what's already there
    /// (`same inputs ⇒ same instance`).
    /// </summary>
    public VisualiserLayout WithBlocks(
        ImmutableArray<TrussPiece> truss,
        ImmutableArray<StageDeck> decks,
        ImmutableArray<StageFloor> floors)
    {
        ImmutableArray<TrussPiece> trussAfter = Replace(Truss, truss);
        ImmutableArray<StageDeck> decksAfter = Replace(Decks, decks);
        ImmutableArray<StageFloor> floorsAfter = Replace(Floors, floors);

        // Only when all three lists are unchanged is the same instance returned. A change to decks
        // or floors alone still re-clamps the rig slot, which is harmless.
        if (trussAfter == Truss && decksAfter == Decks && floorsAfter == Floors)
            return this;

        return this with
        {
            Truss = trussAfter,
            Decks = decksAfter,
            Floors = floorsAfter,
            // A rig slot the new run can no longer reach falls back to the end.
            RigTrussAt = Clamp(RigTrussAt, trussAfter.Length),
        };
    }

    /// <summary>Returns <paramref name="current"/> when <paramref name="next"/> (a default array
    /// counting as empty) holds the same items, so an unchanged list keeps its instance.</summary>
    private static ImmutableArray<T> Replace<T>(ImmutableArray<T> current, ImmutableArray<T> next)
    {
        ImmutableArray<T> effective = next.IsDefault ? ImmutableArray<T>.Empty : next;
        // Items are compared with their default equality, so records compare by value. An equal
        // list keeps the current instance, which lets WithBlocks return this.
        return effective.AsSpan().SequenceEqual(current.AsSpan()) ? current : effective;
    }

    /// <summary>
    /// Adds a placement for each clone (see <see cref="FixtureCloneMap"/>) beside its source
    /// fixture. A clone that already has a placement is left alone; a source that isn't placed
    /// produces no placement either.
    ///
    /// On a truss piece "beside" is along the piece; for any other mount it is along +X. The
    /// copy steps further out one spacing at a time until it no longer overlaps anything on the
    /// same surface (see <see cref="MaxCloneClearanceAttempts"/>).
    /// </summary>
    public VisualiserLayout WithCopiesBeside(IReadOnlyList<FixtureCloneMap> clones)
    {
        ArgumentNullException.ThrowIfNull(clones);
        VisualiserLayout layout = this;
        foreach (FixtureCloneMap map in clones)
        {
            // This reads the layout built so far, not this one, so a source that only got its
            // placement from an earlier map in the same list is still found.
            if (layout.PlacementOf(map.SourceFixtureId) is not { } source)
                continue;
            if (layout.PlacementOf(map.CloneFixtureId) is not null)
                continue;

            // The clone map's spacing wins when usable; otherwise DefaultDuplicateSpacing.
            float spacing = map.VisualiserSpacing is > 0f and var patch && float.IsFinite(patch)
                ? patch
                : DefaultDuplicateSpacing;
            // A measured fixture length plus the gap is the minimum spacing.
            if (source.LengthMetres is { } width && width > 0f && float.IsFinite(width))
                spacing = MathF.Max(spacing, width + DuplicateGap);

            // Along the source's truss piece when it has a non-degenerate one, otherwise +X.
            FixtureMount.OnTruss? sourceOnTruss = source.Mount as FixtureMount.OnTruss;
            TrussPiece? trussOfSource = sourceOnTruss is null
                ? null
                : layout.TrussPieceOf(sourceOnTruss.TrussId);
            // A start and end closer than 0.0001 would make Normalize divide by a near-zero length
            // and give NaN or wild components, so such a piece falls back to +X as if the source
            // were not on truss.
            Vector3 trussDirection = trussOfSource is { } truss
                && Vector3.Distance(truss.Start, truss.End) > 0.0001f
                    ? Vector3.Normalize(truss.End - truss.Start)
                    : Vector3.UnitX;
            Vector3 along = trussDirection;

            // Keep stepping until nothing on the same surface is within half a spacing of the
            // spot; after the last attempt the candidate is kept even if it overlaps.
            FixturePlacement? candidate = null;
            // Attempts start at 1, so the first candidate is already one full spacing out and
            // never sits on the source itself. With spacing 1.15, attempt 3 puts the copy 3.45
            // along, and the truss Offset grows by the same 3.45.
            for (int attempt = 1; attempt <= MaxCloneClearanceAttempts; attempt++)
            {
                float step = spacing * attempt;
                FixtureMount mount;
                if (sourceOnTruss is { } onTruss)
                {
                    FixtureMount.OnTruss nudged = onTruss with
                    {
                        Offset = onTruss.Offset + step,
                    };
                    mount = nudged;
                }
                else
                {
                    // Any mount other than truss is copied as is; only Position moves, along +X.
                    mount = source.Mount;
                }

                candidate = source with
                {
                    FixtureId = map.CloneFixtureId,
                    Position = source.Position + along * step,
                    Mount = mount,
                };
                // Clearance is half a spacing: with spacing 1.15, anything on the same surface
                // closer than 0.575 to the spot counts as an overlap. The check runs against the
                // layout built so far, so copies added earlier in this call are avoided too.
                if (!layout.OverlapsAt(candidate, spacing / 2f))
                    break;
            }

            // The loop always runs at least once, so the candidate is set here. If all 64 attempts
            // overlap, the last one, 64 spacings out, is placed anyway.
            layout = layout.WithPlacements([candidate!]);
        }
        return layout;
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> lands within <paramref name="clearance"/> of any
    /// <see cref="Placements"/> entry on the same surface: the same <c>TrussId</c> or
    /// <c>DeckId</c>, or for floor, rig and free mounts simply the same mount kind.
    /// </summary>
    private bool OverlapsAt(FixturePlacement candidate, float clearance)
    {
        foreach (FixturePlacement placement in Placements)
        {
            // Mounts of different kinds never count as the same surface, however close their
            // positions are.
            bool sameSurface = (placement.Mount, candidate.Mount) switch
            {
                (FixtureMount.OnTruss a, FixtureMount.OnTruss b) => a.TrussId == b.TrussId,
                (FixtureMount.OnDeck a, FixtureMount.OnDeck b) => a.DeckId == b.DeckId,
                (FixtureMount.FloorMount, FixtureMount.FloorMount) => true,
                (FixtureMount.OnRig, FixtureMount.OnRig) => true,
                (FixtureMount.FreeMount, FixtureMount.FreeMount) => true,
                _ => false,
            };
            if (sameSurface && Vector3.Distance(placement.Position, candidate.Position) < clearance)
                return true;
        }
        return false;
    }

    /// <summary>Find-and-replace-or-append — placements, truss, decks and floors all want the
    /// same single-item upsert; an equal item leaves the array instance unchanged.</summary>
    private static ImmutableArray<T> AddOrReplace<T>(ImmutableArray<T> items, T item, Func<T, T, bool> sameSubject)
        where T : class
    {
        for (int i = 0; i < items.Length; i++)
        {
            if (sameSubject(items[i], item))
                return items[i].Equals(item) ? items : items.SetItem(i, item);
        }
        return items.Add(item);
    }
}
