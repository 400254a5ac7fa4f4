/*
 * Switches pixels in a shared LED pixel store between two recorded flag sets keyed by index.
 * Execute applies the after set and undo the before set. ApplyFlags overwrites each listed pixel's
 * whole Flags value, skips indices at or beyond the store's count, then calls the supplied
 * callback once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Commands.Core;
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.Commands.Specific;

/// <summary>
/// Command for toggling lock state on one or more LED pixels.
/// </summary>
public class ToggleLedPointsLockCommand : IUndoableCommand
{
	private readonly LedPixelStore _store;
	/// <summary>
	/// Each entry holds the complete flags value to write, not a delta, so undo restores exactly
	/// what was captured.
	/// </summary>
	private readonly (int index, LedPixelFlags flags)[] _before;
	private readonly (int index, LedPixelFlags flags)[] _after;
	private readonly Action _onRestored;

	public ToggleLedPointsLockCommand(LedPixelStore store,
	                                  (int, LedPixelFlags)[] before,
	                                  (int, LedPixelFlags)[] after,
	                                  Action onRestored)
	{
		_store = store;
		_before = before;
		_after = after;
		_onRestored = onRestored;
	}

	public string Description => "Toggle LED Lock";

	public Task ExecuteAsync(CancellationToken ct = default)
	{
		ApplyFlags(_after);
		return Task.CompletedTask;
	}

	public Task UndoAsync(CancellationToken ct = default)
	{
		ApplyFlags(_before);
		return Task.CompletedTask;
	}

	private void ApplyFlags((int index, LedPixelFlags flags)[] updates)
	{
		var pixels = _store.Pixels;
		foreach (var (index, flags) in updates)
		{
			// Entries at or beyond Count are skipped silently, so a store that has since shrunk
			// keeps the remaining updates.
			if (index < _store.Count)
			{
				pixels[index].Flags = flags;
			}
		}
		// The callback runs after every apply, even when no entry was in range.
		_onRestored();
	}
}
