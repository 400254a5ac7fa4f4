/*
 * Moves fixtures to new global DMX offsets and back again; execute and undo share Apply and differ
 * only in which offset each move supplies. Apply finds each fixture's presenter in the cache and
 * asks the fixtures view model to remap it. It commits all the touched presenters in one call and
 * then clears each produced mapping that the presenters do not list after the remap. Finally it
 * saves the banks and fixtures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Commands.Core;
using RALBENOR.Services;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Commands.Fixtures;

// Move fixtures undo/redo command
public sealed class MoveFixturesUndoCommand : IUndoableCommand
{
    private readonly IFixturesViewModel _fixturesViewModel;
    private readonly IFixturePresenterCache _presenterCache;
    /// <summary>
    /// Each move holds both offsets, so the same list can replay the change in either direction.
    /// </summary>
    private readonly IReadOnlyList<FixtureMove> _moves;

    public MoveFixturesUndoCommand(
        IFixturesViewModel fixturesViewModel,
        IFixturePresenterCache presenterCache,
        IReadOnlyList<FixtureMove> moves)
    {
        _fixturesViewModel = fixturesViewModel ?? throw new ArgumentNullException(nameof(fixturesViewModel));
        _presenterCache = presenterCache ?? throw new ArgumentNullException(nameof(presenterCache));
        _moves = moves!;
    }

    /// <summary>
    /// One move gives "Move fixture", three give "Move 3 fixtures" and none gives "Move 0
    /// fixtures".
    /// </summary>
    public string Description => _moves.Count == 1 ? "Move fixture" : $"Move {_moves.Count} fixtures";

    public Task ExecuteAsync(CancellationToken ct = default)
    {
        Apply(useNew: true);
        return Task.CompletedTask;
    }

    public Task UndoAsync(CancellationToken ct = default)
    {
        Apply(useNew: false);
        return Task.CompletedTask;
    }

    private void Apply(bool useNew)
    {
        var remappedMappings = new List<DmxAddressMappingViewModel>();
        var previousMappings = new List<DmxAddressMappingViewModel>();
        var presenters = new List<FixturePresenter>();

        foreach (var move in _moves)
        {
            // A fixture with no cached presenter is skipped, so it is neither remapped nor
            // committed, and no cells of its own are cleared.
            if (!_presenterCache.Presenters.TryGetValue(move.FixtureId, out var presenter))
            {
                continue;
            }

            var targetOffset = useNew ? move.NewGlobalOffset : move.OldGlobalOffset;
            var produced = _fixturesViewModel.RemapFixture(targetOffset, presenter, true);
            remappedMappings.AddRange(produced);
            // The mappings are read after RemapFixture returns and copied with ToArray, so later
            // changes to presenter.Mappings do not alter this list.
            previousMappings.AddRange(presenter.Mappings.ToArray());
            presenters.Add(presenter);
        }

        // Commit the remapped fixtures before clearing leftover cells.
        _fixturesViewModel.CommitRemappedFixtures(presenters);

        // Clear remapped cells that are not among the moved fixtures' mappings.
        foreach (var mapping in remappedMappings)
        {
            if (previousMappings.Contains(mapping))
            {
                continue;
            }
            mapping.Clear();
        }

        // The save runs once after all moves, and it runs even when no presenter was found.
        _fixturesViewModel.SaveBanksAndFixtures();
    }

    // Lightweight record to capture move operations that can be replayed for undo
    public readonly record struct FixtureMove(
        Guid FixtureId,
        int OldGlobalOffset,
        int NewGlobalOffset);
}
