/*
 * Provides drag-to-reorder for tiles in a ListBox. A left press on a tile that allows dragging
 * only arms a pending drag. Moving past a threshold scaled by the display's render scaling
 * captures the pointer and starts the drag. During the drag a text ghost follows the pointer on a
 * separate canvas, the list may edge-scroll, and the nearest gap among tile bounds snapshotted at
 * drag start becomes the insert index, while the other tiles slide with animated render transforms
 * to preview the new order. Releasing inside the list sends a TileMove through MoveCommand;
 * releasing outside or losing capture cancels, and both paths tear down the ghost, transitions and
 * transforms.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Avalonia.Views.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace RALBENOR.Behaviors;

public class TileReorderBehavior : Behavior<ListBox>
{
    /// <summary>
    /// Compared against the pointer's travel after being multiplied by the render scaling, so at a
    /// scaling of 1.5 the pointer must move 9 units.
    /// </summary>
    private const double DragThreshold = 6;
    /// <summary>
    /// Duration of the transition given to each non-dragged container for the length of one drag.
    /// </summary>
    private const double ReflowAnimationMs = 150;
    private const double GhostCornerRadius = 4;
    private const double GhostOpacity = 0.85;
    /// <summary>
    /// The ghost sits this far right of and below the pointer.
    /// </summary>
    private const double GhostOffsetX = 8;
    private const double GhostOffsetY = 8;

    public static readonly StyledProperty<ICommand?> MoveCommandProperty =
        AvaloniaProperty.Register<TileReorderBehavior, ICommand?>(nameof(MoveCommand));

    /// <summary>
    /// Inserts are clamped to no lower than this index, and it is subtracted from the insert index
    /// before the move reaches MoveCommand.
    /// </summary>
    public static readonly StyledProperty<int> FirstReorderableIndexProperty =
        AvaloniaProperty.Register<TileReorderBehavior, int>(nameof(FirstReorderableIndex), 0);

    public static readonly StyledProperty<Canvas?> GhostCanvasProperty =
        AvaloniaProperty.Register<TileReorderBehavior, Canvas?>(nameof(GhostCanvas));

    /// <summary>
    /// While true, presses are ignored, so no drag can start.
    /// </summary>
    public static readonly StyledProperty<bool> IsMidiLearnActiveProperty =
        AvaloniaProperty.Register<TileReorderBehavior, bool>(nameof(IsMidiLearnActive));

    public ICommand? MoveCommand
    {
        get => GetValue(MoveCommandProperty);
        set => SetValue(MoveCommandProperty, value);
    }

    public int FirstReorderableIndex
    {
        get => GetValue(FirstReorderableIndexProperty);
        set => SetValue(FirstReorderableIndexProperty, value);
    }

    public Canvas? GhostCanvas
    {
        get => GetValue(GhostCanvasProperty);
        set => SetValue(GhostCanvasProperty, value);
    }

    public bool IsMidiLearnActive
    {
        get => GetValue(IsMidiLearnActiveProperty);
        set => SetValue(IsMidiLearnActiveProperty, value);
    }

    /// <summary>
    /// Set by a qualifying press and cleared on release, on capture loss or when the drag actually
    /// begins.
    /// </summary>
    private bool PendingDrag;
    private Point PendingPointerPosition;
    private bool IsDragging;
    /// <summary>
    /// Both indices are -1 whenever no drag is armed or running.
    /// </summary>
    private int DraggedModelIndex = -1;
    private int CurrentInsertIndex = -1;
    private IReorderableTile? DraggedTile;
    /// <summary>
    /// One entry per item in model order, taken before any reflow transform is applied; items
    /// without a realized container get an empty rect.
    /// </summary>
    private readonly List<Rect> TileBounds = new();
    /// <summary>
    /// Remembers exactly which transitions were added so that only these are removed afterwards,
    /// leaving any others on the containers in place.
    /// </summary>
    private readonly List<(Control Control, TransformOperationsTransition Transition)> AnimatedTiles = new();
    private Border? GhostVisual;
    private ScrollViewer? AutoScrollSource;

    /// <summary>
    /// Insert resolution reads the pointer relative to this visual, so that it shares a coordinate
    /// space with the snapshotted container bounds.
    /// </summary>
    private Visual? ItemsHost => (Visual?)AssociatedObject?.ItemsPanelRoot ?? AssociatedObject;

    protected override void OnAttached()
    {
        base.OnAttached();
        if (AssociatedObject == null)
            return;

        // handledEventsToo lets presses that the list item already handled for selection still arm
        // a drag.
        AssociatedObject.AddHandler(
            InputElement.PointerPressedEvent,
            OnPointerPressed,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
        AssociatedObject.PointerMoved += OnPointerMoved;
        AssociatedObject.PointerReleased += OnPointerReleased;
        AssociatedObject.PointerCaptureLost += OnPointerCaptureLost;
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        if (AssociatedObject == null)
            return;

        AssociatedObject.RemoveHandler(
            InputElement.PointerPressedEvent,
            OnPointerPressed);
        AssociatedObject.PointerMoved -= OnPointerMoved;
        AssociatedObject.PointerReleased -= OnPointerReleased;
        AssociatedObject.PointerCaptureLost -= OnPointerCaptureLost;
        // Cancelling here means detaching mid-drag leaves no ghost or shifted tiles behind.
        CancelDrag();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (AssociatedObject == null || IsMidiLearnActive)
            return;

        var point = e.GetCurrentPoint(AssociatedObject);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        // Walks up from the hit element, so a press on any child of a tile counts as a press on
        // that tile.
        var reorderable = FindAncestor<IReorderableTile>(e.Source as Visual);
        if (reorderable == null || !reorderable.CanStartDrag)
            return;

        var container = FindAncestor<ListBoxItem>(reorderable as Visual);
        if (container == null)
            return;

        // A negative result means the container does not belong to this list.
        int modelIndex = AssociatedObject.IndexFromContainer(container);
        if (modelIndex < 0)
            return;

        // Only arms the drag; nothing visible changes until the threshold is crossed.
        PendingDrag = true;
        PendingPointerPosition = e.GetPosition(AssociatedObject);
        DraggedModelIndex = modelIndex;
        DraggedTile = reorderable;
        CurrentInsertIndex = modelIndex;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (AssociatedObject == null)
            return;
        if (!PendingDrag && !IsDragging)
            return;

        var position = e.GetPosition(AssociatedObject);

        if (PendingDrag && !IsDragging)
        {
            if (!ExceededDragThreshold(position))
                return;
            // The move that crosses the threshold both starts the drag and, through the check
            // below, performs its first update.
            BeginDrag(e);
        }

        if (IsDragging)
            UpdateDrag(e);
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release outside the list gives the drag up: nothing moves.
        if (IsDragging && AssociatedObject is { } list && new Rect(list.Bounds.Size).Contains(e.GetPosition(list)))
            CompleteDrag();
        else if (IsDragging)
            CancelDrag();
        // Also clears a press that never became a drag, such as a plain click.
        ResetState();
    }

    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (IsDragging)
            CancelDrag();
        ResetState();
    }

    private void BeginDrag(PointerEventArgs args)
    {
        if (AssociatedObject == null || DraggedTile == null)
            return;

        IsDragging = true;
        PendingDrag = false;
        // Capture keeps moves and the release arriving here even when the pointer leaves the list.
        args.Pointer.Capture(AssociatedObject);

        // The snapshot must come before any transform is set, because reflow offsets are measured
        // from these untransformed positions.
        RecomputeTileBounds();
        AutoScrollSource = AssociatedObject.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();

        DraggedTile.IsDragging = true;
        CreateGhost(DraggedTile);
        if (GhostCanvas != null)
            GhostCanvas.IsVisible = true;

        // Transitions go on before the first reflow so that the very first shift is already
        // animated.
        AttachReflowTransitions();
        MoveGhostTo(args);
    }

    private void UpdateDrag(PointerEventArgs args)
    {
        MoveGhostTo(args);

        if (AutoScrollSource != null)
            DragEdgeScroll.Step(AutoScrollSource, args);

        var canvasPoint = args.GetPosition(ItemsHost);
        int overIndex = ResolveInsertIndex(canvasPoint);
        // Reflow is rebuilt only when the resolved slot changes, not on every move.
        if (overIndex != CurrentInsertIndex)
        {
            CurrentInsertIndex = overIndex;
            RefreshReflow();
        }
    }

    private void CompleteDrag()
    {
        // Read before TeardownDrag, which resets these fields to -1 and clears the tile.
        int fromIndex = DraggedModelIndex;
        int toIndex = CurrentInsertIndex;
        var draggedItem = (DraggedTile as StyledElement)?.DataContext;

        TeardownDrag();

        if (draggedItem != null && fromIndex >= 0 && toIndex >= 0 && fromIndex != toIndex)
        {
            // For example, with FirstReorderableIndex 2 and a drop at index 5 the command receives
            // 3; a negative FirstReorderableIndex counts as 0.
            var move = new TileMove(draggedItem, toIndex - System.Math.Max(0, FirstReorderableIndex));
            if (MoveCommand?.CanExecute(move) == true)
                MoveCommand.Execute(move);
        }
    }

    private void CancelDrag()
    {
        TeardownDrag();
    }

    private void CreateGhost(IReorderableTile tile)
    {
        if (GhostCanvas == null)
            return;

        // Hit testing is off so the ghost never intercepts the pointer events that drive the drag.
        var background = new Border
        {
            CornerRadius = new CornerRadius(GhostCornerRadius),
            Background = new SolidColorBrush(Color.FromArgb(200, 60, 60, 60)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(150, 100, 100, 100)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 4),
            Child = new TextBlock
            {
                Text = tile.Text,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                Foreground = new SolidColorBrush(Colors.White),
            },
            Opacity = GhostOpacity,
            IsHitTestVisible = false
        };

        GhostVisual = background;
        GhostCanvas.Children.Add(background);
    }

    private void MoveGhostTo(PointerEventArgs args)
    {
        if (GhostVisual == null || GhostCanvas == null)
            return;

        // Measured against the canvas itself, so the ghost tracks the pointer wherever the canvas
        // sits in the tree.
        var point = args.GetPosition(GhostCanvas);
        Canvas.SetLeft(GhostVisual, point.X + GhostOffsetX);
        Canvas.SetTop(GhostVisual, point.Y + GhostOffsetY);
    }

    private void RemoveGhost()
    {
        if (GhostVisual != null && GhostCanvas != null)
            GhostCanvas.Children.Remove(GhostVisual);
        GhostVisual = null;

        if (GhostCanvas != null)
            GhostCanvas.IsVisible = false;
    }

    private void RecomputeTileBounds()
    {
        TileBounds.Clear();
        if (AssociatedObject == null)
            return;

        // Adding an entry for every item, realized or not, keeps TileBounds indexable by model
        // index.
        int count = AssociatedObject.ItemCount;
        for (int i = 0; i < count; i++)
        {
            var container = AssociatedObject.ContainerFromIndex(i);
            if (container != null)
                TileBounds.Add(container.Bounds);
            else
                TileBounds.Add(default);
        }
    }

    private void AttachReflowTransitions()
    {
        if (AssociatedObject == null)
            return;

        AnimatedTiles.Clear();
        int count = AssociatedObject.ItemCount;
        for (int i = 0; i < count; i++)
        {
                // The dragged tile stays where it is and only the ghost moves, so it gets no
                // transition.
                if (i == DraggedModelIndex)
                    continue;

            var container = AssociatedObject.ContainerFromIndex(i);
            if (container == null)
                continue;

            var transition = new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = System.TimeSpan.FromMilliseconds(ReflowAnimationMs),
                Easing = new QuadraticEaseOut()
            };

            // Creates the collection when the container has none yet.
            container.Transitions ??= new Transitions();
            container.Transitions.Add(transition);
            AnimatedTiles.Add((container, transition));
        }
    }

    private void RemoveReflowTransitions()
    {
        foreach (var (control, transition) in AnimatedTiles)
        {
            control.Transitions?.Remove(transition);

            // Dropping the transform returns the tile to its layout position.
            control.RenderTransform = null;
        }

        AnimatedTiles.Clear();

        // DraggedModelIndex is still valid here because TeardownDrag resets it only after this
        // call.
        if (AssociatedObject != null && DraggedModelIndex >= 0 && DraggedModelIndex < AssociatedObject.ItemCount)
        {
            var draggedContainer = AssociatedObject.ContainerFromIndex(DraggedModelIndex);
            if (draggedContainer != null)
                draggedContainer.RenderTransform = null;
        }
    }

    /// <summary>
    /// Scores n+1 gaps: before the first tile, after the last, and between each neighbouring pair,
    /// then keeps the gap whose anchor lies nearest the pointer by squared distance. Between tiles
    /// on one row the anchor is the midpoint of the space between them; across a row break it is
    /// the left edge of the next tile.
    /// </summary>
    private int ResolveInsertIndex(Point point)
    {
        if (TileBounds.Count == 0)
            return DraggedModelIndex;

        int n = TileBounds.Count;
        int best = DraggedModelIndex;
        double bestDistance = double.MaxValue;

        for (int j = 0; j <= n; j++)
        {
            Point slot;

            if (j == 0)
            {
                var lead = TileBounds[0];
                slot = new Point(lead.X, lead.Center.Y);
            }
            else if (j == n)
            {
                var tail = TileBounds[n - 1];
                slot = new Point(tail.Right, tail.Center.Y);
            }
            else
            {
                var before = TileBounds[j - 1];
                var after = TileBounds[j];
                // Neighbours count as one row when their centres differ vertically by less than
                // the first tile's height.
                bool sameRow = System.Math.Abs(before.Center.Y - after.Center.Y) < before.Height;
                slot = sameRow
                    ? new Point((before.Right + after.X) / 2, (before.Center.Y + after.Center.Y) / 2)
                    : new Point(after.X, after.Center.Y);
            }

            double dx = point.X - slot.X;
            double dy = point.Y - slot.Y;
            double d2 = (dx * dx) + (dy * dy);

            if (d2 < bestDistance)
            {
                bestDistance = d2;
                best = j;
            }
        }

        // Gaps after the dragged tile map one slot lower, since the tile leaves its own slot.
        if (best > DraggedModelIndex)
            best--;

        // With n items the final index of the moved tile lies in 0..n-1; gap n after the last tile
        // becomes n-1.
        if (best > n - 1)
            best = n - 1;
        if (best < 0)
            best = 0;

        // Keeps tiles before FirstReorderableIndex from being displaced, and the clamp keeps that
        // bound inside the list.
        int lower = System.Math.Clamp(FirstReorderableIndex, 0, n - 1);
        if (best < lower)
            best = lower;

        return best;
    }

    /// <summary>
    /// Builds the preview order from all other indices with the dragged index inserted at
    /// CurrentInsertIndex, lays it out, then translates each other container from its snapshot
    /// position to its preview position; with four tiles, dragged tile 0 and insert index 2, the
    /// order is 1, 2, 0, 3.
    /// </summary>
    private void RefreshReflow()
    {
        if (AssociatedObject == null || TileBounds.Count == 0)
            return;

        int n = TileBounds.Count;
        var otherIndices = new List<int>(n);
        for (int i = 0; i < n; i++)
        {
            if (i == DraggedModelIndex)
                continue;
            otherIndices.Add(i);
        }

        int insertPosition = System.Math.Min(CurrentInsertIndex, otherIndices.Count);
        otherIndices.Insert(insertPosition, DraggedModelIndex);

        var orderedLayout = ComputeOrderedLayout(otherIndices);

        for (int i = 0; i < otherIndices.Count; i++)
        {
            int modelIndex = otherIndices[i];
            if (modelIndex == DraggedModelIndex)
                continue;

            var container = AssociatedObject.ContainerFromIndex(modelIndex);
            if (container == null)
                continue;

            var current = TileBounds[modelIndex];
            var target = orderedLayout[i];
            double dx = target.X - current.X;
            double dy = target.Y - current.Y;

            // Offsets under half a unit clear the transform instead of setting a near-zero
            // translate.
            if (System.Math.Abs(dx) < 0.5 && System.Math.Abs(dy) < 0.5)
                container.RenderTransform = null;
            else
                container.RenderTransform = TransformOperations.Parse(System.FormattableString.Invariant($"translate({dx}px, {dy}px)"));
        }
    }

    /// <summary>
    /// Simulates a left-to-right wrapping layout starting at (0,0) with no spacing: a tile that
    /// would overflow a non-empty row moves to a new row below the tallest tile so far, so at width
    /// 300 with 120-wide tiles the third lands at (0, row height). Width falls back to 400 without
    /// a list.
    /// </summary>
    private List<Point> ComputeOrderedLayout(List<int> ordered)
    {
        var result = new List<Point>(ordered.Count);
        double containerWidth = AssociatedObject?.ItemsPanelRoot?.Bounds.Width ?? AssociatedObject?.Bounds.Width ?? 400;
        double x = 0, y = 0, rowHeight = 0;
        for (int i = 0; i < ordered.Count; i++)
        {
            int modelIndex = ordered[i];
            var bounds = TileBounds[modelIndex];
            double w = bounds.Width;
            double h = bounds.Height;

            if (x + w > containerWidth && x > 0)
            {
                x = 0;
                y += rowHeight;
                rowHeight = 0;
            }

            result.Add(new Point(x, y));
            x += w;
            rowHeight = System.Math.Max(rowHeight, h);
        }

        return result;
    }

    /// <summary>
    /// Every drag end, completed or cancelled, goes through here, and the index resets come after
    /// RemoveReflowTransitions, which still needs them.
    /// </summary>
    private void TeardownDrag()
    {
        if (DraggedTile != null)
        {
            DraggedTile.IsDragging = false;
            DraggedTile = null;
        }

        RemoveGhost();
        RemoveReflowTransitions();
        IsDragging = false;
        DraggedModelIndex = -1;
        CurrentInsertIndex = -1;
        TileBounds.Clear();
        AutoScrollSource = null;
    }

    private void ResetState()
    {
        PendingDrag = false;
        DraggedTile = null;
    }

    private bool ExceededDragThreshold(Point position)
    {
        // Falls back to a scaling of 1 when the list is not in a TopLevel.
        double scale = (AssociatedObject?.GetVisualRoot() as TopLevel)?.RenderScaling ?? 1.0;
        return GetDistance(PendingPointerPosition, position) >= DragThreshold * scale;
    }

    /// <summary>
    /// Checks the starting visual itself before its parents and returns null when no visual in the
    /// chain matches.
    /// </summary>
    private static T? FindAncestor<T>(Visual? visual) where T : class
    {
        var visualArg = visual;
        while (visualArg != null)
        {
            if (visualArg is T target)
                return target;
            visualArg = visualArg.GetVisualParent();
        }

        return null;
    }

    private static double GetDistance(Point a, Point b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        return System.Math.Sqrt((dx * dx) + (dy * dy));
    }
}
