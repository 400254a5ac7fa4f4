using System;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Commands.Core;
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.Commands.Specific;

/// <summary>
/// Command for moving one or more LED pixels together (group drag).
/// Stores before/after arrays of (Index, X, Y) tuples.
/// </summary>
public class MoveLedPointsCommand : IUndoableCommand
{
	private readonly LedPixelStore _store;
	private readonly (int index, float x, float y)[] _before;
	private readonly (int index, float x, float y)[] _after;
	private readonly Action _onRestored;

	public MoveLedPointsCommand(LedPixelStore store,
	                            (int, float, float)[] before,
	                            (int, float, float)[] after,
	                            Action onRestored)
	{
		_store = store;
		_before = before;
		_after = after;
		_onRestored = onRestored;
	}

	public string Description => "Move LED Points";

	public Task ExecuteAsync(CancellationToken ct = default)
	{
		ApplyPositions(_after);
		return Task.CompletedTask;
	}

	public Task UndoAsync(CancellationToken ct = default)
	{
		ApplyPositions(_before);
		return Task.CompletedTask;
	}

	/// <summary>
	/// Returns true if any point's position actually changed.
	/// </summary>
	public bool HasChanges()
	{
		// Compares by position, so before and after must have the same length and the same index
		// order.
		for (int i = 0; i < _before.Length; i++)
		{
			if (_before[i].x != _after[i].x || _before[i].y != _after[i].y)
				return true;
		}
		return false;
	}

	private void ApplyPositions((int index, float x, float y)[] positions)
	{
		var pixels = _store.Pixels;
		foreach (var (index, x, y) in positions)
		{
			// Entries past the store's current count are skipped silently, since the store may
			// have shrunk since capture.
			if (index < _store.Count) // _store.Count is valid count
			{
				pixels[index].X = x;
				pixels[index].Y = y;
			}
		}
		// The callback runs even when no entry was applied.
		_onRestored();
	}
}
