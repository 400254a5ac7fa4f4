using RALBENOR.Commands.Core;
using RALBENOR.Data.Models.State;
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
/// Command that adds a new canvas
/// </summary>
public sealed class AddCanvasCommand : IUndoableCommand
{
	private readonly IConfigurationStore _configStore;
	private readonly IMutationDispatcher _dispatcher;
	private readonly IMultiCanvasRenderService _renderService;
	private readonly ILedHighlightService _highlightService;
	/// <summary>
	/// May return null, in which case the canvas gets an empty scene name, no content source and no
	/// selected scene.
	/// </summary>
	private readonly Func<RALBENOR.Data.Models.LedMapping.ISceneDescription> _getDefaultScene;
	private readonly Func<RenderConfiguration> _getRenderConfig;
	private readonly Func<CanvasViewModel, RALBENOR.Data.Models.LedMapping.ISceneDescription, Task> _onCanvasAdded;
	private readonly Func<CanvasViewModel, Task> _onCanvasRemoved;
	private readonly Func<RALBENOR.Data.Models.LedMapping.ISceneDescription, RALBENOR.Rendering.Abstractions.IContentSource> _createContentSource;
	private CanvasState? _canvasMemento;
	private CanvasViewModel? _canvasViewModel;

	/// <summary>
	/// Gets the description of the command.
	/// </summary>
	public string Description => "Add Canvas";

	/// <summary>
	/// Initializes a new instance of the AddCanvasCommand class.
	/// </summary>
	public AddCanvasCommand(
		IConfigurationStore configStore,
		IMutationDispatcher dispatcher,
		IMultiCanvasRenderService renderService,
		ILedHighlightService highlightService,
		Func<RALBENOR.Data.Models.LedMapping.ISceneDescription> getDefaultScene,
		Func<RenderConfiguration> getRenderConfig,
		Func<CanvasViewModel, RALBENOR.Data.Models.LedMapping.ISceneDescription, Task> onCanvasAdded,
		Func<CanvasViewModel, Task> onCanvasRemoved,
		Func<RALBENOR.Data.Models.LedMapping.ISceneDescription, RALBENOR.Rendering.Abstractions.IContentSource> createContentSource = null)
	{
		_configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
		_dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
		// Render and highlight services are optional; a null render service skips all render
		// set-up and teardown.
		_renderService = renderService;
		_highlightService = highlightService;
		_getDefaultScene = getDefaultScene ?? throw new ArgumentNullException(nameof(getDefaultScene));
		_getRenderConfig = getRenderConfig ?? throw new ArgumentNullException(nameof(getRenderConfig));
		_onCanvasAdded = onCanvasAdded ?? throw new ArgumentNullException(nameof(onCanvasAdded));
		_onCanvasRemoved = onCanvasRemoved ?? throw new ArgumentNullException(nameof(onCanvasRemoved));
		_createContentSource = createContentSource;
	}

	/// <summary>
	/// Executes the add canvas operation
	/// </summary>
	public async Task ExecuteAsync(CancellationToken ct = default)
	{
		var show = _configStore.Current;
		var canvases = show.ActiveCanvases;
		// Sixteen is the upper limit; the check runs before any state is built or dispatched, so a
		// refused add changes nothing.
		if (canvases.Count >= 16)
			throw new InvalidOperationException("Cannot add more than 16 canvases per program.");

		// Get default scene for new canvas
		var defaultScene = _getDefaultScene();

		// Create canvas data
		_canvasMemento ??= CanvasState.AddedTo(canvases, defaultScene?.Name ?? string.Empty);

		// Dispatch mutation to add canvas
		_dispatcher.Dispatch(new AddCanvas(_canvasMemento));

		// Create view model for new canvas
		var canvasViewModel = new CanvasViewModel(_canvasMemento, _configStore);
		// The render id is the canvas Guid as text, so redo reuses the same render id as the first
		// run.
		canvasViewModel.RenderCanvasId = _canvasMemento.Id.ToString();

		Rendering.Abstractions.IContentSource contentSource = null;
		if (defaultScene != null)
		{
			// Without a content-source factory the canvas is rendered with no content even when a
			// default scene exists.
			contentSource = _createContentSource?.Invoke(defaultScene);
			canvasViewModel.SelectedScene = defaultScene;
		}

		// Integrate into render service if available
		if (_renderService != null)
		{
			var renderConfig = _getRenderConfig();
			await _renderService.CreateCanvasRenderingAsync(
				canvasViewModel.RenderCanvasId,
				canvasViewModel.Name,
				_canvasMemento.Id,
				renderConfig,
				_highlightService,
				contentSource);
		}

		// Notify handler
		_canvasViewModel = canvasViewModel;
		// The view model is stored before the handler runs, so undo can still remove the canvas if
		// the handler throws.
		await _onCanvasAdded(canvasViewModel, defaultScene);
	}

	/// <summary>
	/// Undoes the add canvas operation
	/// </summary>
	public async Task UndoAsync(CancellationToken ct = default)
	{
		// Undo before any execute, or a second undo in a row, does nothing because the view model
		// is cleared after removal.
		if (_canvasViewModel != null && _canvasMemento != null)
		{
			// Dispatch mutation to remove canvas
			_dispatcher.Dispatch(new RemoveCanvas(_canvasMemento.Id));

			// Remove from render service
			if (_renderService != null && _canvasViewModel.RenderCanvasId != null)
			{
				// Render teardown follows the remove mutation, mirroring execute, where the add
				// mutation comes first.
				await _renderService.RemoveCanvasRenderingAsync(_canvasViewModel.RenderCanvasId);
			}

			// Notify handler
			await _onCanvasRemoved(_canvasViewModel);
			// Only the view model is dropped; the next execute builds a fresh one from the kept
			// memento.
			_canvasViewModel = null;
			// Keep canvas memento so redo restores the exact same Guid and name
		}
	}
}
