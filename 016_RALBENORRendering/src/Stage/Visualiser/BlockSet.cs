using System.Collections.Immutable;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// The truss, deck and floor blocks of a stage, each array paired index for
/// index with the editor ids of its blocks. Record equality compares the
/// arrays by reference.
/// </summary>
public sealed record BlockSet
{
    /// <param name="trussIds">The editor id of each truss block.</param>
    /// <param name="truss">The truss blocks, in the same order.</param>
    /// <param name="deckIds">The editor id of each deck block.</param>
    /// <param name="decks">The deck blocks, in the same order.</param>
    public BlockSet(
        ImmutableArray<Guid> trussIds,
        ImmutableArray<TrussBlock> truss,
        ImmutableArray<Guid> deckIds,
        ImmutableArray<DeckBlock> decks)
        : this(trussIds, truss, deckIds, decks, [], [])
    {
    }

    /// <param name="trussIds">The editor id of each truss block.</param>
    /// <param name="truss">The truss blocks, in the same order.</param>
    /// <param name="deckIds">The editor id of each deck block.</param>
    /// <param name="decks">The deck blocks, in the same order.</param>
    /// <param name="floorIds">The editor id of each floor block.</param>
    /// <param name="floors">The floor blocks, in the same order.</param>
    public BlockSet(
        ImmutableArray<Guid> trussIds,
        ImmutableArray<TrussBlock> truss,
        ImmutableArray<Guid> deckIds,
        ImmutableArray<DeckBlock> decks,
        ImmutableArray<Guid> floorIds,
        ImmutableArray<FloorBlock> floors)
    {
        // Each pair is checked and normalised before any property is set, so a count mismatch
        // throws and no half-built set escapes.
        TrussIds = Paired(trussIds, truss, out var trussBlocks, nameof(truss));
        Truss = trussBlocks;
        DeckIds = Paired(deckIds, decks, out var deckBlocks, nameof(decks));
        Decks = deckBlocks;
        FloorIds = Paired(floorIds, floors, out var floorBlocks, nameof(floors));
        Floors = floorBlocks;
    }

    /// <summary>
    /// The four-argument constructor passes empty floor arrays, so Empty has no blocks of any kind.
    /// </summary>
    public static BlockSet Empty { get; } = new([], [], [], []);

    public ImmutableArray<Guid> TrussIds { get; }

    public ImmutableArray<TrussBlock> Truss { get; }

    public ImmutableArray<Guid> DeckIds { get; }

    public ImmutableArray<DeckBlock> Decks { get; }

    public ImmutableArray<Guid> FloorIds { get; }

    public ImmutableArray<FloorBlock> Floors { get; }

    /// <summary>
    /// Ids are not checked, since every id array matches its block array in length.
    /// </summary>
    public bool IsEmpty => Truss.IsEmpty && Decks.IsEmpty && Floors.IsEmpty;

    /// <summary>
    /// Returns the first match, or -1 when the id is absent; duplicate ids are not rejected, so
    /// later copies are never found.
    /// </summary>
    public int TrussIndexOf(Guid id) => TrussIds.IndexOf(id);

    public int DeckIndexOf(Guid id) => DeckIds.IndexOf(id);

    public int FloorIndexOf(Guid id) => FloorIds.IndexOf(id);

    /// <summary>
    /// Replaces default arrays with empty ones and checks there is one id per block.
    /// </summary>
    private static ImmutableArray<Guid> Paired<T>(
        ImmutableArray<Guid> ids,
        ImmutableArray<T> blocks,
        out ImmutableArray<T> checkedBlocks,
        string paramName)
    {
        // A default array becomes empty, so callers never meet a default array in these properties
        // and may pass default for "none".
        ImmutableArray<Guid> checkedIds = ids.IsDefault ? ImmutableArray<Guid>.Empty : ids;
        checkedBlocks = blocks.IsDefault ? ImmutableArray<T>.Empty : blocks;

        // Lengths only are checked; the ids themselves may repeat.
        if (checkedIds.Length != checkedBlocks.Length)
        {
            throw new ArgumentException(
                $"{checkedIds.Length} ids were given for {checkedBlocks.Length} blocks in {paramName}.",
                paramName);
        }

        return checkedIds;
    }
}
