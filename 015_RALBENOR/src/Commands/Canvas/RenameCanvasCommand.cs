using RALBENOR.Commands.Core;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.ViewModels.Controls.LedMapping;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Commands.Canvas;

/// <summary>
/// Command that renames a canvas.
/// </summary>
public sealed class RenameCanvasCommand : IUndoableCommand
{
	private readonly IMutationDispatcher _dispatcher;
	private readonly CanvasViewModel _canvas;
	private readonly string _newName;
	private string _previousName;

	/// <summary>
	/// Gets the description of the command.
	/// </summary>
	public string Description => "Rename Canvas";

	/// <summary>
	/// Initializes a new instance of the <see cref="RenameCanvasCommand"/> class.
	/// </summary>
	public RenameCanvasCommand(IMutationDispatcher dispatcher, CanvasViewModel canvas, string newName)
	{
		_dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
		_canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
		_newName = newName ?? throw new ArgumentNullException(nameof(newName));
	}

	/// <summary>
	/// Executes the rename operation.
	/// </summary>
	public Task ExecuteAsync(CancellationToken ct = default)
	{
		// The original name is captured once, so after undo and redo the undo still restores the
		// name from before the first execute.
		if (_previousName == null) _previousName = _canvas.Name;
		ApplyName(_newName);
		return Task.CompletedTask;
	}

	/// <summary>
	/// Undoes the rename operation.
	/// </summary>
	public Task UndoAsync(CancellationToken ct = default)
	{
		// Undo before execute has no previous name and changes nothing.
		if (_previousName != null) ApplyName(_previousName);
		return Task.CompletedTask;
	}

	/// <summary>
	/// Dispatch comes before the view-model update, so the stored show state and the displayed name
	/// change together in the same order for execute and undo.
	/// </summary>
	private void ApplyName(string name)
	{
		_dispatcher.Dispatch(new RenameCanvas(_canvas.Id, name));
		_canvas.Name = name;
	}
}
