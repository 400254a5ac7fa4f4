using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Avalonia.ViewModels;
using Projektanker.Icons.Avalonia;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Drag-to-reorder for the groups in the main column's StackPanel. Lives on its own
/// StackPanel instance so the panel controls stay reusable elsewhere.
///
/// - Press-and-move past the threshold lifts the group; the chevron only toggles on
///   release without movement.
/// - The source tile lands at 45% opacity, the rest slide apart, and a chip - drag
///   grip plus header and a drop shadow - rides the pointer.
/// - A pointer near the edge of the scrolling ancestor scrolls the column.
/// - Capture loss, or the column leaving the live UI: original order, no state.
/// - Reduce Motion turns off the slide transitions.
/// </summary>
public sealed partial class PanelColumnReorderBehavior : Behavior<StackPanel>
{
    private const double DragThresholdPx = 6;
    private const double LandingOpacity = 0.45;

    private readonly List<Rect> _cachedBounds = new();
    private readonly List<(Control Control, TransformOperationsTransition Transition)>
        _transitions = new();

    private RalbenorInteractiveGroup? _pressedGroup;
    private IPointer? _pressedPointer;
    private Point _pressPosition;

    private bool _isDragging;
    private RalbenorInteractiveGroup? _dragGroup;
    private int _dragSourceIndex;
    private int _dragTargetIndex;
    private Border? _chip;
    private IDisposable? _visibilitySubscription;

    public static readonly StyledProperty<Canvas?> GhostCanvasProperty =
        AvaloniaProperty.Register<PanelColumnReorderBehavior, Canvas?>(nameof(GhostCanvas));

    /// <summary>
    /// Drawing surface the chip rides on - a Canvas the host has already laid out OVER
    /// the column. The chip is never parented into the column's StackPanel, where
    /// sibling slides and the ApplyTemplate-time Measure/Arrange would remeasure every
    /// child. Assigned by the host.
    /// </summary>
    public Canvas? GhostCanvas
    {
        get => GetValue(GhostCanvasProperty);
        set => SetValue(GhostCanvasProperty, value);
    }

    /// <summary>
    /// The host's Reduce Motion decision at drag time. When it returns true the drag
    /// still runs - same pointer capture, same slides - but without transitions.
    /// </summary>
    public Func<bool>? ReduceMotion { get; set; }

    /// <summary>
    /// Raised once per completed drag with the dragged group's DockId and the target
    /// index. No event fires when nothing moved (same position, cancelled drag,
    /// press-release).
    /// </summary>
    public event Action<string, int>? ReorderRequested;

    public bool IsDragging => _isDragging;

