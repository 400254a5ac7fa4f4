using RALBENOR.Commands.Core;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Services;
using RALBENOR.ViewModels.Controls.LedMapping;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Commands.Canvas;

/// <summary>
/// Command that removes a canvas from the show
/// </summary>
public sealed class RemoveCanvasCommand : IUndoableCommand
{
	private readonly IConfigurationStore _configStore;
	private readonly IMutationDispatcher _dispatcher;
	private readonly IMultiCanvasRenderService _renderService;
	private readonly ILedHighlightService _highlightService;
	private readonly Func<RenderConfiguration> _getRenderConfig;
	private readonly Func<CanvasViewModel, RALBENOR.Data.Models.LedMapping.ISceneDescription, Task> _onCanvasAdded;
	private readonly Func<CanvasViewModel, Task> _onCanvasRemoved;
	/// <summary>
	/// Replaced by a new view model on each undo, so the description and later redo always use the
	/// live instance.
	/// </summary>
	private CanvasViewModel _canvas;
	private RALBENOR.Data.Models.State.CanvasState _canvasMemento;
	private RALBENOR.Data.Models.LedMapping.ISceneDescription _savedScene;

	/// <summary>
	/// Gets the description of the command.
	/// </summary>
	public string Description => $"Remove Canvas \"{_canvas.Name}\"";

	/// <summary>
	/// Initializes a new instance of the RemoveCanvasCommand class.
	/// </summary>
	public RemoveCanvasCommand(
		CanvasViewModel canvas,
		IConfigurationStore configStore,
		IMutationDispatcher dispatcher,
		IMultiCanvasRenderService renderService,
		ILedHighlightService highlightService,
		Func<RenderConfiguration> getRenderConfig,
		Func<CanvasViewModel, RALBENOR.Data.Models.LedMapping.ISceneDescription, Task> onCanvasAdded,
		Func<CanvasViewModel, Task> onCanvasRemoved)
	{
		_canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
		_configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
		_dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
		_renderService = renderService;
		_highlightService = highlightService;
		_getRenderConfig = getRenderConfig ?? throw new ArgumentNullException(nameof(getRenderConfig));
		_onCanvasAdded = onCanvasAdded ?? throw new ArgumentNullException(nameof(onCanvasAdded));
		_onCanvasRemoved = onCanvasRemoved ?? throw new ArgumentNullException(nameof(onCanvasRemoved));
	}

	/// <summary>
	/// Executes the remove canvas operation
	/// </summary>
	public async Task ExecuteAsync(CancellationToken ct = default)
	{
		// Cannot remove all canvases
		if (_configStore.Current.ActiveCanvases.Count <= 1)
		{
			// The guard runs before the memento is taken, so a refused removal leaves the command
			// with nothing to undo.
			throw new InvalidOperationException("Cannot remove the last canvas. At least one canvas must exist.");
		}

		// Store memento for undo
		if (_canvasMemento == null)
		{
			// Captured only on the first execute; a redo after undo must not snapshot the rebuilt
			// view model again, so the original state and scene are kept.
			_canvasMemento = _canvas.CreateMemento();
			_savedScene = _canvas.SelectedScene;
		}

		// Dispatch mutation to remove canvas
		_dispatcher.Dispatch(new RemoveCanvas(_canvas.Id));

		// Remove from render service
		if (_renderService != null && _canvas.RenderCanvasId != null)
		{
			await _renderService.RemoveCanvasRenderingAsync(_canvas.RenderCanvasId);
		}

		// Notify handler
		await _onCanvasRemoved(_canvas);
	}

	/// <summary>
	/// Undoes the remove canvas operation
	/// </summary>
	public async Task UndoAsync(CancellationToken ct = default)
	{
		// Undo before any execute does nothing, since no memento exists yet.
		if (_canvasMemento != null)
		{
			// Dispatch mutation to add canvas back
			_dispatcher.Dispatch(new AddCanvas(_canvasMemento));

			// Recreate in render service
			_canvas = new CanvasViewModel(_canvasMemento, _configStore);
			// Restoring the Guid-based render id keeps the restored canvas addressable under the
			// same render id as before removal.
			_canvas.RenderCanvasId = _canvasMemento.Id.ToString();

			if (_renderService != null)
			{
				var renderConfig = _getRenderConfig();
				// No content source is passed here; the saved scene is handed only to the
				// added-canvas handler.
				await _renderService.CreateCanvasRenderingAsync(
					_canvas.RenderCanvasId,
					_canvas.Name,
					_canvasMemento.Id,
					renderConfig,
					_highlightService,
					null);
			}

			// Notify handler
			await _onCanvasAdded(_canvas, _savedScene);
		}
	}
}
