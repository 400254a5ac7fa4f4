using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Commands.Core;
using RALBENOR.Commands.Mutations;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Fixture;

// Builds an undoable unpatch of every patched fixture that uses one of the
// given fixture definitions; null when there is nothing to unpatch.
internal static class UnpatchFixtureDefinitions
{
    public static IUndoableCommand? CreateCommand(
        IFixtureStore store,
        IReadOnlyCollection<Guid> definitionIds,
        IMutationDispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(definitionIds);
        ArgumentNullException.ThrowIfNull(dispatcher);

        // Empty ids are dropped; a list holding only empty ids gives no command.
        var ids = definitionIds.Where(id => id != Guid.Empty).ToHashSet();
        if (ids.Count == 0)
            return null;

        var state = store.Current;
        // Fixtures with an empty definition id never match.
        var fixtureIds = state.Fixtures.Values
            .Where(f => f.DatabaseId != Guid.Empty && ids.Contains(f.DatabaseId))
            .Select(f => f.Id)
            .ToList();
        // Null lets callers skip pushing an undo step that would change nothing.
        if (fixtureIds.Count == 0)
            return null;

        // The bundle is built from this state snapshot, so the command reflects the patch at
        // creation time.
        return new BundleUndoCommand(dispatcher, UnpatchFixturesBundle.For(state, fixtureIds));
    }
}