    protected override void OnAttached()
    {
        base.OnAttached();
        if (AssociatedObject is not { } column)
        {
            return;
        }

        // Tunnel routing with handledEventsToo lets the column see presses before header controls
        // such as the chevron can mark them handled.
        column.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, true);
        column.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel, true);
        column.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel, true);
        column.AddHandler(
            InputElement.PointerCaptureLostEvent,
            OnPointerCaptureLost,
            RoutingStrategies.Direct,
            handledEventsToo: false);

        // When the column leaves the live tree mid-drag (workspace switch), cancel - no
        // reorder, cached bounds dropped, captured pointer released.
        column.AttachedToVisualTree += OnColumnAttached;
        // If the column is already in a live tree, no AttachedToVisualTree event will follow, so
        // the watch has to start here.
        if (column.GetVisualRoot() is not null)
        {
            WatchVisibility(column);
        }
    }

    private void OnColumnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Window shown (workspace switch) - start watching. OnAttached may fire before the
        // column is in a tree, so the initial watch lives here as well.
        if (AssociatedObject is { } column)
        {
            WatchVisibility(column);
        }
    }

    private void WatchVisibility(StackPanel column)
    {
        // Each attach replaces the previous watch, so repeated attach events never stack up
        // duplicate observers.
        _visibilitySubscription?.Dispose();
        // An ancestor can be hidden while the column's own IsVisible stays true.
        // Watch the whole visual path, not just the column itself.
        var subscriptions = new List<IDisposable>();
        // The ancestor path is taken once, when the watch starts. A reparented column gets a new
        // path only when it attaches again.
        foreach (var ancestor in column.GetSelfAndVisualAncestors())
        {
            subscriptions.Add(ancestor.GetObservable(Visual.IsVisibleProperty)
                .Subscribe(new ActionObserver<bool>(visible =>
                {
                    if (!visible)
                    {
                        // CancelDrag returns early when no drag is running, so the hide events
                        // that come with normal tab switches do nothing.
                        CancelDrag();
                    }
                })));
        }
        _visibilitySubscription = new CompositeDisposableOf(subscriptions);
    }

    protected override void OnDetaching()
    {
        // Handlers, tree observers and drag state must be gone on detach - not merely
        // cleared on release.
        if (AssociatedObject is { } column)
        {
            column.AttachedToVisualTree -= OnColumnAttached;
            column.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
            column.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
            column.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
            column.RemoveHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost);
        }

        _visibilitySubscription?.Dispose();
        _visibilitySubscription = null;
        // Running the cancel after the handlers are removed means no pointer event can start a
        // fresh drag during detach.
        CancelDrag();
        base.OnDetaching();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses from a second pointer mid-drag must not clobber press capture.
        if (_isDragging)
        {
            return;
        }

        if (AssociatedObject is not { } column)
        {
            return;
        }

        // The press state is cleared first, so a press that fails a check below cannot leave an
        // earlier group armed for a later move.
        _pressedGroup = null;
        if (!e.GetCurrentPoint(column).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var group = GroupFor(e.Source as Visual);
        // Groups with no DockId are never armed, because the reorder event has no key to report
        // them by.
        if (group is null || string.IsNullOrEmpty(group.DockId)
            || !group.IsDragHandleSource(e.Source as Control))
        {
            return;
        }

        _pressedGroup = group;
        _pressedPointer = e.Pointer;
        _pressPosition = e.GetPosition(column);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (AssociatedObject is not { } column)
        {
            return;
        }

        if (!_isDragging)
        {
            // Moves from any pointer other than the one that pressed are ignored, so a second
            // touch cannot start a drag.
            if (_pressedGroup is null || e.Pointer != _pressedPointer)
            {
                return;
            }

            // Below-threshold jitter: don't steal the press, so the chevron still toggles
            // on a plain click.
            var position = e.GetPosition(column);
            // The threshold is measured per axis, not by distance: a move of 5 px right and 5 px
            // down is still jitter, and 6 px on either axis starts the drag.
            if (Math.Abs(position.X - _pressPosition.X) < DragThresholdPx
                && Math.Abs(position.Y - _pressPosition.Y) < DragThresholdPx)
            {
                return;
            }

            StartDrag(e, column);
            // StartDrag can refuse, for example with no GhostCanvas or a group no longer in the
            // column, and in that case no drag update may run.
            if (!_isDragging)
            {
                return;
            }
        }

        UpdateDrag(e, column);
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_isDragging)
        {
            // Capture the reorder inputs before EndDrag clears the drag state.
            var dockId = _dragGroup?.DockId;
            var source = _dragSourceIndex;
            var target = _dragTargetIndex;
            EndDrag();
            // Capture is released only after EndDrag has cleared _isDragging, so the capture-lost
            // event this raises finds no drag to cancel and cannot undo the finished reorder.
            e.Pointer.Capture(null);
            e.Handled = true;
            if (!string.IsNullOrEmpty(dockId) && target != source)
            {
                ReorderRequested?.Invoke(dockId, target);
            }
        }

        _pressedGroup = null;
        _pressedPointer = null;
    }

    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (_isDragging)
        {
            CancelDrag();
        }

        _pressedGroup = null;
        _pressedPointer = null;
    }

    private void StartDrag(PointerEventArgs e, StackPanel column)
    {
        // A press with no drawing surface for the chip is dropped entirely, rather than starting a
        // drag that has no visible chip.
        if (_pressedGroup is not { } group || GhostCanvas is not { } ghostCanvas)
        {
            _pressedGroup = null;
            return;
        }

        var sourceIndex = column.Children.IndexOf(group);
        if (sourceIndex < 0)
        {
            _pressedGroup = null;
            return;
        }

        _dragGroup = group;
        _dragSourceIndex = sourceIndex;
        _dragTargetIndex = sourceIndex;
        _isDragging = true;
        _dragGroup.CancelChevronPress();
        // Capturing the column keeps move and release events coming to this behavior after the
        // pointer leaves the dragged group or the column itself.
        e.Pointer.Capture(column);
        // Natural bounds are cached BEFORE any slides are applied.
        _cachedBounds.Clear();
        foreach (var control in column.Children)
        {
            // A null child still adds a default Rect, so each cached entry stays at the same index
            // as its child in the column.
            _cachedBounds.Add(control?.Bounds ?? default);
        }
        // The dimmed tile marks where the group will land, while the chip shows what is being
        // carried.
        _dragGroup.Opacity = LandingOpacity;

        // Slides animate only when Reduce Motion is off.
        StackReorder.AddTransitions(column.Children.OfType<Control>(), null,
            ReduceMotion?.Invoke() != true, _transitions);

        // The host layers this Canvas OVER the column, so the chip stays out of the
        // StackPanel.
        ghostCanvas.IsVisible = true;
        _chip = BuildChip(_dragGroup);
        ghostCanvas.Children.Add(_chip);
        // Laying out the new chip here means MoveChip places it against a measured size on the
        // very first frame, instead of at its origin for one frame.
        ghostCanvas.UpdateLayout();
        MoveChip(e, ghostCanvas);
    }

    private void UpdateDrag(PointerEventArgs e, StackPanel column)
    {
        if (GhostCanvas is { } ghostCanvas)
        {
            MoveChip(e, ghostCanvas);
        }

        ScrollNearEdge(e, column);

        var pointerY = e.GetPosition(column).Y;
        // The target comes from bounds cached before any slide, so the moving render transforms on
        // siblings never feed back into which index the pointer is over.
        var newTarget = StackReorder.NearestIndex(_cachedBounds, pointerY, _dragSourceIndex);
        if (newTarget == _dragTargetIndex)
        {
            return;
        }

        _dragTargetIndex = newTarget;
        var shifts = StackReorder.Shifts(_cachedBounds, _dragSourceIndex, newTarget);
        var children = column.Children;
        // The count check stops a shift from being applied past the live children, in case the
        // shifts array and the column's child count disagree.
        for (var index = 0; index < shifts.Length && index < children.Count; index++)
        {
            // The source tile is handled apart below, because its offset depends on the whole
            // travel distance and not on a per-sibling shift.
            if (index == _dragSourceIndex)
            {
                continue;
            }

            if (children[index] is { } sibling)
            {
                StackReorder.SetShift(sibling, shifts[index]);
            }
        }

        if (_dragGroup is not null)
        {
            // Rides until release, then snaps home with the rest of the column.
            StackReorder.SetShift(_dragGroup, StackReorder.SourceShift(_cachedBounds, _dragSourceIndex, newTarget));
        }
    }

    // Offset of the floating chip from the pointer.
    private static readonly Point ChipOffset = new(12, 14);

    /// <summary>Places the floating chip at the pointer, in the ghost canvas's coordinates.</summary>
    private void MoveChip(PointerEventArgs e, Canvas ghostCanvas)
    {
        if (_chip is null)
        {
            return;
        }

        var position = e.GetPosition(ghostCanvas) + ChipOffset;
        Canvas.SetLeft(_chip, position.X);
        Canvas.SetTop(_chip, position.Y);
    }

    private static Border BuildChip(RalbenorInteractiveGroup group)
    {
        var chip = new Border
        {
            Padding = new Thickness(10, 6),
            CornerRadius = new CornerRadius(4),
            IsHitTestVisible = false,
            BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetY = 4,
                Blur = 12,
                Color = Color.FromArgb(0x73, 0, 0, 0)
            })
        };
        chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("Surface.Light.Brush"));

        var grip = new Icon { Value = "fa-solid fa-grip-vertical", FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
        grip.Bind(TemplatedControl.ForegroundProperty, chip.GetResourceObservable("Text.Secondary.Brush"));

        var label = new TextBlock
        {
            Text = group.Header?.ToString() ?? group.DockId,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.ForegroundProperty, chip.GetResourceObservable("Text.Primary.Brush"));
        label.Bind(TextBlock.FontFamilyProperty, chip.GetResourceObservable("UiFont"));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(grip);
        row.Children.Add(label);
        chip.Child = row;
        return chip;
    }

    /// <summary>
    /// Only the nearest ScrollViewer ancestor is stepped. The column takes part in scrolling only
    /// if it sits inside one.
    /// </summary>
    private static void ScrollNearEdge(PointerEventArgs e, StackPanel column)
    {
        // The nearest scrolling ancestor of the column.
        var scroller = column.FindAncestorOfType<ScrollViewer>();
        if (scroller is not null)
        {
            DragEdgeScroll.Step(scroller, e);
        }
    }

    private void EndDrag()
    {
        if (GhostCanvas is { } ghostCanvas)
        {
            if (_chip is not null)
            {
                ghostCanvas.Children.Remove(_chip);
            }

            ghostCanvas.IsVisible = false;
        }
        _chip = null;

        if (_dragGroup is not null)
        {
            _dragGroup.Opacity = 1;
        }

        StackReorder.RemoveTransitions(_transitions);
        if (AssociatedObject is { } column)
        {
            foreach (var control in column.Children.OfType<Control>())
            {
                control.RenderTransform = null;
            }
        }

        // Drag state is cleared last, after the visual cleanup above, which still reads _dragGroup
        // and the children.
        _cachedBounds.Clear();
        _isDragging = false;
        _dragGroup = null;
        _pressedGroup = null;
    }

    private void CancelDrag()
    {
        if (!_isDragging)
        {
            return;
        }

        EndDrag();
    }

    private RalbenorInteractiveGroup? GroupFor(Visual? source)
    {
        var column = AssociatedObject;
        for (var current = source; current is not null; current = current.GetVisualParent())
        {
            // Only a group that is a direct child of the column counts, so a group nested inside
            // another group's content is skipped on the way up.
            if (current is RalbenorInteractiveGroup group && group.GetVisualParent() == column)
            {
                return group;
            }
        }

        return null;
    }

    private sealed class CompositeDisposableOf(List<IDisposable> items) : IDisposable
    {
        public void Dispose()
        {
            foreach (var item in items)
            {
                item.Dispose();
            }

            items.Clear();
        }
    }

    private sealed class ActionObserver<T>(Action<T> onNext) : IObserver<T>
    {
        /// <summary>
        /// Errors and completion are ignored; only visibility values are acted on.
        /// </summary>
        public void OnNext(T value)
        {
            onNext(value);
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}
