using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Mutations;
using System.Reactive;

namespace RALBENOR.Data.Services;

/// <summary>
/// Drafts, stores, applies and manages palettes. Structural calls such as Delete and Move go
/// through the dispatcher, so they can be undone.
/// </summary>
public interface IPaletteService
{
    // A fresh palette named for what it holds, its members selected
    PaletteDraft Draft();

    // Stores a draft - returns the palette id, null when the draft is empty
    Guid? Save(string name, IReadOnlyCollection<AttributeCategory> families, PalettePositionAs positionAs = PalettePositionAs.EachFixture);

    // Reapplies the stored values to the selection. The report also says what did not
    // apply - palettes carry shared slots, and a shared palette selected in a lamp is a
    // family a lamp cannot take that would otherwise fail with no words at all. A
    // stored palette is the one way those lines refuse silently.
    Task<PaletteApplyReport> ApplyAsync(Guid paletteId);

    // Whether the current selection holds a family and a member for the stored palette to apply
    bool HasSelection { get; }

    // Selects painted for the stored palette - the members its last apply landed on and
    // whose channels are still that colour - so a following stage fire hits only what
    // the palette reaches.
    int SelectFollowers(Guid paletteId);

    /// <summary>
    /// Rewrites the stored values from the current selection and reports, the same way ApplyAsync
    /// does, what could not be taken.
    /// </summary>
    Task<PaletteApplyReport> UpdateAsync(Guid paletteId);

    /// <summary>
    /// Drops the link between the palette and the levels it last applied, and leaves the palette
    /// itself in place.
    /// </summary>
    void Unlink(Guid paletteId);

    /// <summary>
    /// Sets the display name only; the palette is still found by its id.
    /// </summary>
    void Rename(Guid paletteId, string name);

    // Puts the palette at the given editor position (0 = first)
    void Move(Guid paletteId, int toIndex);

    /// <summary>
    /// A single deletion; use the collection overload when several palettes are deleted together.
    /// </summary>
    void Delete(Guid paletteId);

    // Deletes several at once - the selection-management undo of a creation. They live in
    // two kinds of store (level palettes and position palettes), and deleting them through
    // separate viewmodels looped one at a time leaves the world between those loops, which
    // the show writer can observe half-applied.
    void Delete(IReadOnlyCollection<Guid> paletteIds);

    // How many programs' stored work would withdraw its markings - the impact a
    // deletion announces before it confirms. Programs count, not levels: the confirm is
    // asked once per deletion, not once per touched level.
    int ProgramsUsing(Guid paletteId);

    // Several palettes' impact counted together - one program holding levels from more
    // than one of them counts once, not once per palette, so the confirm reports how
    // many programs are actually touched rather than an inflated sum across them.
    int ProgramsUsing(IReadOnlyCollection<Guid> paletteIds);

    // What switching the palette that just applied ought to draw its tile as -
    // resolved here because the caching viewmodels may lag the store it would
    // otherwise be read from; palettes the service never applied answer Normal
    PaletteTileState TileState(Guid paletteId);

    // Which family a tile row carries, by this strip's letter for it
    string ChipFor(AttributeCategory family);

    /// <summary>
    /// Fires when a palette is added, changed or removed, or when its tile state moves.
    /// </summary>
    IObservable<Unit> Changed { get; }
}
