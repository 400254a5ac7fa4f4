using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Commands.Core;

/// <summary>
/// Command that can execute and roll back undoable show changes.
/// </summary>
public interface IUndoableCommand
{
	/// <summary>
	/// Gets a human-readable description of the command.
	/// </summary>
	string Description { get; }

	/// <summary>
	/// Executes the command and applies its forward state change.
	/// </summary>
	/// <param name="ct">Token used to cancel execution.</param>
	/// <returns>A task that completes when execution finishes.</returns>
	Task ExecuteAsync(CancellationToken ct = default);

	/// <summary>
	/// Undoes the command and restores the state before execution.
	/// </summary>
	/// <param name="ct">Token used to cancel undo.</param>
	/// <returns>A task that completes when undo finishes.</returns>
	Task UndoAsync(CancellationToken ct = default);

	/// <summary>
	/// Determines whether this command can replace a previous queued command.
	/// </summary>
	/// <param name="previous">Immediately previous command being considered.</param>
	/// <returns><see langword="true"/> when this command can merge uncommitted changes into <paramref name="previous"/>; otherwise, <see langword="false"/>.</returns>
	public bool CanMergeWith(IUndoableCommand previous) => false;

	/// <summary>
	/// Gets a value indicating whether the command has no actual changes.
	/// </summary>
	public bool ChangedNothing => false;

	/// <summary>
	/// Merges this command's pending forward change into an earlier queued command.
	/// </summary>
	/// <param name="previous">Immediately previous, not yet executed command captured by this command.</param>
	/// <returns>The command that should remain queued in place of this one, or <see langword="null"/> when the merge made this command unnecessary.</returns>
	public IUndoableCommand MergeWith(IUndoableCommand previous) => null;
}
