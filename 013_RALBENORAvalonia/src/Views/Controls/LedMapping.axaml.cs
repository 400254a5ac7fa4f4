using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Serilog;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Avalonia.Utils;
using System.Reactive.Disposables;
using Point = Avalonia.Point;
using RALBENOR.Data.Enums;
using RALBENOR.Data;
using RALBENOR.Data.Models.Selection;
using RALBENOR.Avalonia.ViewModels.Controls.LedMapping;
using RALBENOR.Avalonia.Models;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Rendering.Outputs;
using RALBENOR.Utils;

namespace RALBENOR.Avalonia.Views.Controls;

public partial class LedMapping : TemplatedControl, IDragSurface
{
	public static readonly StyledProperty<LedPixelStore?> PixelStoreProperty =
		AvaloniaProperty.Register<LedMapping, LedPixelStore?>(
			nameof(PixelStore),
			defaultValue: null);

	public LedPixelStore? PixelStore
	{
		get => GetValue(PixelStoreProperty);
		set => SetValue(PixelStoreProperty, value);
	}

	public static readonly StyledProperty<long> PixelStoreVersionProperty =
		AvaloniaProperty.Register<LedMapping, long>(nameof(PixelStoreVersion), 0L);

	public long PixelStoreVersion
	{
		get => GetValue(PixelStoreVersionProperty);
		set => SetValue(PixelStoreVersionProperty, value);
	}

	public static readonly StyledProperty<uint> GridColumnsProperty =
		AvaloniaProperty.Register<LedMapping, uint>(nameof(GridColumns));

	public uint GridColumns
	{
		get => GetValue(GridColumnsProperty);
		set => SetValue(GridColumnsProperty, value);
	}

	public static readonly StyledProperty<uint> GridRowsProperty =
		AvaloniaProperty.Register<LedMapping, uint>(nameof(GridRows));

	public uint GridRows
	{
		get => GetValue(GridRowsProperty);
		set => SetValue(GridRowsProperty, value);
	}

	public static readonly StyledProperty<bool> ShowGridProperty =
		AvaloniaProperty.Register<LedMapping, bool>(nameof(ShowGrid), true);

	public bool ShowGrid
	{
		get => GetValue(ShowGridProperty);
		set => SetValue(ShowGridProperty, value);
	}

	public static readonly StyledProperty<bool> ShowDataDirectionProperty =
		AvaloniaProperty.Register<LedMapping, bool>(nameof(ShowDataDirection), false);

	public bool ShowDataDirection
	{
		get => GetValue(ShowDataDirectionProperty);
		set => SetValue(ShowDataDirectionProperty, value);
	}

	public static readonly StyledProperty<ArrangementPath?> CurrentArrangementPathProperty =
		AvaloniaProperty.Register<LedMapping, ArrangementPath?>(
			nameof(CurrentArrangementPath));

	public ArrangementPath? CurrentArrangementPath
	{
		get => GetValue(CurrentArrangementPathProperty);
		set => SetValue(CurrentArrangementPathProperty, value);
	}

	/// <summary>
	/// Whether the path overlay is visible.
	/// </summary>
	public static readonly StyledProperty<bool> ShowPathOverlayProperty =
		AvaloniaProperty.Register<LedMapping, bool>(
			nameof(ShowPathOverlay), true);

	public bool ShowPathOverlay
	{
		get => GetValue(ShowPathOverlayProperty);
		set => SetValue(ShowPathOverlayProperty, value);
	}

	public static readonly StyledProperty<IPathDragHandler?> PathDragHandlerProperty =
		AvaloniaProperty.Register<LedMapping, IPathDragHandler?>(
			nameof(PathDragHandler));

	public IPathDragHandler? PathDragHandler
	{
		get => GetValue(PathDragHandlerProperty);
		set => SetValue(PathDragHandlerProperty, value);
	}

	public static readonly StyledProperty<IBrush> SelectedLedBrushProperty =
		AvaloniaProperty.Register<LedMapping, IBrush>(
			nameof(SelectedLedBrush), new SolidColorBrush(Colors.White, 1.0));

	public IBrush SelectedLedBrush
	{
		get => GetValue(SelectedLedBrushProperty);
		set => SetValue(SelectedLedBrushProperty, value);
	}

	public static readonly StyledProperty<IBrush> GridBrushProperty =
		AvaloniaProperty.Register<LedMapping, IBrush>(
			nameof(GridBrush), new SolidColorBrush(Colors.White, 1.0));

	public IBrush GridBrush
	{
		get => GetValue(GridBrushProperty);
		set => SetValue(GridBrushProperty, value);
	}

	/// <summary>
	/// The border brush for active LEDs.
	/// </summary>
	public static readonly StyledProperty<IBrush> LedBorderBrushProperty =
		AvaloniaProperty.Register<LedMapping, IBrush>(
			nameof(LedBorderBrush), new SolidColorBrush(Colors.White, 1.0));

	public IBrush LedBorderBrush
	{
		get => GetValue(LedBorderBrushProperty);
		set => SetValue(LedBorderBrushProperty, value);
	}

	/// <summary>
	/// Per-pixel border colors. If set, these override LedBorderBrush.
	/// Array indexed by LED index.
	/// </summary>
	public static readonly StyledProperty<uint[]?> PerPixelBorderColorsProperty =
		AvaloniaProperty.Register<LedMapping, uint[]?>(
			nameof(PerPixelBorderColors));

	public uint[]? PerPixelBorderColors
	{
		get => GetValue(PerPixelBorderColorsProperty);
		set => SetValue(PerPixelBorderColorsProperty, value);
	}

	/// <summary>
	/// The LED width in logical pixels, used to calculate selection rectangle offsets.
	/// </summary>
	public static readonly StyledProperty<double> LedWidthProperty =
		AvaloniaProperty.Register<LedMapping, double>(
			nameof(LedWidth), 20.0);

	public double LedWidth
	{
		get => GetValue(LedWidthProperty);
		set => SetValue(LedWidthProperty, value);
	}

	// Track whether a drag has occurred since mouse was pressed.
	// When false (click only), fixture selection is deferred to pointer release.
	private bool _hasDraggedSincePress;


	// For fixture-level select/move: index pending selection change if the user
	// releases without dragging. If the user drags instead, this is cleared.
	private int? _pendingSelectionChange;

	// Minimum cumulative drag distance (canvas-normalized units) before a gesture
	// is treated as a drag. Prevents accidental selection changes and "Edited
	// Changes" labels caused by sub-pixel pointer jitter during clicks.
	private double _cumulativeDragDistance;
	private const double DragThreshold = 0.005; // 0.5% of canvas size

	// Hit radius (in canvas pixels) around path control points and the centre handle.
	private const double PathHandleHitRadius = 10.0;

	public static readonly DirectProperty<LedMapping, RhiSceneDescription?> SceneDescriptionProperty =
		AvaloniaProperty.RegisterDirect<LedMapping, RhiSceneDescription?>(
			nameof(SceneDescription),
			o => o.SceneDescription,
			(o, v) => o.SceneDescription = v);

	private RhiSceneDescription? _sceneDescription;
	public RhiSceneDescription? SceneDescription
	{
		get => _sceneDescription;
		private set => SetAndRaise(SceneDescriptionProperty, ref _sceneDescription, value);
	}

	public static readonly DirectProperty<LedMapping, ISceneDescription?> SceneProperty =
		AvaloniaProperty.RegisterDirect<LedMapping, ISceneDescription?>(
			nameof(Scene),
			o => o.Scene,
			(o, v) => o.Scene = v);

	private ISceneDescription? _scene;
	public ISceneDescription? Scene
	{
		get => _scene;
		private set => SetAndRaise(SceneProperty, ref _scene, value);
	}

	public static readonly DirectProperty<LedMapping, bool> OpenGlAvailableProperty =
		AvaloniaProperty.RegisterDirect<LedMapping, bool>(
			nameof(OpenGlAvailable),
			o => o.OpenGlAvailable,
			defaultBindingMode: BindingMode.OneWayToSource);

	private bool _openGlAvailable;
	public bool OpenGlAvailable
	{
		get => _openGlAvailable;
		private set => SetAndRaise(OpenGlAvailableProperty, ref _openGlAvailable, value);
	}

	public static readonly DirectProperty<LedMapping, bool> PlayOpenGlProperty =
		AvaloniaProperty.RegisterDirect<LedMapping, bool>(
			nameof(PlayOpenGl),
			o => o.PlayOpenGl,
			(o, v) => o.PlayOpenGl = v,
			unsetValue: true);

	private bool _playOpenGl;
	public bool PlayOpenGl
	{
		get => _playOpenGl;
		set => SetAndRaise(PlayOpenGlProperty, ref _playOpenGl, value);
	}

	public static readonly StyledProperty<bool> IsSnapPointsProperty =
		AvaloniaProperty.Register<LedMapping, bool>(
			nameof(IsSnapPoints), true);

	public bool IsSnapPoints
	{
		get => GetValue(IsSnapPointsProperty);
		set => SetValue(IsSnapPointsProperty, value);
	}

	/// <summary>
	/// Controls whether the canvas is interactive or in a state that prevents changes.
	/// When true, LED positions cannot be modified (move, rotate, resize).
	/// </summary>
	public static readonly StyledProperty<bool> IsChangeLockedProperty =
		AvaloniaProperty.Register<LedMapping, bool>(
			nameof(IsChangeLocked), false);

	public bool IsChangeLocked
	{
		get => GetValue(IsChangeLockedProperty);
		set => SetValue(IsChangeLockedProperty, value);
	}
	/// <summary>
	/// Controls whether grid snapping should be applied (checkbox state).
	/// </summary>
	public static readonly StyledProperty<bool> IsSnapToGridProperty =
		AvaloniaProperty.Register<LedMapping, bool>(
			nameof(IsSnapToGrid), false);

	public bool IsSnapToGrid
	{
		get => GetValue(IsSnapToGridProperty);
		set => SetValue(IsSnapToGridProperty, value);
	}

	/// <summary>
	/// Avalonia preview output that renders the effect canvas as WriteableBitmap.
	/// </summary>
	public static readonly StyledProperty<AvaloniaPreviewOutput?> PreviewOutputProperty =
		AvaloniaProperty.Register<LedMapping, AvaloniaPreviewOutput?>(
			nameof(PreviewOutput));

