using System;
using System.Threading.Tasks;
using RALBENOR.Commands.Core;
using RALBENOR.Mutations;

namespace RALBENOR.Commands.Mutations;

/// <summary>
/// Dispatches mutation bundles as undoable commands through the
/// <see cref="ICommandManager"/>, wrapping each in a <see cref="BundleUndoCommand"/>.
/// BeginGroup opens a compound operation so several dispatches form one undo step;
/// BeginGesture/EndGesture track the current UI gesture.
/// </summary>
public sealed class UndoableDispatch : IUndoableDispatch
{
	private readonly ICommandManager _commandManager;
	private readonly IMutationDispatcher _dispatcher;
	/// <summary>
	/// A fresh object per gesture, so two gestures never share a key even when opened back to back.
	/// </summary>
	private object? _gesture;

	public UndoableDispatch(ICommandManager commandManager, IMutationDispatcher dispatcher)
	{
		_commandManager = commandManager ?? throw new ArgumentNullException(nameof(commandManager));
		_dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
	}

	/// <summary>The current UI-gesture key (null when closed).</summary>
	public object? OpenGesture => _gesture;

	public void BeginGesture() => _gesture = new object();

	/// <summary>
	/// Ending clears the key whether or not a gesture was open.
	/// </summary>
	public void EndGesture() => _gesture = null;

	/// <summary>
	/// Dispatches made before the returned handle is disposed join one undo step.
	/// </summary>
	public IDisposable BeginGroup(string description) =>
		_commandManager.BeginCompoundOperation(description);

	/// <summary>
	/// Every bundle goes through the command manager, so it lands on the undo stack and may merge
	/// with the previous entry.
	/// </summary>
	public Task DispatchAsync(IMutationBundle bundle) =>
		_commandManager.ExecuteAsync(new BundleUndoCommand(_dispatcher, bundle));
}
