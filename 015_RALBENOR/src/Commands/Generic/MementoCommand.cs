/*
 * Undoable change recorded as whole-state snapshots taken from, and restored into, an IMemento<T>
 * target. With the first constructor, the first ExecuteAsync runs the optional change delegate,
 * then stores the target's resulting memento as the after state. Later executions just restore
 * that snapshot as a redo. The second constructor takes both snapshots and marks the command as
 * already executed, so every ExecuteAsync on it is a redo. UndoAsync restores the before state and
 * needs a prior execute.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Commands.Core;
using RALBENOR.Data;

namespace RALBENOR.Commands.Generic;

public class MementoCommand<T> : IUndoableCommand
{
	private readonly IMemento<T> _target;
	/// <summary>
	/// Comes from the caller, so it must be captured before the change happens; the command never
	/// reads it from the target.
	/// </summary>
	private readonly T _beforeState;
	private readonly Func<IMemento<T>, Task>? _applyChange;
	private T? _afterState;
	private bool _hasExecuted;
	private readonly string _description;
	
	public string Description => _description;
	
	public MementoCommand(string description, IMemento<T> target, T beforeState, Func<IMemento<T>, Task>? applyChange = null)
	{
		if (string.IsNullOrWhiteSpace(description))
			throw new ArgumentException("Description cannot be null or whitespace.", nameof(description));

		_description = description;
		_target = target ?? throw new ArgumentNullException(nameof(target));
		_beforeState = beforeState;
		_applyChange = applyChange;
		_hasExecuted = false;
	}
	
	// Constructor for restoring from stored state
	public MementoCommand(string description, IMemento<T> target, T beforeState, T afterState)
	{
		if (string.IsNullOrWhiteSpace(description))
			throw new ArgumentException("Description cannot be null or whitespace.", nameof(description));

		_description = description;
		_target = target ?? throw new ArgumentNullException(nameof(target));
		_beforeState = beforeState;
		_afterState = afterState;
		_applyChange = null; // State-based only
		_hasExecuted = true;
	}
	
	public async Task ExecuteAsync(CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		
		if (!_hasExecuted)
		{
			if (_applyChange != null)
				await _applyChange(_target);
			
			// Capture after state
			_afterState = _target.CreateMemento();
			// Set only after the snapshot. If the delegate throws, the next call retries the
			// change instead of redoing.
			_hasExecuted = true;
		}
		else
		{
			// Redo
			if (_afterState == null) throw new InvalidOperationException("After state is null.");
			_target.SetMemento(_afterState);
		}
	}
	
	public Task UndoAsync(CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		
		if (!_hasExecuted) throw new InvalidOperationException("Cannot undo a command that hasn't been executed.");
		
		// Undo can run repeatedly, and each later execute restores the stored after state.
		_target.SetMemento(_beforeState);
		return Task.CompletedTask;
	}
}