	/// <summary>
	/// Gets or sets the Avalonia preview output.
	/// </summary>
	public AvaloniaPreviewOutput? PreviewOutput
	{
		get => GetValue(PreviewOutputProperty);
		set => SetValue(PreviewOutputProperty, value);
	}

	/// <summary>
	/// Accepts a preview bitmap; the preview host picks up frames on its own.
	/// </summary>
	public void ApplyPreviewFrame(WriteableBitmap bitmap)
	{
	}

	/// <summary>
	/// Forces the data-direction overlay to re-run its geometry pass.
	/// </summary>
	public void InvalidateDataDirectionOverlay()
	{
		_dataDirectionOverlay?.Invalidate();
	}

	/// <summary>
	/// Gets or sets the opacity of the effect preview overlay.
	/// </summary>
	public static readonly StyledProperty<double> PreviewOpacityProperty =
		AvaloniaProperty.Register<LedMapping, double>(
			nameof(PreviewOpacity), 1.0);

	public double PreviewOpacity
	{
		get => GetValue(PreviewOpacityProperty);
		set => SetValue(PreviewOpacityProperty, value);
	}

	/// <summary>
	/// Frame version counter. Increment when a new preview frame is ready.
	/// </summary>
	public static readonly StyledProperty<long> PreviewFrameVersionProperty =
		AvaloniaProperty.Register<LedMapping, long>(
			nameof(PreviewFrameVersion));

	public long PreviewFrameVersion
	{
		get => GetValue(PreviewFrameVersionProperty);
		set => SetValue(PreviewFrameVersionProperty, value);
	}

	/// <summary>
	/// Bidirectional state for the selection rectangle.
	/// Reset this when pixels are removed externally.
	/// </summary>
	public static readonly StyledProperty<SelectionRectangleState?> SelectionRectangleStateProperty =
		AvaloniaProperty.Register<LedMapping, SelectionRectangleState?>(
			nameof(SelectionRectangleState));

	public SelectionRectangleState? SelectionRectangleState
	{
		get => GetValue(SelectionRectangleStateProperty);
		set => SetValue(SelectionRectangleStateProperty, value);
	}

	static LedMapping()
	{
		FocusableProperty.OverrideDefaultValue<LedMapping>(true);
		PointerMovedEvent.AddClassHandler<LedMapping>((x, e) => x.TrackPointerMove(x, e));
		PointerEnteredEvent.AddClassHandler<LedMapping>((x, e) => x.TrackPointerEntered(x, e));
		PointerExitedEvent.AddClassHandler<LedMapping>((x, e) => x.TrackPointerExited(x, e));
		PointerPressedEvent.AddClassHandler<LedMapping>((x, e) => x.TrackPointerPressed(x, e));
		PointerReleasedEvent.AddClassHandler<LedMapping>((x, e) => x.TrackPointerReleased(x, e));
		AffectsRender<LedMapping>(
			GridColumnsProperty,
			GridRowsProperty,
			ShowGridProperty,
			GridBrushProperty,
			LedBorderBrushProperty,
			LedWidthProperty);
	}

	public event EventHandler? EmptyCanvasClicked;
	public event EventHandler? LedPositionsDragCompleted;
	/// <summary>
	/// Raised when the canvas needs the host to resolve selection changes (replace/add/toggle).
	/// Host is responsible for updating pixel selection and resetting SelectionRectangleState.SelectedPixels.
	/// </summary>
	public event EventHandler<LedSelectionRequest>? LedSelectionRequested;
	private readonly IPointPositionManager _pointPositionManager;
	private readonly ILedSnappingService _snappingService;
	private readonly IKeyboardProvider _keyboardProvider;

	/// <summary>
	/// The position, snapping and keyboard helpers come from the app's Avalonia fabric.
	/// </summary>
	public LedMapping()
	{
		IRalbenorAvaloniaFabric fabric = AvaloniaServiceAccessor.RalbenorAvaloniaFabric;
		_pointPositionManager = fabric.CreatePointPositionManager();
		_snappingService = fabric.CreateLedSnappingService();
		_keyboardProvider = fabric.GetKeyboardProvider();
	}
	private Rect? _selectionRectangleOnClickBounds;
	private double _selectionRectangleOnClickAngle;
	private ResizeMode _selectionRectangleResizeMode = ResizeMode.None;
	private SnapState? _lockedSnapState;
	private (double x, double y) _previousPoint;
	private PointRelativePosition? _trackPointerPressedRelativePosition;
	private int _activePathHandleIndex = -1;

	// Path drag state: snapshot of the path controls when the drag started.
	private ArrangementPath? _initialArrangementPathOnDrag;
	private bool _isPointerOver;
	private bool _isDrawingMarqueeSelection;
	/// <summary>
	/// Modifiers held when the press landed on empty space; on a marquee release
	/// without a drag they decide whether the selection is cleared.
	/// </summary>
	private KeyModifiers _emptyPressModifiers;
	/// <summary>
	/// Whether the current marquee has already sent its first selection request,
	/// so later ticks report the continue phase.
	/// </summary>
	private bool _boxStarted;

	// Guards against re-entrancy while the selected points are being moved.
	private bool _isProcessingMove;
	/// <summary>
	/// Tolerance for treating a selection rectangle as degenerate (zero extent in
	/// pitch space). A rect whose shorter side falls below this collapses to a
	/// line/dot; resizing it would divide by ~0. Below this, resize keeps the
	/// scale at 1 instead of producing NaN/huge coordinates.
	/// </summary>
	private const double MinResizeExtent = 0.0001;
	private Cursor? _previousCursor = null;
	private Cursor? _currentCursor = null;
	private const StandardCursorType SelectionCursor = StandardCursorType.Cross;
	private LedPixelOverlay? _ledPixelOverlay;
	/// <summary>
	/// Technical perimeter-flow overlay shown when <see cref="ShowDataDirection"/> is enabled.
	/// </summary>
	private DataDirectionOverlay? _dataDirectionOverlay;
	private PreviewCompositionHost? _previewHost;

	private int _pixelCount = 0;
	private CancellationTokenSource? _updateViewCts;
	private bool _isUpdatingView;
	private readonly IDictionary<int, PointRelativePosition> _selectedPointsInitialPositions = new Dictionary<int, PointRelativePosition>();
	// Pixel buffer handed to the overlay; taken from PixelStore on every UpdateView.
	private LedPixelData[]? _pixels;
	private int _ledPointsToMoveCount;
	private readonly CompositeDisposable _subscriptionDisposables = [];

	private void ChangeScene(ISceneDescription? scene)
	{
		UpdateGlPoints();
		if (!PlayOpenGl)
		{
			PlayOpenGl = true;
		}
	}

	/// <summary>
	/// Refreshes the canvas while attached. Throttled to ~24 FPS so constant
	/// content updates can't peg the UI thread.
	/// </summary>
	private async Task UpdateViewAsync(CancellationToken cancellationToken)
	{
		try
		{
			var timingProvider = new RALBENOR.Data.TimingProvider();
			while (!cancellationToken.IsCancellationRequested)
			{
				// 43 ms between refreshes gives roughly 23 to 24 refreshes a second. The delay
				// continues off the UI thread, so the cancellation is checked again before
				// marshalling back.
				await timingProvider.DelayAsync(43).ConfigureAwait(false);
				if (cancellationToken.IsCancellationRequested)
				{
					break;
				}
				// Invoke blocks this loop until UpdateGlPoints has run on the UI thread, so
				// refreshes never queue up behind a busy dispatcher.
				Dispatcher.UIThread.Invoke(UpdateGlPoints, DispatcherPriority.Normal);
			}
		}
		catch (OperationCanceledException)
		{
			// Expected when canceled
		}
		catch (Exception e)
		{
			Log.Logger.Error(e.ToString());
		}
	}

	private void TrackPointerReleased(LedMapping sender, PointerEventArgs e)
	{
		CompletePointerInteraction();
		if (ReferenceEquals(e.Pointer.Captured, this))
		{
			e.Pointer.Capture(null);
		}
	}

	private void TrackPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
	{
		// If we had started a gesture and lost capture (e.g. modal opened, focus shift,
		// or an edit-mode mode change), apply the deferred edit so the gesture isn't
		// stuck client-side waiting for a release that will never come.
		if (_trackPointerPressedRelativePosition.HasValue)
		{
			CompletePointerInteraction();
		}
	}

	// Modified for point-based editing (no LED type filtering)
	private void CompletePointerInteraction()
	{
		// Restore the cursor first.
		RestoreCursor();
		// Any pixel can be selected (no type check needed)
		// If no drag occurred, apply the replace-selection that was deferred at press time.
		if (_pendingSelectionChange.HasValue)
		{
			var pendingIndex = _pendingSelectionChange.Value;
			// A deferred replace applies only to a click. Dragging a selected pixel keeps the
			// whole selection, so the selection can be moved as a group.
			if (!_hasDraggedSincePress)
			{
				RequestFixtureSelection(pendingIndex, PixelSelectMode.Replace);
				// Compute selection rectangle even for click-select
				ComputeSelectionRectangleFromSelectedPixels();
			}
		}

		var hasPathHandleActive = _activePathHandleIndex != -1;
		// A handle counts as dragged only after passing the threshold. A handle click without
		// movement still ends the handler's drag further down.
		var pathHandleDragged = _hasDraggedSincePress && hasPathHandleActive;

		// Use fixture count instead of points
		if (_hasDraggedSincePress && (_ledPointsToMoveCount > 0 || hasPathHandleActive))
		{
			// Finalize canvas-driven path transform
			PathDragHandler?.CompleteDrag();

			LedPositionsDragCompleted?.Invoke(this, EventArgs.Empty);
			ComputeSelectionRectangleFromSelectedPixels();
		}

		// Marquee click-without-drag (empty-space) clears the selection
		// and fires EmptyCanvasClicked. If a modifier was held, keep the existing selection.
		if (_isDrawingMarqueeSelection)
		{
			if (_hasDraggedSincePress)
			{
				ComputeSelectionRectangleFromSelectedPixels();
			}
			else
			{
				SetSelectionRectangle(null, 0);

				// On an empty click, the rectangle is always cleared. The selection itself is
				// cleared only if neither the Command key nor Shift was held.
				if (!RALBENOR.Avalonia.Utils.KeyboardUtility.CommandKeyPressed(_emptyPressModifiers) &&
				    !RALBENOR.Avalonia.Utils.KeyboardUtility.ShiftKeyPressed(_emptyPressModifiers))
				{
					LedSelectionRequested?.Invoke(this, new LedSelectionRequest(Array.Empty<PixelRef>(), PixelSelectMode.Replace, true, LedBoxPhase.None));
				}
				EmptyCanvasClicked?.Invoke(this, EventArgs.Empty);
			}
		}

		// Reset state
		_selectionRectangleResizeMode = ResizeMode.None;
		// All gesture state is reset here, so a capture loss and a release leave the control in
		// the same state.
		_trackPointerPressedRelativePosition = null;
		_previousPoint = (0, 0);
		_lockedSnapState = null;
		_pendingSelectionChange = null;
		_hasDraggedSincePress = false;
		_cumulativeDragDistance = 0;

		// A handle press without a drag still ends the handler's drag.
		if (hasPathHandleActive && !pathHandleDragged)
		{
			PathDragHandler?.CompleteDrag();
		}
		_activePathHandleIndex = -1;
		_isDrawingMarqueeSelection = false;
	}


