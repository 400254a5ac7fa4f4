/*
 * Lets the user drag a list item by its handle to a new position, then reports the source and
 * target indexes. A left press on a PART_DragHandle panel inside a draggable RalbenorListItem
 * records the item's index. Vertical movement past a threshold starts the drag: the pointer is
 * captured, row spacing is measured, a bitmap ghost of the row is placed on GhostCanvas, and the
 * real row is hidden. Each later move repositions the ghost, scrolls the list near its edges,
 * recomputes the hovered slot from the ghost's centre and slides the rows in between aside with
 * animated transforms. Release commits through ReorderCommand or the view model, while a lost
 * capture only cancels. TearDown clears all drag state and visual changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.ViewModels.Show;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Behaviors;

public class RalbenorListItemReorderBehavior : Behavior<ItemsControl>
{
    public static readonly StyledProperty<Canvas?> GhostCanvasProperty =
        AvaloniaProperty.Register<RalbenorListItemReorderBehavior, Canvas?>(nameof(GhostCanvas));

    public static readonly StyledProperty<ReorderListType> ListTypeProperty =
        AvaloniaProperty.Register<RalbenorListItemReorderBehavior, ReorderListType>(nameof(ListType), ReorderListType.Programs);

    public static readonly StyledProperty<IBanksProgramsViewModel?> ViewModelProperty =
        AvaloniaProperty.Register<RalbenorListItemReorderBehavior, IBanksProgramsViewModel?>(nameof(ViewModel));

    public static readonly StyledProperty<ICommand?> ReorderCommandProperty =
        AvaloniaProperty.Register<RalbenorListItemReorderBehavior, ICommand?>(nameof(ReorderCommand));

    /// <summary>
    /// Measured in device-independent units and scaled by the window's render scaling before
    /// comparison.
    /// </summary>
    const double DragStartThreshold = 6;
    const double AnimationMs = 150;

    bool isPressed;
    Point pointerStart;
    bool isDragging;
    Image? ghostImage;
    Control? draggedContainer;
    object? draggedItem;
    Visual? listVisual;
    RowMetrics? rowMetrics;
    int rowCount;
    double grabOffsetY;
    double ghostLeft;
    int draggedIndex = -1;
    int hoveredIndex = -1;
    /// <summary>
    /// Records each transition this behaviour adds, so teardown removes only those and leaves other
    /// transitions on the containers in place.
    /// </summary>
    readonly Dictionary<Control, TransformOperationsTransition> displacementTransitions = new();

    public Canvas? GhostCanvas
    {
        get => GetValue(GhostCanvasProperty);
        set => SetValue(GhostCanvasProperty, value);
    }

    public ReorderListType ListType
    {
        get => GetValue(ListTypeProperty);
        set => SetValue(ListTypeProperty, value);
    }

    public IBanksProgramsViewModel? ViewModel
    {
        get => GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    // Optional. When set, its CanExecute/Execute receive a ReorderCommandParameter.
    // When null the behavior falls back to ViewModel.ReorderProgramsInActiveBank /
    // ReorderBanksInShow.
    public ICommand? ReorderCommand
    {
        get => GetValue(ReorderCommandProperty);
        set => SetValue(ReorderCommandProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();

        if (AssociatedObject == null)
            return;

        // Passing true for handled events lets presses that child controls inside the item already
        // handled still reach the behaviour.
        AssociatedObject.AddHandler(InputElement.PointerPressedEvent, OnListPointerPressed, RoutingStrategies.Bubble, true);
        AssociatedObject.AddHandler(InputElement.PointerMovedEvent, OnListPointerMoved, RoutingStrategies.Bubble, true);
        AssociatedObject.AddHandler(InputElement.PointerReleasedEvent, OnListPointerReleased, RoutingStrategies.Bubble, true);
        AssociatedObject.PointerCaptureLost += OnPointerCaptureLost;
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();

        if (AssociatedObject == null)
            return;

        AssociatedObject.RemoveHandler(InputElement.PointerPressedEvent, OnListPointerPressed);
        AssociatedObject.RemoveHandler(InputElement.PointerMovedEvent, OnListPointerMoved);
        AssociatedObject.RemoveHandler(InputElement.PointerReleasedEvent, OnListPointerReleased);
        AssociatedObject.PointerCaptureLost -= OnPointerCaptureLost;

        // Restores a hidden row and any shifted rows if the behaviour is detached in the middle of
        // a drag.
        TearDown();
    }

    void OnListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (AssociatedObject == null)
            return;

        if (!e.GetCurrentPoint(AssociatedObject).Properties.IsLeftButtonPressed)
            return;

        // Only the dedicated drag handle initiates a drag, so presses elsewhere in the
        // item keep their normal behaviour.
        if (!IsInDragHandle(e.Source as Visual))
            return;

        // Handle and item are checked separately: the handle must sit inside an RalbenorListItem that
        // allows dragging.
        var hit = FindAncestor<RalbenorListItem>(e.Source as Visual);
        if (hit == null || !hit.CanStartDrag)
            return;

        // Maps the visual item to the ItemsControl's realized container so its index can be found.
        var container = ContainerContainingFromItem(hit);
        if (container == null)
            return;

        var index = IndexOfContainer(container);
        if (index < 0)
            return;

        isPressed = true;
        pointerStart = e.GetPosition(AssociatedObject);

        draggedIndex = index;
        hoveredIndex = index;
        // CommitDrag uses the stored item only to require that the row had a data context.
        draggedItem = container.DataContext;
    }

    void OnListPointerMoved(object? sender, PointerEventArgs e)
    {
        if (AssociatedObject == null)
            return;

        if (!isPressed && !isDragging)
            return;

        var point = e.GetPosition(AssociatedObject);

        if (isPressed && !isDragging)
        {
            var scale = (AssociatedObject.GetVisualRoot() as TopLevel)?.RenderScaling ?? 1.0;

            // Only vertical travel counts. At scale 1.5 the pointer must move 9 units up or down,
            // so sideways movement never starts a drag.
            if (Math.Abs(point.Y - pointerStart.Y) < DragStartThreshold * scale)
                return;

            // The same move event continues into UpdateDrag, so the ghost and hover state are
            // already current on the first drag frame.
            StartDrag(e);
        }

        if (isDragging)
            UpdateDrag(e);
    }

    void OnListPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // CommitDrag tears down on its own before reordering; ResetPress also clears a press that
        // never became a drag.
        if (isDragging)
            CommitDrag();

        ResetPress();
    }

    void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Losing capture cancels the drag: visuals are restored and no reorder is issued.
        if (isDragging)
            TearDown();

        ResetPress();
    }

    void StartDrag(PointerEventArgs e)
    {
        if (AssociatedObject == null)
            return;

        isDragging = true;
        isPressed = false;

        // Capturing keeps move and release events arriving even when the pointer leaves the list.
        e.Pointer.Capture(AssociatedObject);

        if (GhostCanvas != null)
            GhostCanvas.IsVisible = true;

        // CaptureRowMetrics must run first, because it sets rowCount and SpawnGhost rejects any
        // draggedIndex at or above rowCount.
        CaptureRowMetrics();
        SpawnGhost(e);
        UpdateTrackingPosition(e);
    }

    void UpdateDrag(PointerEventArgs e)
    {
        UpdateTrackingPosition(e);

        // Step the nearest ancestor ScrollViewer so the list scrolls while the pointer
        // is held near its edges.
        var scrollViewer = listVisual?.FindAncestorOfType<ScrollViewer>();

        if (scrollViewer != null)
            DragEdgeScroll.Step(scrollViewer, e);

        // When the slot is unchanged the displacement is not reapplied, so running transitions are
        // not restarted on every pointer move.
        var newHover = ComputeHoveredIndex(UpdateHoverCoordinate());

        if (newHover != hoveredIndex)
        {
            hoveredIndex = newHover;
            ApplyDisplacement();
        }
    }

    // Returns the Y (in the list's row space) of the center of the dragged item's CURRENT
    // visual position. Using the midpoint instead of the top edge is what makes the drop
    // target track pointer direction: with the top edge as the cursor, "ghost overlap center"
    // and "cursor position" are the same value, so the dragged item reverses exactly every
    // time the cursor reverses. With the midpoint as the cursor, the item only flips when
    // the cursor is on the OPPOSITE side, which is the expected behaviour for drag-to-place.
    double UpdateHoverCoordinate()
    {
        // NaN makes ComputeHoveredIndex keep the previous hovered index.
        if (ghostImage == null || GhostCanvas == null || listVisual == null)
            return double.NaN;

        var ghostTopInCanvas = Canvas.GetTop(ghostImage);
        var ghostHeight = ghostImage.Height;
        var itemCenterInCanvas = ghostTopInCanvas + ghostHeight / 2.0;

        // The point is translated into listVisual, the container's parent, which is the same space
        // as the Bounds.Y values CaptureRowMetrics measured.
        var inList = GhostCanvas.TranslatePoint(new Point(0, itemCenterInCanvas), listVisual);

        return inList?.Y ?? double.NaN;
    }

    void CommitDrag()
    {
        var from = draggedIndex;
        var to = hoveredIndex;
        var item = draggedItem;

        // A drop back on the original slot, or a drag that never resolved an index, only cleans
        // up.
        if (from < 0 || to < 0 || from == to || item == null)
        {
            TearDown();
            return;
        }

        var listType = ListType;

        // Teardown runs before the reorder, so opacity and transforms are restored before the
        // collection changes.
        TearDown();

        // A bound command takes precedence. When CanExecute is false nothing is reordered and the
        // view model fallback is skipped.
        if (ReorderCommand != null)
        {
            var parameter = new ReorderCommandParameter(from, to);

            if (ReorderCommand.CanExecute(parameter))
                ReorderCommand.Execute(parameter);

            return;
        }

        var vm = ResolvedViewModel;

        if (vm == null)
            return;

        if (listType == ReorderListType.Programs)
        {
            // Reordering programs needs a selected bank; banks can be reordered without one.
            if (vm.SelectedBank == null) return;

            vm.ReorderProgramsInActiveBank(from, to);
        }
        else
        {
            vm.ReorderBanksInShow(from, to);
        }
    }

    /// <summary>
    /// An explicitly bound ViewModel wins over the list's DataContext.
    /// </summary>
    IBanksProgramsViewModel? ResolvedViewModel => ViewModel ?? AssociatedObject?.DataContext as IBanksProgramsViewModel;

    void SpawnGhost(PointerEventArgs e)
    {
        if (GhostCanvas == null || AssociatedObject == null)
            return;

        if (draggedIndex < 0 || draggedIndex >= rowCount)
            return;

        var container = AssociatedObject.ContainerFromIndex(draggedIndex);

        if (container == null)
            return;

        draggedContainer = container;

        var pointerOnCanvas = e.GetPosition(GhostCanvas);
        // If the container cannot be translated into canvas space, its top is taken as (0,0).
        var itemTopInCanvas = container.TranslatePoint(new Point(0, 0), GhostCanvas).GetValueOrDefault();

        // With the pointer at canvas Y 130 and the item's top at 100, the offset is 30. The ghost
        // top stays at pointerY − 30, so the spot the user grabbed stays under the pointer.
        grabOffsetY = pointerOnCanvas.Y - itemTopInCanvas.Y;

        var itemLeftInCanvas = itemTopInCanvas.X;
        ghostLeft = itemLeftInCanvas;

        var width = container.Bounds.Width;
        var height = container.Bounds.Height;

        // Sizes are rounded up to at least one pixel, so bounds of 200.4 × 0 render into a 201 × 1
        // bitmap.
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(width));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(height));
        var rtb = new RenderTargetBitmap(new PixelSize(pixelWidth, pixelHeight));

        rtb.Render(container);

        var image = new Image
        {
            Source = rtb,
            Width = width,
            Height = height,
            Stretch = Stretch.Fill,
            IsHitTestVisible = false
        };

        ghostImage = image;
        GhostCanvas.Children.Add(image);

        // The real row stays in the layout but becomes invisible, so the ghost appears to be the
        // row and its slot stays reserved while neighbours shift.
        container.Opacity = 0;
    }

    void UpdateTrackingPosition(PointerEventArgs e)
    {
        if (ghostImage == null || GhostCanvas == null || AssociatedObject == null)
            return;

        var pointerOnCanvas = e.GetPosition(GhostCanvas);

        // The left edge stays fixed at the row's original X, so the ghost moves only vertically.
        Canvas.SetLeft(ghostImage, ghostLeft);
        Canvas.SetTop(ghostImage, pointerOnCanvas.Y - grabOffsetY);
    }

    void TeardownGhost()
    {
        if (draggedContainer != null)
        {
            draggedContainer.Opacity = 1.0;
            // Clears any displacement transform the dragged row may carry.
            draggedContainer.RenderTransform = null;
            draggedContainer = null;
        }

        if (ghostImage != null && GhostCanvas != null)
            GhostCanvas.Children.Remove(ghostImage);

        ghostImage = null;

        if (GhostCanvas != null)
            GhostCanvas.IsVisible = false;
    }

    void CaptureRowMetrics()
    {
        rowMetrics = null;
        listVisual = null;
        rowCount = 0;

        if (AssociatedObject == null) return;
        
        rowCount = AssociatedObject.ItemCount;
        if (rowCount == 0) return;

        // This local variable shadows the field; the field itself is set in SpawnGhost.
        var draggedContainer = AssociatedObject.ContainerFromIndex(draggedIndex);
        
        // If the dragged row has no realized container, listVisual stays null and hover tracking
        // yields NaN, so the hovered index never changes.
        listVisual = draggedContainer?.GetVisualParent();

        Control? firstContainer = null;
        Control? lastContainer = null;
        var firstIndex = -1;
        var lastIndex = -1;

        // Unrealized containers are skipped; row spacing is taken from the first and last realized
        // rows.
        for (int i = 0; i < rowCount; i++)
        {
            var container = AssociatedObject.ContainerFromIndex(i);

            if (container == null)
                continue;

            if (firstContainer == null)
            {
                firstContainer = container;
                firstIndex = i;
            }

            lastContainer = container;
            lastIndex = i;
        }

        if (firstContainer == null) return;

        var rowHeight = firstContainer.Bounds.Height;
        // If index 2 sits at Y 80 and index 6 at Y 240, the pitch is (240 − 80) / 4 = 40 and
        // FirstTop is 80 − 2 × 40 = 0. This extrapolates row positions to rows that are not
        // realized.
        var pitch = lastIndex > firstIndex
            ? (lastContainer!.Bounds.Y - firstContainer.Bounds.Y) / (lastIndex - firstIndex)
            : rowHeight;

        // A pitch of zero or less, such as rows stacked at the same Y, falls back to the row
        // height, or to 1.
        if (pitch <= 0)
            pitch = rowHeight > 0 ? rowHeight : 1;

        var firstTop = firstContainer.Bounds.Y - firstIndex * pitch;

        rowMetrics = new RowMetrics(firstTop, pitch, rowHeight);
    }

    void EnsureTransition(Control container)
    {
        // Each container gets its transition only once, however many times the hovered slot
        // changes.
        if (displacementTransitions.ContainsKey(container))
            return;

        // If the container has no Transitions collection, one is created before the transition is
        // added.
        var transition = new TransformOperationsTransition
        {
            Property = Visual.RenderTransformProperty,
            Duration = TimeSpan.FromMilliseconds(AnimationMs),
            Easing = new QuadraticEaseOut()
        };

        (container.Transitions ??= new Transitions()).Add(transition);
        displacementTransitions[container] = transition;
    }

    void TeardownDisplacementTransitions()
    {
        // Removes only the transitions this behaviour added and resets the shifted rows to their
        // layout position.
        foreach (var (container, transition) in displacementTransitions)
        {
            container.Transitions?.Remove(transition);
            container.RenderTransform = null;
        }

        displacementTransitions.Clear();
    }

    int ComputeHoveredIndex(double coordinate)
    {
        // A missing coordinate or missing metrics keeps the current hover, and so does a negative
        // index.
        if (double.IsNaN(coordinate) || rowMetrics == null)
            return hoveredIndex;

        var index = rowMetrics.Value.IndexAt(coordinate, rowCount);

        return index >= 0 ? index : hoveredIndex;
    }

    void ApplyDisplacement()
    {
        if (AssociatedObject == null || rowMetrics == null || draggedIndex < 0 || hoveredIndex < 0)
            return;

        var (_, pitch, _) = rowMetrics.Value;

        var dragged = draggedIndex;
        var hovered = hoveredIndex;

        var rangeStart = Math.Min(dragged, hovered);
        var rangeEnd = Math.Max(dragged, hovered);
        // With dragged 1 and hovered 4, rows 2–4 move up one pitch into the vacated slot while the
        // others return to 0. Dragging upward from 4 to 1 moves rows 1–3 down instead.
        var shift = dragged < hovered ? -pitch : pitch;

        for (int i = 0; i < rowCount; i++)
        {
            if (i == dragged)
                continue;

            var neighborContainer = AssociatedObject.ContainerFromIndex(i);

            if (neighborContainer == null)
                continue;

            var displacement = (i >= rangeStart && i <= rangeEnd) ? shift : 0;

            // A row outside the range is reset only if it was animated before, so untouched rows
            // keep their own transforms.
            if (Math.Abs(displacement) < 0.5)
            {
                if (displacementTransitions.ContainsKey(neighborContainer))
                    neighborContainer.RenderTransform = null;
                continue;
            }

            EnsureTransition(neighborContainer);
            // The invariant culture keeps a dot as the decimal separator, so the transform string
            // parses in any locale.
            neighborContainer.RenderTransform = TransformOperations.Parse(string.Create(CultureInfo.InvariantCulture, $"translate(0px, {displacement}px)"));
        }
    }

    /// <summary>
    /// Leaves isPressed to ResetPress, which callers run after this.
    /// </summary>
    void TearDown()
    {
        TeardownGhost();
        TeardownDisplacementTransitions();

        isDragging = false;
        draggedIndex = -1;
        hoveredIndex = -1;
        draggedItem = null;
        rowMetrics = null;
        rowCount = 0;
        listVisual = null;
    }

    void ResetPress()
    {
        isPressed = false;
    }

    static bool IsInDragHandle(Visual? source)
    {
        for (var node = source; node != null; node = node.GetVisualParent())
        {
            // Accept a Panel named PART_DragHandle on the way up from the source.
            if (node is Panel && node.Name == "PART_DragHandle")
                return true;

            // Stop walking once we reach the item itself.
            if (node is RalbenorListItem)
                return false;
        }

        return false;
    }

    Control? ContainerContainingFromItem(RalbenorListItem item)
    {
        if (AssociatedObject == null)
            return null;

        var count = AssociatedObject.ItemCount;

        for (int i = 0; i < count; i++)
        {
            var container = AssociatedObject.ContainerFromIndex(i);

            if (container == null) continue;

            // Return the first container that has the item in its visual ancestry.
            for (Visual? node = item; node != null; node = node.GetVisualParent())
            {
                if (node == container)
                    return container;
            }
        }

        return null;
    }

    int IndexOfContainer(Control container)
    {
        if (AssociatedObject == null)
            return -1;

        var count = AssociatedObject.ItemCount;

        for (int i = 0; i < count; i++)
        {
            if (AssociatedObject.ContainerFromIndex(i) == container)
                return i;
        }

        return -1;
    }

    static TVisual? FindAncestor<TVisual>(Visual? start) where TVisual : Visual
    {
        for (var node = start; node != null; node = node.GetVisualParent())
        {
            if (node is TVisual typed)
                return typed;
        }

        return null;
    }

    /// <summary>
    /// Row layout at drag start, assuming evenly spaced rows: FirstTop is the extrapolated top of
    /// row 0 and Pitch is the distance between row tops.
    /// </summary>
    readonly record struct RowMetrics(double FirstTop, double Pitch, double RowHeight)
    {
        public double FixtureTopAt(int index) => FirstTop + index * Pitch;

        public double SlotMidpointAt(int index) => FixtureTopAt(index) + RowHeight / 2.0;

        public int IndexAt(double rowSpaceCoordinate, int itemCount)
        {
            if (itemCount <= 0)
                return -1;

            // With FirstTop 0, Pitch 40 and RowHeight 36, coordinate 100 gives (100 − 18) / 40 =
            // 2.05, which is row 2. Math.Round rounds exact halves to even, so 2.5 also gives 2.
            // The result is clamped to 0..itemCount−1.
            var relative = (rowSpaceCoordinate - FirstTop - RowHeight / 2.0) / Pitch;

            return Math.Clamp((int)Math.Round(relative), 0, itemCount - 1);
        }
    }
}
