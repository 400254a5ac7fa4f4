using System.Collections.Immutable;
using System.Numerics;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;

namespace RALBENOR.Visualiser;

public sealed partial class VisualiserViewModel
{
	/// <summary>
	/// A drag that carries whole Blocks.
	/// </summary>
	private sealed partial record BlockDrag;

	/// <summary>
	/// Commits a block drag and a fixture drag that are open together, as one bundle.
	/// </summary>
	private async Task CommitDragsAsync()
	{
		// Runs only while both drags are open; with either one missing there is nothing to bundle
		// and no state is touched.
		if (_blockDrag is not { } blockDrag || _fixtureDrag is not { } fixtureDrag)
			return;

		var mutations = ImmutableArray.CreateBuilder<IShowMutation>();
		mutations.AddRange(BlockMoves(blockDrag));

		var placements = ImmutableArray.CreateBuilder<FixturePlacement>(fixtureDrag.Fixtures.Length);
		for (var index = 0; index < fixtureDrag.Fixtures.Length; index++)
		{
			var placement = DraggedPlacement(fixtureDrag, index);
			// Only fixtures whose dragged placement differs from the indexed one are sent, so
			// unmoved fixtures add no changes.
			if (_placementIndex.PlacementOf(placement.FixtureId) != placement)
				placements.Add(placement);
		}

		if (fixtureDrag.Offset != Vector3.Zero && placements.Count > 0)
			mutations.Add(new PlaceVisualiserFixtures(placements.ToImmutable(), ImmutableArray<Guid>.Empty));

		// Both drags are cleared before the await, so a second commit during dispatch returns at
		// the guard instead of sending the moves twice.
		_fixtureDrag = null;
		_blockDrag = null;

		try
		{
			// When neither blocks nor fixtures changed, nothing is dispatched, but the finally
			// block still clears the pending commit and finalises the move.
			if (mutations.Count > 0)
				await _dispatcher.DispatchAsync(new VisualiserBlockBundle(mutations.ToImmutable())).ConfigureAwait(true);
		}
		finally
		{
			_pendingCommit = null;

			if (!_isDisposed && _activeMove is not null)
				FinaliseMove(_showStore.Current.VisualiserLayout, null);
		}
	}

	/// <summary>
	/// Commits the open block drag, or both drags when a fixture drag is open too.
	/// </summary>
	private async Task CommitBlockDragAsync()
	{
		if (_fixtureDrag is not null)
		{
			await CommitDragsAsync().ConfigureAwait(true);
			return;
		}

		if (_blockDrag is not { } drag)
			return;

		_blockDrag = null;
		var mutations = BlockMoves(drag);

		try
		{
			if (!mutations.IsEmpty)
				await _dispatcher.DispatchAsync(new VisualiserBlockBundle(mutations)).ConfigureAwait(true);
		}
		finally
		{
			// Finalises with the current layout after a dispatch; with nothing dispatched, only when
			// the store still holds the saved baseline layout.
			if (
				!_isDisposed
				&& _activeMove is not null
				&& (!mutations.IsEmpty || ReferenceEquals(_showStore.Current.VisualiserLayout, _moveBaseline.Saved))
			)
				FinaliseMove(_showStore.Current.VisualiserLayout, null);
		}
	}

	/// <summary>
	/// Commits the open fixture drag, or both drags when a block drag is open too.
	/// A drag that moved nothing is cancelled instead.
	/// </summary>
	private async Task CommitFixtureDragAsync()
	{
		if (_blockDrag is not null)
		{
			await CommitDragsAsync().ConfigureAwait(true);
			return;
		}

		if (_fixtureDrag is not { } drag)
			return;

		var placements = ImmutableArray.CreateBuilder<FixturePlacement>(drag.Fixtures.Length);
		var changed = false;

		for (var index = 0; index < drag.Fixtures.Length; index++)
		{
			var placement = DraggedPlacement(drag, index);
			// Every placement is kept, changed or not, so the bundle holds the whole dragged set.
			placements.Add(placement);
			changed |= _placementIndex.PlacementOf(placement.FixtureId) != placement;
		}

		// A zero offset, or placements that all equal the index, cancels the move instead of
		// dispatching an empty change.
		if (drag.Offset == Vector3.Zero || !changed)
		{
			CancelMove();
			return;
		}

		_fixtureDrag = null;

		try
		{
			// Uses MoveToImmutable, which works because the builder was sized to the fixture count
			// and filled with exactly that many placements.
			await _dispatcher.DispatchAsync(
				new PlaceVisualiserFixturesBundle(placements.MoveToImmutable(), ImmutableArray<Guid>.Empty)
			);
		}
		finally
		{
			if (!_isDisposed && _activeMove is not null)
				FinaliseMove(_showStore.Current.VisualiserLayout, null);
		}
	}
}