	private void CalculateSnapPreview(PointRelativePosition unsnappedPosition, Point? currentMousePosition = null)
	{
		// Only resize modes should lock-snap. Move / None go to PreviewMoveSnap.
		switch (_selectionRectangleResizeMode)
		{
			case ResizeMode.None:
			case ResizeMode.Move:
				if (!IsSnapToGrid && !IsSnapPointsEnabled)
				{
					_lockedSnapState = null;
					return;
				}

				// Get canvas size for both methods
				var (canvasHeight, canvasWidth) = GetActualCanvasSize();
				var gridWidth = canvasWidth + 8;
				// The grid is 8 pixels larger than the canvas in each direction. For example, a
				// 400 canvas gives 408.
				var gridHeight = canvasHeight + 8;


				// If locked, check if we should release the lock
				if (_lockedSnapState is not null)
				{
					// While the pointer stays within the break radius, the earlier snap target is
					// kept, so small jitter does not switch targets.
					if (!ShouldReleaseSnapLock(unsnappedPosition, _lockedSnapState, canvasWidth, canvasHeight, currentMousePosition))
					{
						return; // Keep the locked preview, don't recalculate
					}
					// User moved far enough - release lock and recalculate
					_lockedSnapState = null;
				}

				// Calculate candidates
				if (IsSnapPointsEnabled && PixelStore is { } pixelStore && pixelStore.Count > 0)
				{
					var pixels = pixelStore.Pixels;
					var ledCount = pixelStore.Count;
					var ledWidth = LedWidth;
					var snapConfig = new PointSnapConfiguration
					{
						CanvasWidth = canvasWidth,
						CanvasHeight = canvasHeight,
						LedWidth = ledWidth
					};
					// With LedWidth 20 on a 400 canvas, the prefilter is 0.1 relative units in
					// each direction.
					var threshold = ledWidth * 2 / canvasWidth;
					var thresholdY = ledWidth * 2 / canvasHeight;
					PointRelativePosition? bestSnapPos = null;
					var minDistSq = double.MaxValue;
					for (var j = 0; j < ledCount; j++)
					{
						ref var pixel = ref pixels[j];
						// Selected pixels are the ones being dragged, so they are excluded as snap
						// targets.
						if (!pixel.IsVisible || pixel.IsSelected) continue;
						// Cheap screen-radius check before the full pixel-distance
						// calculation: candidates whose relative offset from the pointer
						// is clearly larger than the snap threshold can be skipped.
						var ddx = Math.Abs(pixel.X - unsnappedPosition.Horizontal);
						var ddy = Math.Abs(pixel.Y - unsnappedPosition.Vertical);
						if (ddx > threshold || ddy > thresholdY) continue;
						var pixelPos = new PointRelativePosition { Horizontal = pixel.X, Vertical = pixel.Y };
						var snappedPosOpt = _snappingService.CalculatePointSnapPosition(unsnappedPosition, pixelPos, snapConfig, isCurrentlySnapped: false);
						if (snappedPosOpt != null)
						{
							var snappedPos = snappedPosOpt.Value;
							var deltaX = snappedPos.Horizontal - unsnappedPosition.Horizontal;
							var deltaY = snappedPos.Vertical - unsnappedPosition.Vertical;
							var distSq = deltaX * deltaX + deltaY * deltaY;
							if (distSq < minDistSq)
							{
								minDistSq = distSq;
								bestSnapPos = snappedPosOpt;
							}
						}
					}

					// A point snap takes priority. The grid is tried only if no nearby pixel
					// produced a target.
					if (bestSnapPos != null)
					{
						_lockedSnapState = new SnapState { Type = SnapType.Point, SnapTarget = bestSnapPos.Value, OriginalMousePosition = currentMousePosition ?? new Point(0, 0), AnchorInitialPosition = GetAnchorInitialPosition() };
						return;
					}
				}

				if (IsSnapToGrid)
				{
					var gridConfig = new GridSnapConfiguration
					{
						GridColumns = (int)GridColumns,
						GridRows = (int)GridRows,
						CanvasWidth = canvasWidth,
						CanvasHeight = canvasHeight,
						GridWidth = gridWidth,
						GridHeight = gridHeight,
						LedWidth = LedWidth
					};
					var snappedPosOpt = _snappingService.CalculateGridSnapPosition(unsnappedPosition, gridConfig, isCurrentlySnapped: false);
					if (snappedPosOpt != null)
					{
						// Without a pointer position, the unsnapped relative position is converted
						// to canvas pixels and stored as the lock origin.
						_lockedSnapState = new SnapState { Type = SnapType.Grid, SnapTarget = snappedPosOpt.Value, OriginalMousePosition = currentMousePosition ?? new Point(_pointPositionManager.ToAbsolute(unsnappedPosition.Horizontal, 0, canvasWidth), _pointPositionManager.ToAbsolute(unsnappedPosition.Vertical, 0, canvasHeight)), AnchorInitialPosition = GetAnchorInitialPosition() };
						return;
					}

					// No snap candidate - clear any existing lock
					_lockedSnapState = null;
				}

				break;
			default:
				// Resize modes don't use lock-snap
				_lockedSnapState = null;
				break;
		}
	}

	/// <summary>
	/// Checks if the lock should be released based on mouse movement distance.
	/// Lock breaks only when mouse moves significantly beyond the snap radius.
	/// </summary>
	private bool ShouldReleaseSnapLock(PointRelativePosition currentUnsnappedPosition, SnapState lockedState, double canvasWidth, double canvasHeight, Point? currentMousePosition = null)
	{
		// Break radius is 1.5x snap radius (0.75 LED widths)
		var snapRadius = lockedState.Type == SnapType.Point
			? LedWidth * 0.75  // For PointSnapConfiguration: 0.75 LED widths
			: LedWidth * 0.75; // For GridSnapConfiguration: 0.75 LED widths

		// With LedWidth 20, the snap radius is 15 and the lock breaks once the pointer moves more
		// than 22.5 canvas pixels.
		var breakRadius = snapRadius * 1.5;

		// Check absolute mouse distance from original
		if (currentMousePosition is not { } mousePos)
		{
			return false;
		}
		var dx = mousePos.X - lockedState.OriginalMousePosition.X;
		var dy = mousePos.Y - lockedState.OriginalMousePosition.Y;
		var distanceFromMouseOrigin = Math.Sqrt(dx * dx + dy * dy);

		return distanceFromMouseOrigin > breakRadius;
	}



	/// <summary>
	/// Gets the initial position of the selected pixel closest to the tracked pointer press point.
	/// This is used as the anchor point for snap positioning.
	/// </summary>
	private PointRelativePosition GetAnchorInitialPosition()
	{
		if (_trackPointerPressedRelativePosition == null || _selectedPointsInitialPositions.Count == 0)
		{
			// With no press or no selection, the anchor defaults to (0, 0).
			return default;
		}

		var pressedPosition = _trackPointerPressedRelativePosition.Value;
		var closestDistance = double.MaxValue;
		PointRelativePosition closestPosition = default;

		foreach (var (_, initialPos) in _selectedPointsInitialPositions)
		{
			var dx = initialPos.Horizontal - pressedPosition.Horizontal;
			var dy = initialPos.Vertical - pressedPosition.Vertical;
			var distance = dx * dx + dy * dy;
			if (distance < closestDistance)
			{
				closestDistance = distance;
				closestPosition = initialPos;
			}
		}

		return closestPosition;
	}

	/// <summary>
	/// True while an interactive move/rotate/resize/draw is active. Used to suspend
	/// layer invalidations that would overwrite the point-driven render during
	/// continuous drag updates.
	/// </summary>
	private bool IsManualOperationInProgress =>
		_ledPointsToMoveCount > 0
		|| _selectionRectangleResizeMode != ResizeMode.None
		|| (_isPointerOver && _hasDraggedSincePress);

	private void TrackPointerEntered(LedMapping sender, PointerEventArgs e)
	{
		_isPointerOver = true;
	}

	private void TrackPointerExited(LedMapping sender, PointerEventArgs e)
	{
		_isPointerOver = false;
	}

	private void TrackPointerPressed(LedMapping sender, PointerEventArgs e)
	{
		var point = e.GetCurrentPoint(this);
		if (!BeginGesture(point.Position, e.KeyModifiers))
		{
			return;
		}
		if (point.Properties.IsLeftButtonPressed)
		{
			e.Pointer.Capture(this);
		}
		e.Handled = true;
	}

