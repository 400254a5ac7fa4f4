/*
 * Groups oscillator mutations into one undoable history entry that has no patch or fixture changes
 * and does no validation. Its inverse snapshots each touched oscillator from the active program
 * before the edit and restores them through a single mutation. Bundles merge only when both share
 * an equal, non-null coalesce key.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Bundles a live oscillator edit and reversal for undo/redo history.
/// </summary>
/// <param name="Description">History description.</param>
/// <param name="Members">Forward or reverse oscillator mutations.</param>
/// <param name="CoalesceKey">Optional coalescing key.</param>
public sealed record OscillatorEditBundle(
    string Description,
    IReadOnlyList<IShowMutation> Members,
    object? CoalesceKey = null) : ICoalescingBundle
{
    IEnumerable<IShowMutation> IMutationBundle.ShowMutations => Members;

    /// <inheritdoc />
    public IEnumerable<IDevicePatchMutation> PatchMutations => Array.Empty<IDevicePatchMutation>();

    /// <inheritdoc />
    public IEnumerable<IFixtureMutation> FixtureMutations => Array.Empty<IFixtureMutation>();

    /// <inheritdoc />
    public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState)
    {
    }

    /// <inheritdoc />
    public IMutationBundle Inverse(BundleStateContext stateBefore)
    {
        ProgramState? programBefore = stateBefore.ShowTreesBefore.Working.ActiveProgram;
        // When there was no active program before the edit, there is nothing to snapshot.
        if (programBefore is null)
        {
            return new RestoreStatesBundle(null, null, null);
        }

        // Only performance members contribute, and only through their oscillator attribute keys,
        // whose FixtureId is read as the oscillator id and deduplicated.
        List<Guid> touchedIds = Members
            .OfType<IPerformanceShowMutation>()
            .SelectMany(mutation => mutation.Touches)
            .Where(key => key.Kind == AttributeKind.Oscillator)
            .Select(key => key.FixtureId)
            .Distinct()
            .ToList();

        // Touched ids B and D over [A, B, C, D] give (1, B) and (3, D). An id that was absent
        // before gets no snapshot but stays in touchedIds.
        List<(int Index, OscillatorState Snapshot)> snapshots = new();
        ImmutableListWithValueSemantics<OscillatorState> previousOscillators = programBefore.GroupManager.Oscillators;
        for (int index = 0; index < previousOscillators.Count; index++)
        {
            if (touchedIds.Contains(previousOscillators[index].Id))
            {
                snapshots.Add((index, previousOscillators[index]));
            }
        }

        // The inverse has a null coalesce key, so CoalescesWith is false whichever side of the
        // comparison it is on.
        return new OscillatorEditBundle(
            Description,
            [new RestoreOscillators(programBefore.Id, touchedIds, snapshots)],
            null);
    }

    /// <inheritdoc />
    public bool CoalescesWith(IMutationBundle previous) =>
        CoalesceKey is not null && previous is OscillatorEditBundle candidate && Equals(CoalesceKey, candidate.CoalesceKey);
}
