namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Why a batch of fixtures is being added through <see cref="IFixtureStore.AddBatch"/>. The
/// reason travels verbatim on the store's <see cref="FixtureAddedChange"/>, so a reducer that
/// records the new fixtures (the undo engine's per-show creation set) can tell genuine user
/// patches apart from restore paths. The reducer can not tell the two apart otherwise: an undo
/// PUT calls AddBatch with a record whose Id is already in the repository, so an existence
/// check reads "stale" on the first undo and "resurrection" on every undo after it.
/// </summary>
public enum FixtureAddReason
{
    /// <summary>A genuine new patch from the user (PatchAndScanView, MVR import, MK2, preset palettes).</summary>
    UserPatch = 0,

    /// <summary>A saved show being loaded by ShowIoService. Not a creation, not undoable-as-a-patch.</summary>
    ShowLoad = 1,

    /// <summary>An undo (or inverse) restoring a previously patched fixture. Must never be recorded as a creation.</summary>
    Restore = 2,

    /// <summary>A duplication of an existing fixture - the original is already baselined before the store or DMX image changes.</summary>
    Duplicate = 3,

    /// <summary>A patch by explicit user action; the same as <see cref="UserPatch"/>.</summary>
    UserExplicitAction = UserPatch,

    /// <summary>A user add command; the same as <see cref="UserPatch"/>.</summary>
    UserAction = UserPatch,

    /// <summary>An undo putting removed fixtures back; the same as <see cref="Restore"/>.</summary>
    UndoRestore = Restore,
}