	// Transport-agnostic start of a canvas gesture: focus, arm pending edits, classify what
	// was grabbed, and if editing is allowed snapshot the untouched state so the gesture
	// yields a single transaction. Callable by tests without synthesizing Avalonia events.
	private bool BeginGesture(Point currentPosition, KeyModifiers modifiers)
	{
		// The gesture state is reset first, so a press after an interrupted gesture starts clean.
		Focus();
		_hasDraggedSincePress = false; // Reset drag tracking
		_cumulativeDragDistance = 0;  // Reset accumulated drag distance
		_pendingSelectionChange = null; // Reset deferred selection
		// Check if clicked on overlay (not individual LED elements since they're pointer-transparent)
		if (_ledPixelOverlay is not null)
		{
			// Check if clicking on an existing fixture origin handle
			_activePathHandleIndex = IsChangeLocked
				? -1
				: GetPathHandleAtPosition(currentPosition);
			// If clicking on origin handle, start drag or set cursor
			if (_activePathHandleIndex != -1)
			{
				ChangeCursor(StandardCursorType.Hand);
				return true;
			}

			var relativePoint = GetRelativePoint(currentPosition);
			_trackPointerPressedRelativePosition = relativePoint;
			var pressedPixelIndex = GetPixelAtPosition(currentPosition);
			var hasPointsUnderPointer = pressedPixelIndex >= 0;
			_selectionRectangleResizeMode = GetResizeMode(currentPosition, hasPointsUnderPointer);

			if (_selectionRectangleResizeMode == ResizeMode.None)
			{
				if (hasPointsUnderPointer)
				{
					// Click-vs-drag: Shift/Cmd click toggles the pixel. A plain click on a
					// selected pixel defers the replace to pointer-release so a drag can
					// move the selection; a plain click on an unselected pixel selects it
					// immediately.
					var hitPixels = PixelStore;
					var isMultiSelectGesture =
						RALBENOR.Avalonia.Utils.KeyboardUtility.CommandKeyPressed(modifiers)
						|| RALBENOR.Avalonia.Utils.KeyboardUtility.ShiftKeyPressed(modifiers);

					if (isMultiSelectGesture)
					{
						RequestFixtureSelection(pressedPixelIndex, PixelSelectMode.Toggle);
						ComputeSelectionRectangleFromSelectedPixels();
					}
					else if (hitPixels is not null && hitPixels.Pixels[pressedPixelIndex].IsSelected)
					{
						// Clicking on an already-selected pixel could be the start of a
						// drag — defer replacement until pointer-up.
						_pendingSelectionChange = pressedPixelIndex;
						// Keep current SelectedPixels and rect for now
					}
					else
					{
						RequestFixtureSelection(pressedPixelIndex, PixelSelectMode.Replace);
						ComputeSelectionRectangleFromSelectedPixels();
					}
					// A press on any pixel becomes a Move, even after a toggle or replace, so a
					// following drag moves the resulting selection.
					_selectionRectangleResizeMode = ResizeMode.Move;
				}
				else
				{
					// Start marquee selection only — don't clear selection until mouse release
					// (dragging a new selection rectangle doesn't touch SelectedPixels).
					// Capture the modifier state so a net-zero marquee release can still
					// apply the click (a plain empty-click clears).
					_emptyPressModifiers = modifiers;
					_boxStarted = false;
					// Clearing first resets the rotation and other state before the zero-sized
					// marquee is set.
					SetSelectionRectangle(null, 0);
					_isDrawingMarqueeSelection = true;
					// Initialize marquee rect at current pointer position to avoid
					// inheriting stale geometry from previous selection
					var pressedPoint = _pointPositionManager.ToAvaloniaPoint(relativePoint);
					var emptySize = new Size(0, 0);
					var emptyRect = new Rect(pressedPoint, emptySize);
					SetSelectionRectangle(emptyRect, 0, SelectionRectangleKind.Marquee);
				}
			}

			// Capture initial selection geometry for delta calculations during drag / detect rotation
			_selectionRectangleOnClickBounds = SelectionRectangleState?.BoundsRelative;
			_selectionRectangleOnClickAngle = SelectionRectangleState?.RotationAngle ?? 0;

			// Path dragging is handled via IPathDragHandler — no fixture snapshots needed.
			SetLedPointsToMove();
			// If change is locked, disable dragging of selected LED points
			if (IsChangeLocked)
			{
				_selectionRectangleResizeMode = ResizeMode.None;
				_selectedPointsInitialPositions.Clear();
				_ledPointsToMoveCount = 0;
			}

			return true;
		}

		return false;
	}

	// Point-based chase editing - track points individually
	private void SetLedPointsToMove()
	{
		_selectedPointsInitialPositions.Clear();
		_ledPointsToMoveCount = 0;
		_initialArrangementPathOnDrag = CurrentArrangementPath;

		// PixelStore holds pixels for all fixtures.
		var store = PixelStore;
		if (store is null || store.Count == 0)
		{
			return;
		}
		var pixels = store.Pixels;
		var pixelCount = store.Count;
		for (var i = 0; i < pixelCount; i++)
		{
			if (pixels[i].IsSelected)
			{
				_selectedPointsInitialPositions[i] = new PointRelativePosition
				{
					Horizontal = pixels[i].X,
					Vertical = pixels[i].Y
				};
				_ledPointsToMoveCount++;
			}
		}
	}

	// Hit-tests the selection rectangle; a marquee rect offers no handles.
	private ResizeMode GetResizeMode(Point canvasPosition, bool hasPointsUnderPointer)
	{
		var state = SelectionRectangleState;
		var (width, height) = GetActualCanvasSize();

		if (state is null ||
			!SelectionRectangleGeometry.TryCreate(
				state.Kind == SelectionRectangleKind.Selection ? state.BoundsRelative : default(Rect?),
				state.RotationAngle,
				new Size(height, width),
				LedCanvasSpace.GetLedSize(LedWidth),
				out var geometry))
		{
			return ResizeMode.None;
		}

		return geometry.HitTest(canvasPosition, hasPointsUnderPointer);
	}


	/// <summary>
	/// Detects if the pointer is over a path control point or the path centre handle.
	/// </summary>
	/// <param name="absolutePosition">Pointer position in absolute canvas coordinates.</param>
	/// <returns>Index of the control point (≥0), -2 for the centre handle, or -1 if not over any handle.</returns>
	private int GetPathHandleAtPosition(Point absolutePosition)
	{
		var path = CurrentArrangementPath;
		if (path is null)
		{
			return -1;
		}

		var (canvasHeight, canvasWidth) = GetActualCanvasSize();
		if (canvasHeight <= 0 || canvasWidth <= 0)
		{
			return -1;
		}

		for (var i = 0; i < path.ControlPoints.Count; i++)
		{
			// Match the visual position: line transform, then ToCanvas, then scale to the canvas.
			var (lx, ly) = (path.ControlPoints[i].X, path.ControlPoints[i].Y);
			// Only Line paths with at least two points are transformed. Other paths map their
			// control points directly through ToCanvas.
			if (path.Type == PathType.Line && path.ControlPoints.Count >= 2)
			{
				// Line: apply LineSpacing + rotation transform to match visual position.
				// Handles are always in UnitSquare (undivided) space.
				(lx, ly) = TransformLinePoint(path, lx, ly);
			}
			var canvasPt = path.ToCanvas(new Point(lx, ly));
			var (absX, absY) = (canvasPt.X * canvasWidth, canvasPt.Y * canvasHeight);

			var dist = Math.Sqrt(Math.Pow(absolutePosition.X - absX, 2) + Math.Pow(absolutePosition.Y - absY, 2));
			if (dist <= PathHandleHitRadius)
			{
				return i;
			}
		}

		// Check centre handle — allows dragging the path center.
		var handleX = path.Transform.CenterX * canvasWidth;
		var handleY = path.Transform.CenterY * canvasHeight;
		var distToCenter = Math.Sqrt(Math.Pow(absolutePosition.X - handleX, 2) + Math.Pow(absolutePosition.Y - handleY, 2));
		if (distToCenter <= PathHandleHitRadius)
		{
			return -2;
		}

		return -1;
	}

	private static (double, double) RotatePointAroundCenter(double x, double y, double cx, double cy, double angleDegrees)
	{
		var radians = angleDegrees * (Math.PI / 180.0);
		var cos = Math.Cos(radians);
		var sin = Math.Sin(radians);

		var dx = x - cx;
		var dy = y - cy;

		return (dx * cos - dy * sin + cx, dx * sin + dy * cos + cy);
	}

	/// <summary>
	/// Applies LineSpacing and Transform rotation to a UnitSquare control point.
	/// Handles live in undivided UnitSquare space; this matches the visual pipeline.
	/// </summary>
	private static (double x, double y) TransformLinePoint(ArrangementPath path, double px, double py)
	{
		var pts = path.ControlPoints;
		var midX = (pts[0].X + pts[1].X) / 2.0;
		var midY = (pts[0].Y + pts[1].Y) / 2.0;

		// Apply LineSpacing
		var localX = (px - midX) * path.LineSpacing;
		var localY = (py - midY) * path.LineSpacing;

		// Apply rotation
		var angleRad = path.Transform.Rotation;
		// A rotation below 0.001 degrees is treated as none, which avoids trigonometry for the
		// unrotated case.
		if (Math.Abs(angleRad) > 0.001)
		{
			var angle = angleRad * (Math.PI / 180.0);
			var cos = Math.Cos(angle);
			var sin = Math.Sin(angle);
			(localX, localY) = (localX * cos - localY * sin + midX, localX * sin + localY * cos + midY);
		}
		else
		{
			localX += midX;
			localY += midY;
		}

		return (localX, localY);
	}

	/// <summary>
	/// Inverse of TransformLinePoint — converts absolute canvas space back to UnitSquare space.
	/// Used to convert mouse drag deltas into movements of UnitSquare handles.
	/// </summary>
	private static (double x, double y) InverseTransformLinePoint(ArrangementPath path, double px, double py)
	{
		var pts = path.ControlPoints;
		var midX = (pts[0].X + pts[1].X) / 2.0;
		var midY = (pts[0].Y + pts[1].Y) / 2.0;

		var dx = px - midX;
		var dy = py - midY;

		// Inverse rotation
		var angleRad = path.Transform.Rotation;
		if (Math.Abs(angleRad) > 0.001)
		{
			var angle = -angleRad * (Math.PI / 180.0);
			var cos = Math.Cos(angle);
			var sin = Math.Sin(angle);
			var rotDx = dx * cos - dy * sin;
			var rotDy = dx * sin + dy * cos;
			dx = rotDx;
			dy = rotDy;
		}

		// Inverse LineSpacing
		var ls = path.LineSpacing;
		// A line spacing below MinResizeExtent is not divided out, which avoids infinite
		// coordinates.
		if (Math.Abs(ls) > MinResizeExtent)
		{
			dx /= ls;
			dy /= ls;
		}

		return (midX + dx, midY + dy);
	}

