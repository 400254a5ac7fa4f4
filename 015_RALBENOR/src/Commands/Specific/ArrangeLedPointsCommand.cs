/*
 * Undoable command whose execute and undo do nothing. HasChanges always returns false, and
 * Description is a fixed string.
 */
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Commands.Core;

namespace RALBENOR.Commands.Specific;

/// <summary>
/// Stub placeholder for LED point arrangement.
/// </summary>
public class ArrangeLedPointsCommand : IUndoableCommand
{
	private readonly string _description = "Arrange LED Points (stub)";

	public string Description => _description;

	public Task ExecuteAsync(CancellationToken ct = default) => Task.CompletedTask;

	public Task UndoAsync(CancellationToken ct = default) => Task.CompletedTask;

	public bool HasChanges() => false;
}