	private void TrackPointerMove(LedMapping sender, PointerEventArgs e)
	{
		var point = e.GetCurrentPoint(this);
		ContinueGesture(point.Position, point.Properties.IsLeftButtonPressed, e.KeyModifiers);
		e.Handled = true;
	}

	// Transport-agnostic motion step: hover cursor when up, constrained gesture handling
	// when down.
	private void ContinueGesture(Point currentPosition, bool isLeftButtonPressed, KeyModifiers modifiers)
	{
		// A move event that arrives while MoveSelectedPoints is running is dropped rather than
		// nested, so pixel positions are not written twice in one step.
		if (_isProcessingMove)
		{
			return; // Skip reentrant move events during processing
		}

		_isPointerOver = true;

		// Check if over overlay for hit testing
		if (_ledPixelOverlay is not null)
		{
			CheckIsPointerOver(currentPosition);
			var (canvasHeight, canvasWidth) = GetActualCanvasSize();
			// Use PointerPoint for accurate relative position
			var newX = currentPosition.X / canvasWidth;
			var newY = currentPosition.Y / canvasHeight;
			var previous = _previousPoint;
			_previousPoint = (newX, newY);
			var moveDifferenceX = newX;
			var moveDifferenceY = newY;

			// On the first move after a reset, _previousPoint is (0, 0), so the raw position
			// stands in for the delta. A pointer at exactly the origin is treated the same way.
			if (previous.x != 0 || previous.y != 0)
			{
				moveDifferenceX -= previous.x;
				moveDifferenceY -= previous.y;
			}

			var currentPoint = GetRelativePoint(currentPosition);
			var difference = GetMoveDifference(currentPoint);
			// Once a press position exists, the offset from the press replaces the frame-to-frame
			// delta. The drag threshold then accumulates press-relative offsets on every move, so
			// it is passed quickly.
			if (difference.Horizontal != 0 || difference.Vertical != 0)
			{
				moveDifferenceX = difference.Horizontal;
				moveDifferenceY = difference.Vertical;
			}

			if (isLeftButtonPressed)
			{
				// Path handle drag — dispatch to the path drag handler.
				if (_activePathHandleIndex != -1)
				{
					// Below DragThreshold (0.5% of the canvas), a press on a handle counts as a
					// click. The handler receives no updates until the threshold is crossed.
					_cumulativeDragDistance += Math.Abs(moveDifferenceX) + Math.Abs(moveDifferenceY);
					if (_cumulativeDragDistance > DragThreshold)
					{
						_hasDraggedSincePress = true;
					}

					var handler = PathDragHandler;
					if (handler is not null && _hasDraggedSincePress)
					{
						// Convert absolute position to relative coordinates for fixture positioning
						var relX = Math.Clamp(currentPosition.X / canvasWidth, 0, 1);
						var relY = Math.Clamp(currentPosition.Y / canvasHeight, 0, 1);

						if (_activePathHandleIndex == -2)
						{
							// Centre handle: move the whole path center without touching control points.
							handler.UpdateCenter(relX, relY);
						}
						else
						{
							// Convert canvas position to UnitSquare space for Line paths.
							// Line handles live in UnitSquare (undivided) space, so convert the
							// mouse position back through the inverse transform.
							var pathIsValid = true;
							var path = CurrentArrangementPath;
							if (path is not null && path.Type == PathType.Line && path.ControlPoints is { Count: >= 2 })
							{
								// If the point cannot be mapped into layout space, the
								// control-point update is skipped for this move, but the view is
								// still refreshed.
								pathIsValid = path.TryToLayout(new Point(relX, relY), out var visualCanvasPt);
								(relX, relY) = InverseTransformLinePoint(path, visualCanvasPt.X, visualCanvasPt.Y);
							}

							if (pathIsValid)
							{
								handler.UpdateControlPoint(_activePathHandleIndex, relX, relY);
							}
						}
					}

					// The early return skips the shared UpdateView at the end of the method, so
					// each handle move refreshes exactly once.
					UpdateView();
					return;
				}
			else
				{
					SetCursor();
					// Guard against null _trackPointerPressedRelativePosition
					if (IsResizing() && SelectionRectangleState?.BoundsRelative is { } && _trackPointerPressedRelativePosition.HasValue)
					{
						_cumulativeDragDistance += Math.Abs(moveDifferenceX) + Math.Abs(moveDifferenceY);
						if (_cumulativeDragDistance > DragThreshold)
						{
							_hasDraggedSincePress = true;
						}
						TrackSelectionRectangle(currentPoint);
						// TrackSelectionRectangle does not change the resize mode, so this check
						// repeats the outer condition. Pixels are scaled only after the rectangle
						// has been updated.
						if (IsResizing())
						{
							ResizePointsInTheSelectionRectangle();
						}
					}
					else
					{
						_cumulativeDragDistance += Math.Abs(moveDifferenceX) + Math.Abs(moveDifferenceY);
						if (_cumulativeDragDistance > DragThreshold)
						{
							_hasDraggedSincePress = true;
						}
						// Pixels move only after the threshold is crossed and never while a
						// marquee is being drawn. A click on a pixel therefore leaves its position
						// unchanged.
						if (_ledPointsToMoveCount > 0 && !_isDrawingMarqueeSelection && _hasDraggedSincePress)
						{
							MoveSelectedPoints(currentPosition);
						}

						if (_isDrawingMarqueeSelection ||
							_selectionRectangleResizeMode == ResizeMode.Move ||
							_selectionRectangleResizeMode == ResizeMode.Rotate)
						{
							TrackSelectionRectangle(currentPoint);
						}
					}
				}

			}
			else
			{
				// Cmd/Shift disable cursor handle feedback.
				if (!RALBENOR.Avalonia.Utils.KeyboardUtility.CommandKeyPressed(modifiers)
					&& !RALBENOR.Avalonia.Utils.KeyboardUtility.ShiftKeyPressed(modifiers))
				{
					// Check if hovering over origin handle
					if (GetPathHandleAtPosition(currentPosition) != -1)
					{
						ChangeCursor(StandardCursorType.Hand);
					}
					else
					{
						var resizeMode = GetResizeMode(currentPosition, false);
						SetCursor(resizeMode);
					}
					// Hovering with the button up resets the move count. A stale count would
					// otherwise keep IsManualOperationInProgress true and suppress refreshes.
					_ledPointsToMoveCount = 0;
				}
			}

		}

		UpdateView();
	}

	/// <summary>
	/// The pointer counts as over the editor while it is inside the canvas.
	/// </summary>
	private void CheckIsPointerOver(Point position)
	{
		var (width, height) = GetActualCanvasSize();
		_isPointerOver = new Rect(0, 0, width, height).Contains(position);
	}

	private void SetCursor()
	{
		var resizeMode = _selectionRectangleResizeMode;
		SetCursor(resizeMode);
	}

	private void SetCursor(ResizeMode resizeMode)
	{
		if (resizeMode == ResizeMode.BottomLeft)
		{
			ChangeCursor(StandardCursorType.BottomLeftCorner);
		}
		else if (resizeMode == ResizeMode.TopLeft)
		{
			ChangeCursor(StandardCursorType.TopLeftCorner);
		}
		else if (resizeMode == ResizeMode.TopRight)
		{
			ChangeCursor(StandardCursorType.TopRightCorner);
		}
		else if (resizeMode == ResizeMode.BottomRight)
		{
			ChangeCursor(StandardCursorType.BottomRightCorner);
		}
		else if (resizeMode == ResizeMode.Rotate)
		{
			ChangeCursor(StandardCursorType.Hand);
		}
		else
		{
			RestoreCursor();
		}
	}

	private bool IsResizing()
	{
		var resizeMode = _selectionRectangleResizeMode;
		return resizeMode == ResizeMode.BottomLeft ||
			   resizeMode == ResizeMode.TopLeft ||
			   resizeMode == ResizeMode.TopRight ||
			   resizeMode == ResizeMode.BottomRight;
	}

	private PointRelativePosition GetMoveDifference(PointRelativePosition targetPosition)
	{
		var difference = new PointRelativePosition();
		if (_trackPointerPressedRelativePosition.HasValue)
		{
			var initialPressedPosition = _trackPointerPressedRelativePosition.Value;
			difference.Horizontal = initialPressedPosition.Horizontal - targetPosition.Horizontal;
			difference.Vertical = initialPressedPosition.Vertical - targetPosition.Vertical;
		}
		return difference;
	}

	/// <summary>
	/// Moves the selected points by the pointer delta since the press, using the
	/// locked snap target when one is present, then re-checks snapping. Contains a
	/// reentrancy guard to prevent recursive invocation.
	/// </summary>
	/// <param name="currentMousePosition">The absolute canvas pointer coordinates.</param>
	private void MoveSelectedPoints(Point currentMousePosition)
	{
		if (_isProcessingMove)
		{
			return; // Skip reentrant calls
		}

		_isProcessingMove = true;
		try
		{
			// Nothing to move without a store or selected points
			if (PixelStore is null || _ledPointsToMoveCount == 0)
			{
				return;
			}

			var moveX = 0.0;
			var moveY = 0.0;
			if (_trackPointerPressedRelativePosition is { } pressedPos)
			{
				var currentPos = GetRelativePoint(currentMousePosition);
				moveX = currentPos.Horizontal - pressedPos.Horizontal;
				moveY = currentPos.Vertical - pressedPos.Vertical;
			}

			// If a snap is locked, move so the anchor point lands on the snap target
			if (_lockedSnapState is { } snapState)
			{
				var anchorInitial = snapState.AnchorInitialPosition;
				var snapTarget = snapState.SnapTarget;
				// With a snap locked, the pointer offset is discarded. The selection is translated
				// so that the anchor pixel lands exactly on the target, regardless of small
				// pointer jitter.
				moveX = snapTarget.Horizontal - anchorInitial.Horizontal;
				moveY = snapTarget.Vertical - anchorInitial.Vertical;
			}

			// The translation is applied to the initial positions captured at press time, not to
			// the current ones. Repeated moves therefore never accumulate rounding error.
			TransformSelectedPoints(Matrix.CreateTranslation(moveX, moveY));

			// Re-check for snaps during drag
			if (_trackPointerPressedRelativePosition.HasValue)
			{
				var currentPos = GetRelativePoint(currentMousePosition);
				var tempPosition = new PointRelativePosition
				{
					Horizontal = currentPos.Horizontal,
					Vertical = currentPos.Vertical
				};
				// The snap is re-evaluated after moving, so the lock found here takes effect on
				// the next move event, not on this one.
				CalculateSnapPreview(tempPosition, currentMousePosition);
			}
		}
		finally
		{
			_isProcessingMove = false;
		}
	}

	// delta = current pointer position - press position.
	private Rect MoveSelectionRectangle()
	{
		// Guard against null state during drag-cancel or selection-clear
		if (_selectionRectangleOnClickBounds is not { } initialBounds)
		{
			return SelectionRectangleState?.BoundsRelative ?? default;
		}
		if (_trackPointerPressedRelativePosition is not { } startPos)
		{
			return initialBounds;
		}
		// _previousPoint holds the pointer divided by the canvas size, which is the same scale as
		// the relative press position. For example, a press at 0.2 and a pointer at 0.3 move the
		// bounds by 0.1.
		var (posX, posY) = _previousPoint;
		var deltaX = posX - startPos.Horizontal;
		var deltaY = posY - startPos.Vertical;
		return new Rect(
			initialBounds.X + deltaX,
			initialBounds.Y + deltaY,
			initialBounds.Width,
			initialBounds.Height);
	}

	/// <summary>
	/// Rotates the selected points around the given centre, correcting for the
	/// canvas aspect ratio.
	/// </summary>
	private void RotateSelectedPoints(double angleInDegrees, PointRelativePosition center)
	{
		if (PixelStore is null || _ledPointsToMoveCount == 0)
		{
			return;
		}
		// X is scaled by the aspect ratio before rotating and scaled back afterward, so the
		// rotation is circular on screen rather than in stretched relative units.
		var aspectRatio = GetAspectRatio();
		// Rotate by working with actual pixel coordinates
		// angleInDegrees is CW positive
		TransformSelectedPoints(
			Matrix.CreateTranslation(-center.Horizontal, -center.Vertical) *
			Matrix.CreateScale(aspectRatio, 1) * // Scale X-axis by aspectRatio
			Matrix.CreateRotation(angleInDegrees * Math.PI / 180) * // Rotate
			Matrix.CreateScale(1 / aspectRatio, 1) * // Scale X-axis back by 1/aspectRatio
			Matrix.CreateTranslation(center.Horizontal, center.Vertical)
		);
	}

	private double GetAspectRatio()
	{
		var (width, height) = GetActualCanvasSize();
		return _pointPositionManager.GetAspectRatio(height, width);
	}

	/// <summary>
	/// Whether point snapping is active for the current interaction: the
	/// IsSnapPoints setting, inverted while Alt is held.
	/// </summary>
	private bool IsSnapPointsEnabled => _keyboardProvider.AltKeyPressed ^ IsSnapPoints;

	/// <summary>
	/// Resizes selected pixels based on selection rectangle changes.
	/// Calculates the scaling ratio between original and current rectangle, then transforms selected pixels.
	/// A degenerate original side keeps a scale of 1 on that axis.
	/// </summary>
	private void ResizePointsInTheSelectionRectangle()
	{
		if (PixelStore is null || _ledPointsToMoveCount == 0)
		{
			return;
		}

		// Both the current and the original rect are needed.
		if (SelectionRectangleState?.BoundsRelative is not { } currentRect ||
			_selectionRectangleOnClickBounds is not { } originalRect)
		{
			return;
		}

		// The rectangle and pixels are scaled by the same ratio. For example, an original width of
		// 0.2 dragged to 0.3 gives a horizontal scale of 1.5. A side below MinResizeExtent keeps a
		// scale of 1.
		var aspectRatio = originalRect.Width < MinResizeExtent
			? 1.0
			: currentRect.Width / originalRect.Width;
		var defaultRatioY = originalRect.Height < MinResizeExtent
			? 1.0
			: currentRect.Height / originalRect.Height;

		// Scale relative to the original rect, then move onto the current one
		TransformSelectedPoints(
			Matrix.CreateTranslation(-originalRect.X, -originalRect.Y) *
			Matrix.CreateScale(aspectRatio, defaultRatioY)  *
			Matrix.CreateTranslation(currentRect.X, currentRect.Y)
		);
	}

	// PixelStore-aware: transforms selected pixels directly through the matrix,
	// clamping to the canvas instead of rejecting pixels that fall outside it.
	private void TransformSelectedPoints(Matrix sinceDragStart)
	{
		var store = PixelStore;
		if (store is null)
		{
			return;
		}
		var pixels = store.Pixels;
		foreach (var (index, initialPos) in _selectedPointsInitialPositions)
		{
			// Locked pixels keep their position while the rest of the selection moves.
			if (pixels[index].IsLocked)
				continue;
			var actualPos = sinceDragStart.Transform(new Point(initialPos.Horizontal, initialPos.Vertical));
			// Coordinates are clamped to [0, 1], so a pixel dragged past an edge stops at the edge
			// instead of being rejected. Its offset from the rest of the selection changes.
			pixels[index].X = (float)Math.Clamp(actualPos.X, 0, 1);
			pixels[index].Y = (float)Math.Clamp(actualPos.Y, 0, 1);
		}
		InvalidateDataDirectionOverlay();
		// The path is transformed only if a path existed at the start of the drag. The same matrix
		// is applied, so the path follows the pixels.
		if (_initialArrangementPathOnDrag is not null)
		{
			PathDragHandler?.TransformPath(sinceDragStart);
		}
	}

	private void ChangeCursor(StandardCursorType cursor)
	{
		// Skip creating a new cursor while the one set last is still shown.
		if (Cursor is null || !ReferenceEquals(Cursor, _currentCursor))
		{
			_previousCursor = Cursor;
			var newCursor = new Cursor(cursor);
			_currentCursor = newCursor;
			Cursor = newCursor;
		}
	}

	private void RestoreCursor()
	{
		Cursor = _previousCursor;
	}

	/// <summary>
	/// Bidirectional update: writes new bounds and rotation to the shared state.
	/// Pass null relativeNewRect to clear the selection rectangle.
	/// </summary>
	private void SetSelectionRectangle(Rect? relativeNewRect, double angleInDegrees, SelectionRectangleKind kind = SelectionRectangleKind.Selection)
	{
		var state = SelectionRectangleState;
		if (state is null)
		{
			// With no shared state attached, both setting and clearing the rectangle are silently
			// ignored.
			return;
		}
		if (relativeNewRect is { } newBounds)
		{
			state.BoundsRelative = newBounds;
			state.RotationAngle = angleInDegrees;
			state.Kind = kind;
		}
		else
		{
			// Use Clear() to properly handle property change notifications.
			state.Clear();
		}
	}

	// May call SetSelectionRectangle with null to clear state
	// (single path for both clear and set).
	private void TrackSelectionRectangle(PointRelativePosition relativeCurrentPoint)
	{
		var state = SelectionRectangleState;
		if (state?.BoundsRelative is not { } currentRect)
		{
			return;
		}

		// Keep cursor as Cross while tracking the rectangle
		ChangeCursor(SelectionCursor);

		// Compute the new relative rect. A marquee (ResizeMode.None) grows from its
		// start corner and may have a negative size until it is normalized.
		Rect newRect;
		var angle = state.RotationAngle;
		switch (_selectionRectangleResizeMode)
		{
			case ResizeMode.None:
				// A marquee keeps its start corner. Dragging up or left gives a negative width or
				// height, which SelectPixelsInMarquee normalizes.
				var dx = relativeCurrentPoint.Horizontal - currentRect.X;
				var dy = relativeCurrentPoint.Vertical - currentRect.Y;
				var newSize = new Size(dx, dy);
				newRect = new Rect(currentRect.Position, newSize);
				break;
			case ResizeMode.Rotate:
			{
				// Rotate around rect center. Angle is CW positive.
				newRect = currentRect;
				if (_trackPointerPressedRelativePosition is { } rotPos)
				{
					var prevPos = rotPos;
					var currentPos = relativeCurrentPoint;
					var center = _pointPositionManager.ToPointRelativePosition(newRect.Center);
					// The angle is measured between the press point and the current point around
					// the centre of the rectangle. It is applied to the initial pixel positions,
					// then added to the click-time angle for the displayed rectangle.
					angle = _pointPositionManager.GetAngleInDegrees(prevPos, currentPos, center);
					RotateSelectedPoints(angle, center);
					angle += _selectionRectangleOnClickAngle;
				}
				break;
			}
			case ResizeMode.Move:
				newRect = MoveSelectionRectangle();
				angle = state.RotationAngle; // Move doesn't rotate the rect itself
				break;
			default:
				var absolutePoint = _pointPositionManager.ToAvaloniaPoint(relativeCurrentPoint);
				newRect = _pointPositionManager.ResizeRotatedRect(currentRect, _selectionRectangleResizeMode, absolutePoint);
				break;
		}

		// The rectangle kind follows the resize mode. Only a marquee (mode None) is stored as
		// Marquee, which GetResizeMode treats as having no handles.
		SetSelectionRectangle(newRect, angle, _selectionRectangleResizeMode == ResizeMode.None ? SelectionRectangleKind.Marquee : SelectionRectangleKind.Selection);

		// Only a marquee drag selects the pixels inside the rectangle
		if (_isDrawingMarqueeSelection)
		{
			SelectPixelsInMarquee(newRect);
		}
	}

	private void SelectPixelsInMarquee(Rect marqueeRect)
	{
		// Guard: pixel array may be null if view not yet initialized
		if (PixelStore is not { } pixelStore || pixelStore.Count == 0)
		{
			return;
		}

		// A marquee dragged up or left has a negative size; normalize it first.
		var normalizedRect = SelectionRectangleGeometry.NormalizeRect(marqueeRect);

		var (canvasHeight, canvasWidth) = GetActualCanvasSize();

		// Half an LED in relative canvas units, used to pad each fixture's bounds
		var ledWidthPitch = LedCanvasSpace.GetLedSize(LedWidth) / 2;
		// This is half an LED in relative units, used to pad each fixture's bounds. It is zero if
		// the canvas has no size.
		var gridUnitX = canvasWidth > 0 ? ledWidthPitch / canvasWidth : 0;
		var gridUnitY = canvasHeight > 0 ? ledWidthPitch / canvasHeight : 0;

		// Collect the pixels inside the marquee per fixture, with padded bounds and
		// the order in which each fixture was first met.
		var fixtureMap = new Dictionary<Guid, (List<PixelRef> pixelKeys, double minX, double minY, double maxX, double maxY, int originalOrder)>();
		var pixels = pixelStore.Pixels;

		for (var i = 0; i < pixelStore.Count; i++)
		{
			ref var pixel = ref pixels[i];
			if (!pixel.IsVisible || !normalizedRect.Contains(new Point(pixel.X, pixel.Y)))
				continue;

			if (!fixtureMap.TryGetValue(pixel.FixtureId, out var entry))
			{
				// First pixel of a new fixture — assign natural overlay order.
				entry = (new List<PixelRef>(), pixel.X - gridUnitX, pixel.Y - gridUnitY, pixel.X + gridUnitX, pixel.Y + gridUnitY, fixtureMap.Count);
			}
			else
			{
				// Extend bounding box — originalOrder stays from the first encounter.
				entry.minX = Math.Min(entry.minX, pixel.X - gridUnitX);
				entry.minY = Math.Min(entry.minY, pixel.Y - gridUnitY);
				entry.maxX = Math.Max(entry.maxX, pixel.X + gridUnitX);
				entry.maxY = Math.Max(entry.maxY, pixel.Y + gridUnitY);
			}
			entry.pixelKeys.Add(new PixelRef(pixel.FixtureId, pixel.ChannelOffset));
			// The tuple is a value type, so the updated copy must be written back to the
			// dictionary.
			fixtureMap[pixel.FixtureId] = entry;
		}

		var drawnItems = fixtureMap.Values
			.Select(f => new ReadingOrder.Drawn<List<PixelRef>>(f.pixelKeys, f.minX, f.minY, f.maxX, f.maxY, f.originalOrder))
			.ToList();

		// The tolerance is half a canvas pixel in relative units. For example, on a 500-pixel
		// canvas it is 0.001.
		var halfChannelY = canvasWidth > 0 ? (0.5 / canvasWidth) : 0;

		// Order the fixtures in reading order, then flatten their pixels.
		var pixelRefs = ReadingOrder.Of(drawnItems, halfChannelY).SelectMany(p => p).ToList();

		// The first request of a marquee starts the box phase; later ones continue it.
		var boxPhase = _boxStarted ? LedBoxPhase.Continue : LedBoxPhase.Start;
		_boxStarted = true;
		LedSelectionRequested?.Invoke(this, new LedSelectionRequest(
			pixelRefs,
			PixelSelectMode.Add,
			false,
			boxPhase));
	}

	private PointRelativePosition GetRelativePoint(Point absolute)
	{
		var (width, height) = GetActualCanvasSize();
		var (absoluteX, absoluteY) = (absolute.X, absolute.Y);
		// The height value scales X and the width value scales Y. This matches the other
		// conversions and holds because the canvas size is square.
		var relX = _pointPositionManager.ToRelative(absoluteX, 0, height);
		var relY = _pointPositionManager.ToRelative(absoluteY, 0, width);
		var rel = new Point(relX, relY);
		return _pointPositionManager.ToPointRelativePosition(rel);
	}

	private Point GetAbsolutePoint(Point relative)
	{
		var (width, height) = GetActualCanvasSize();
		// This mirrors GetRelativePoint's axis pairing so that converting relative to absolute and
		// back returns the same point.
		var absoluteX = _pointPositionManager.ToAbsolute(relative.X, 0, height);
		var absoluteY = _pointPositionManager.ToAbsolute(relative.Y, 0, width);
		return new Point(absoluteX, absoluteY);
	}
	private int GetPixelAtPosition(Point absolutePosition)
	{
		if (PixelStore is not { } pixelStore || pixelStore.Count == 0)
		{
			return -1;
		}

		// The names are reversed relative to the tuple, so pixel X is scaled by the tuple's
		// Height. The result is correct because both sides are equal.
		var (height, width) = GetActualCanvasSize();
		if (height <= 0 || width <= 0)
		{
			return -1;
		}

		var pixels = pixelStore.Pixels;
		var pixelCount = pixelStore.Count;
		// With LedWidth 20 the hit radius is 12 canvas pixels (10 for half the LED plus 2 of
		// tolerance), so hitRadiusSq is 144.
		var hitRadius = LedWidth / 2 + 2; // match pixel size + small visual tolerance
		var hitRadiusSq = hitRadius * hitRadius;

		var closestIdx = -1;
		var closestDist = double.MaxValue;

		for (var i = 0; i < pixelCount; i++)
		{
			ref var pixel = ref pixels[i];
			if (!pixel.IsVisible)
			{
				continue;
			}

			// Convert relative pixel position to absolute screen space
			var px = pixel.X * width;
			var py = pixel.Y * height;

			// Squared distance avoids sqrt per pixel while still picking the closest candidate.
			var dx = px - absolutePosition.X;
			var dy = py - absolutePosition.Y;
			var distSq = dx * dx + dy * dy;

			// Of all the visible pixels within the radius, the closest wins. Pixels at exactly the
			// radius do not count, because the comparison is a strict less-than.
			if (distSq < hitRadiusSq && distSq < closestDist)
			{
				closestDist = distSq;
				closestIdx = i;
			}
		}

		return closestIdx;
	}

	// ===== IDragSurface (automation seam) =====

	Rect IDragSurface.DragArea
	{
		get
		{
			var (width, height) = GetActualCanvasSize();
			// Width and height are swapped here as in GetActualCanvasSize. This only agrees
			// because the reported canvas is square.
			return new Rect(0, 0, height, width);
		}
	}

	Point? IDragSurface.SelectionCentre => SelectedPixelBounds() is { } bounds
		? ToCanvasPoint(bounds.Center.X, bounds.Center.Y)
		: null;

	Point? IDragSurface.SelectionGrabPoint
	{
		get
		{
			if (PixelStore is not { } store)
			{
				return null;
			}
			if (SelectedPixelBounds() is not { } bounds)
			{
				return null;
			}
			Point? grab = null;
			var bestDist = double.MaxValue;
			for (var i = 0; i < store.Count; i++)
			{
				ref var pixel = ref store.Pixels[i];
				if (!pixel.IsSelected || !pixel.IsVisible)
				{
					continue;
				}
				var dx = pixel.X - bounds.Center.X;
				var dy = pixel.Y - bounds.Center.Y;
				if (dx * dx + dy * dy < bestDist)
				{
					bestDist = dx * dx + dy * dy;
					grab = ToCanvasPoint(pixel.X, pixel.Y);
				}
			}
			return grab;
		}
	}

	void IDragSurface.Drag(Point from, Point to, int moves)
	{
		// A drag started on a canvas with no overlay fails here rather than passing silently.
		if (!BeginGesture(from, KeyModifiers.None))
		{
			throw new InvalidOperationException("The LED canvas is not ready to be dragged on.");
		}
		// At least one move step is made, so a drag with 0 moves still reaches the destination
		// point.
		moves = Math.Max(1, moves);
		for (var i = 1; i <= moves; i++)
		{
			ContinueGesture(from + ((to - from) * ((double)i / moves)), isLeftButtonPressed: true, KeyModifiers.None);
		}
		CompletePointerInteraction();
	}

	/// <summary>
	/// Bounding rect of the selected, visible pixels in relative coordinates.
	/// </summary>
	private Rect? SelectedPixelBounds()
	{
		if (PixelStore is not { } store)
		{
			return null;
		}
		var minX = double.MaxValue;
		var minY = double.MaxValue;
		var maxX = double.MinValue;
		var maxY = double.MinValue;
		for (var i = 0; i < store.Count; i++)
		{
			ref var pixel = ref store.Pixels[i];
			if (!pixel.IsSelected || !pixel.IsVisible)
			{
				continue;
			}
			minX = Math.Min(minX, pixel.X);
			minY = Math.Min(minY, pixel.Y);
			maxX = Math.Max(maxX, pixel.X);
			maxY = Math.Max(maxY, pixel.Y);
		}
		// If no pixel is selected and visible, min stays greater than max and null is returned.
		return minX <= maxX ? new Rect(minX, minY, maxX - minX, maxY - minY) : null;
	}

	/// <summary>
	/// Maps a relative (0-1) position to this canvas's own Canvas coordinates.
	/// </summary>
	private Point ToCanvasPoint(double relativeX, double relativeY)
	{
		var (width, height) = GetActualCanvasSize();
		// The X axis is scaled by the second tuple element and Y by the first. Both elements are
		// equal, so for a square canvas of 400, (0.25, 0.5) maps to (100, 200).
		return new Point(relativeX * height, relativeY * width);
	}

	/// <summary>
	/// Publishes a read-only selection request for a single pixel;
	/// the host applies the actual selection change.
	/// </summary>
	private void RequestFixtureSelection(int pixelIndex, PixelSelectMode mode)
	{
		// An index outside the store, including the -1 returned on a miss, sends no request.
		if (PixelStore is not { } store || pixelIndex < 0 || pixelIndex >= store.Count)
		{
			return;
		}
		ref var pixel = ref store.Pixels[pixelIndex];
		LedSelectionRequested?.Invoke(this, new LedSelectionRequest(
			new[] { new PixelRef(pixel.FixtureId, pixel.ChannelOffset) },
			mode,
			true,
			LedBoxPhase.None));
	}

	/// <summary>
	/// Compute selection rectangle from current selected pixels.
	/// Clear rectangle if fewer than 2 pixels selected.
	/// </summary>
	private void ComputeSelectionRectangleFromSelectedPixels()
	{
		if (PixelStore is not { } pixelStore)
		{
			return;
		}

		var pixels = pixelStore.Pixels;
		var pixelCount = pixelStore.Count;

		var minX = double.MaxValue;
		var minY = double.MaxValue;
		var maxX = double.MinValue;
		var maxY = double.MinValue;
		var selectedCount = 0;

		for (var i = 0; i < pixelCount; i++)
		{
			ref var pixel = ref pixels[i];
			if (!pixel.IsSelected || !pixel.IsVisible)
				continue;

			selectedCount++;

			if (pixel.X < minX) minX = pixel.X;
			if (pixel.Y < minY) minY = pixel.Y;
			if (pixel.X > maxX) maxX = pixel.X;
			if (pixel.Y > maxY) maxY = pixel.Y;
		}

		// Require ≥2 pixels for a selection rectangle
		if (selectedCount <= 1)
		{
			// With zero or one selected pixel, the rectangle is cleared. A single point would give
			// a zero-sized rectangle with no usable handles.
			SetSelectionRectangle(null, 0);
			return;
		}

		var newRect = new Rect(minX, minY, maxX - minX, maxY - minY);
		SetSelectionRectangle(newRect, 0);
	}

	private void OnSelectionRectangleUpdateRequested()
	{
		// Marquee drag sets the rect live; auto-fill must not fight it per move.
		if (!_isDrawingMarqueeSelection)
		{
			// Drive the rect from the selection.
			ComputeSelectionRectangleFromSelectedPixels();
		}
		InvalidateDataDirectionOverlay();
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == SceneProperty)
		{
			var s = change.GetNewValue<ISceneDescription>();
			ChangeScene(s);
		}
		else if (change.Property == LedWidthProperty)
		{
			// Pick up LedWidth explicitly and redraw.
			UpdateView();
		}
		else if (change.Property == SelectionRectangleStateProperty)
		{
			// Subscribe to state-driven rect updates.
			// When a page transition changes Selected pixels (e.g., New page), the rect updates automatically.
			var oldState = change.GetOldValue<SelectionRectangleState?>();
			if (oldState is not null)
			{
				// The handler is moved from the old state to the new one, so a replaced state no
				// longer drives this control.
				oldState.UpdateRequested -= OnSelectionRectangleUpdateRequested;
			}
			var newState = change.GetNewValue<SelectionRectangleState?>();
			if (newState is not null)
			{
				newState.UpdateRequested += OnSelectionRectangleUpdateRequested;
			}
		}
		else if (change.Property == PreviewOutputProperty)
		{
			// Hand the AvaloniaPreviewOutput to the internal preview host
			// so the bitmap is fed without any external Image binding.
			if (_previewHost is not null)
			{
				_previewHost.PreviewOutput = change.GetNewValue<AvaloniaPreviewOutput?>();
			}
		}
		else if (change.Property == PreviewOpacityProperty)
		{
			// Opacity drives the preview host directly.
			if (_previewHost is not null)
			{
				_previewHost.Opacity = change.GetNewValue<double>();
			}
		}
		else if (change.Property == PreviewFrameVersionProperty)
		{
			// No canvas-level subscription. The preview host drives
			// its own frame pickup from PreviewOutput.
		}
		else if (change.Property == PixelStoreProperty)
		{
			// Hand the new store to the data-direction overlay.
			if (_dataDirectionOverlay is not null)
			{
				_dataDirectionOverlay.PixelStore = change.GetNewValue<LedPixelStore?>();
			}
			UpdateView();
		}
		else if (change.Property == PixelStoreVersionProperty)
		{
			UpdateView();
		}
		else if (change.Property == PerPixelBorderColorsProperty)
		{
			// Drive the pixel overlay's border-colour buffer directly.
			_ledPixelOverlay?.SetPerPixelBorderColors(change.GetNewValue<uint[]?>());
		}
		else
		{
			UpdateView();
		}
	}

	protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
	{
		base.OnApplyTemplate(e);
		_ledPixelOverlay = e.NameScope.Find<LedPixelOverlay>("PART_LedPixelOverlay");
		// The pixel overlay template part is required. The other parts are optional and are
		// skipped when they are missing.
		Guard.IsNotNull(_ledPixelOverlay);

		_dataDirectionOverlay = e.NameScope.Find<DataDirectionOverlay>("PART_DataDirectionOverlay");
		if (_dataDirectionOverlay is not null)
		{
			_dataDirectionOverlay.PixelStore = PixelStore;
		}
		_previewHost = e.NameScope.Find<PreviewCompositionHost>("PART_PreviewImage");
		if (_previewHost is not null)
		{
			_previewHost.PreviewOutput = PreviewOutput;
			_previewHost.Opacity = PreviewOpacity;
		}
		SetOpenGlAvailable();
		ChangeScene(Scene);
	}

	private void OnKeyboardStateChanged(object? sender, EventArgs e)
	{
	}

	/// <summary>
	/// Subscribes to the keyboard provider and starts the periodic view refresh while
	/// attached; <see cref="OnDetachedFromVisualTree"/> undoes both.
	/// </summary>
	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		_keyboardProvider.StateChanged += OnKeyboardStateChanged;

		// Start the ~24 FPS canvas refresh, unless one is already running.
		if (_updateViewCts?.IsCancellationRequested != false)
		{
			_updateViewCts?.Dispose();
			_updateViewCts = new CancellationTokenSource();
			RALBENOR.Utils.Utils.FireAndForget(UpdateViewAsync(_updateViewCts.Token));
		}
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);
		_keyboardProvider.StateChanged -= OnKeyboardStateChanged;

		// Stop the frame poll so the next attach can start one.
		_updateViewCts?.Cancel();
		_updateViewCts?.Dispose();
		_updateViewCts = null;
		// A CompositeDisposable disposes items added after its own disposal immediately, so
		// subscriptions added after the first detach do not survive.
		_subscriptionDisposables.Dispose();
	}

	/// <summary>
	/// Returns the current actual canvas dimensions using Avalonia's Bounds.
	/// Snapping/geometry uses the real pointer-space canvas size,
	/// not the internal grid-cell dimensions.
	/// </summary>
	private (double Width, double Height) GetActualCanvasSize()
	{
		// With no overlay the size is (0, 0). Callers that divide by it either check for zero
		// first or produce infinities.
		var result = (Width: 0.0, Height: 0.0);
		if (_ledPixelOverlay is { } ledPixelOverlay)
		{
			// RALBENOR pixel coordinates are normalized to a square unit space; drawing uses
			// Width == Height == max(bounds.H, bounds.W) (see LedCanvasSpace). Report the
			// square so every consumer's Height/Width multiplications map to the same
			// screen position LedPixelOverlay.Render draws at.
			var square = LedCanvasSpace.GetCanvasSize(ledPixelOverlay.Bounds.Size);
			// The tuple comes back swapped, with the square's Height in Width. Callers deconstruct
			// it in both orders, which only agrees because the square has equal sides.
			result = (Width: square.Height, Height: square.Width);
		}
		return result;
	}


	/// <summary>
	/// Hands the current pixel buffer of the pixel store to the overlay once the
	/// canvas has a size.
	/// </summary>
	public void UpdateView()
	{
		// The guard stops recursion when SetPixels triggers layout that calls back into
		// UpdateView.
		if (_isUpdatingView)
		{
			return;
		}

		_isUpdatingView = true;
		try
		{
			var ledPixelOverlay = _ledPixelOverlay;
			if (ledPixelOverlay is not null)
			{
				// The overlay draws the pixels at this control's LED width, and the grid as set here.
				ledPixelOverlay.LedWidth = LedWidth;
				ledPixelOverlay.SetGrid(ShowGrid, GridColumns, GridRows, GridBrush);
				var (canvasHeight, canvasWidth) = GetActualCanvasSize();
				// Nothing is handed to the overlay until the control has a non-zero size.
				if (canvasWidth > 0 && canvasHeight > 0)
				{
					BuildPixelArray();
					ledPixelOverlay.SetPixels(_pixels!, _pixelCount);
				}
			}
		}
		finally
		{
			_isUpdatingView = false;
		}
	}

	// Takes the pixel buffer and count from PixelStore, or an empty buffer when there is none.
	private void BuildPixelArray()
	{
		var pixelStore = PixelStore;
		if (pixelStore is not null && pixelStore.Count > 0)
		{
			// The overlay receives the store's own array, not a copy, so edits made by
			// TransformSelectedPoints appear on the next render.
			_pixels = pixelStore.Pixels;
			_pixelCount = pixelStore.Count;
			return;
		}
		_pixels = [];
		_pixelCount = 0;
	}

	/// <summary>
	/// Render LED arrangement display by refreshing the scene description.
	/// </summary>
	private void RenderOpenGl()
	{
		UpdateSceneDescription();
	}
	private void SetOpenGlAvailable()
	{
		OpenGlAvailable = true;
	}

	/// <summary>
	/// Updates the scene description; OpenGL rendering is currently unused.
	/// </summary>
	private void UpdateSceneDescription()
	{
	}


	/// <summary>
	/// Updates the LED point locations in the ILedScene's display.
	/// </summary>
	private void UpdateGlPoints()
	{
		SetOpenGlAvailable();

		// Skip full rebuild during manual operations.
		if (!IsManualOperationInProgress)
		{
			UpdateView();
		}
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		// Skip view rebuild during manual operations (each rebuild
		// invalidates parts and triggers synchronous re-measure → recursion).
		if (!IsManualOperationInProgress)
		{
			UpdateView();
			UpdateGlPoints();
		}
		return base.MeasureOverride(availableSize);
	}

	/// <summary>
	/// Holds the locked snap state decided at click/cycle time.
	/// Subsequent drag movements reapply the same delta without re-running snap.
	/// </summary>
	private sealed record SnapState
	{
		/// <summary>
		/// Type selects the break radius. Both types currently use 0.75 LED widths.
		/// </summary>
		public required SnapType Type { get; init; }
		public required PointRelativePosition SnapTarget { get; init; }
		public required Point OriginalMousePosition { get; init; }
		/// <summary>
		/// This is the initial position of the selected pixel closest to the press point. Moves
		/// align it with SnapTarget.
		/// </summary>
		public required PointRelativePosition AnchorInitialPosition { get; init; }
	}

	private enum SnapType { Grid, Point }
}
