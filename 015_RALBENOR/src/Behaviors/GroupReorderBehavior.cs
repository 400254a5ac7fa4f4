using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia.Views;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels;

namespace RALBENOR.Behaviors;

/// <summary>
/// Behavior that enables drag-and-drop reordering of RalbenorGroupItems in FixtureGroupsView.
/// Implements the iOS-style reorder where items shift to make room as you drag.
/// </summary>
public class GroupReorderBehavior : Behavior<ListBox>
{
    private const double DragThreshold = 6;   // Min pixels before activating drag
    private const double DragDelayMs = 150;
    
    private int _dragIndex = -1;              // Original item index when drag started
    private int _currentInsertIndex = -1;     // Current target insert position
    private bool _isPending;                  // Waiting to see if click or drag
    private Point _pressPosition;
    private bool _isDragging;
    private RalbenorGroupItem? _draggedItem;
    private Border? _ghost;
    private readonly List<Rect> _itemBounds = new();  // Cached bounds of all items
    
    // Track animated items for cleanup
    private readonly List<(Control Control, TransformOperationsTransition Transition)> _animatingItems = new();
    
    /// <summary>
    /// Canvas where ghost element is rendered. Set from XAML.
    /// </summary>
    public Canvas? GhostCanvas
    {
        get => GetValue(GhostCanvasProperty);
        set => SetValue(GhostCanvasProperty, value);
    }
    
    public static readonly StyledProperty<Canvas?> GhostCanvasProperty =
        AvaloniaProperty.Register<GroupReorderBehavior, Canvas?>(nameof(GhostCanvas));
    
    public bool IsMidiLearnActive
    {
        get => GetValue(IsMidiLearnActiveProperty);
        set => SetValue(IsMidiLearnActiveProperty, value);
    }
    
    public static readonly StyledProperty<bool> IsMidiLearnActiveProperty =
        AvaloniaProperty.Register<GroupReorderBehavior, bool>(nameof(IsMidiLearnActive));

    protected override void OnAttached()
    {
        base.OnAttached();
        
        if (AssociatedObject is null)
            return;
        
        AssociatedObject.PointerPressed += OnPointerPressed;
        AssociatedObject.PointerMoved += OnPointerMoved;
        AssociatedObject.PointerReleased += OnPointerReleased;
        AssociatedObject.PointerCaptureLost += OnPointerCaptureLost;
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        
        if (AssociatedObject is null)
            return;
        
        AssociatedObject.PointerPressed -= OnPointerPressed;
        AssociatedObject.PointerMoved -= OnPointerMoved;
        AssociatedObject.PointerReleased -= OnPointerReleased;
        AssociatedObject.PointerCaptureLost -= OnPointerCaptureLost;
        
        // Clears any drag in progress, so the ghost, the tile transforms and the IsDragging flag
        // do not outlive the behavior.
        CleanupDrag();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Drag is disabled while MIDI learn is active, so a press there works only as a normal
        // click.
        if (AssociatedObject is null || IsMidiLearnActive)
            return;
        
        var properties = e.GetCurrentPoint(AssociatedObject).Properties;
        if (!properties.IsLeftButtonPressed)
            return;
        
        var source = e.Source as Visual;
        var groupItem = FindParent<RalbenorGroupItem>(source);
        
        if (groupItem is null || !groupItem.IsDraggable)
            return;
        
        // Get the ListBoxItem container index
        var listBoxItem = FindParent<ListBoxItem>(groupItem);
        if (listBoxItem is null)
            return;
        
        var index = AssociatedObject.IndexFromContainer(listBoxItem);
        if (index < 0)
            return;
        
        // Only a pending state is recorded here. The drag does not start until the pointer passes
        // the threshold, so plain clicks still reach the tile.
        _isPending = true;
        _pressPosition = e.GetPosition(AssociatedObject);
        _dragIndex = index;
        _draggedItem = groupItem;
        // The insert index starts equal to the drag index, so releasing without moving to a new
        // slot leaves the order unchanged.
        _currentInsertIndex = index;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (AssociatedObject is null) return;
        
        if (!_isPending && !_isDragging) return;
        
        var position = e.GetPosition(AssociatedObject);
        
        if (_isPending && !_isDragging)
        {
            // Check if we've moved past threshold
            // Scale threshold based on DPI
            double scaling = 1.0;
            if (AssociatedObject.GetVisualRoot() is TopLevel top)
                scaling = top.RenderScaling;
            
            var effectiveThreshold = DragThreshold * scaling;

            // The move threshold is 6 units multiplied by RenderScaling, so at 150% scaling the
            // pointer must travel 9 units before a press becomes a drag.
            if (Distance(_pressPosition, position) < effectiveThreshold)
                return;
            
            // Activate ghost mode immediately
            BeginGhostDrag(e);
        }
        
        if (_isDragging)
        {
            UpdateGhostDrag(e);
        }
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_isDragging)
        {
            FinalizeDrag();
        }
        
        // This always runs after FinalizeDrag so a press that never passed the threshold is
        // forgotten and the next move does not start a drag.
        ClearPendingPress();
    }
    
    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (_isDragging)
        {
            AbortDrag();
        }
        
        // Capture loss aborts the drag without reordering. The tiles go back to their original
        // places.
        ClearPendingPress();
    }

    private void BeginGhostDrag(PointerEventArgs e)
    {
        if (AssociatedObject is null || _draggedItem is null)
            return;

        _isDragging = true;
        _isPending = false;
        
        // Capturing the pointer keeps move and release events coming when the pointer leaves the
        // ListBox. Losing the capture later aborts the drag through OnPointerCaptureLost.
        e.Pointer.Capture(AssociatedObject);
        
        // Cache all item bounds for position calculations
        CacheItemBounds();
        
        _draggedItem.IsDragging = true;
        
        // Create ghost element
        CreateGhost(_draggedItem);

        if (GhostCanvas is not null)
        {
            GhostCanvas.IsVisible = true;
        }
        
        // Attach transitions so item shifts are animated
        PrepareItemTransitions();
        
        // Position ghost at pointer
        UpdateGhostPosition(e);
    }

    private void UpdateGhostDrag(PointerEventArgs e)
    {
        UpdateGhostPosition(e);

        // Calculate which position the dragged item should be at
        var pos = e.GetPosition(AssociatedObject);
        var newInsertIndex = CalculateInsertIndex(pos);

        if (newInsertIndex != _currentInsertIndex)
        {
            _currentInsertIndex = newInsertIndex;
            AnimateItemShifts();
        }
    }

    private void FinalizeDrag()
    {
        // Capture values BEFORE cleanup resets them
        var fromIndex = _dragIndex;
        var toIndex = _currentInsertIndex;
        
        // Reset visuals immediately
        CleanupDrag();
        
        // Only move if indices are valid and different
        if (fromIndex >= 0 && toIndex >= 0 && fromIndex != toIndex)
        {
            try
            {
                var groups = App.Services.GetRequiredService<IMainWindowViewModel>().FixtureManagerGroups;
                
                // Validate indices are within bounds
                if (fromIndex < groups.Count && toIndex < groups.Count)
                {
                    groups.Move(fromIndex, toIndex);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    private void AbortDrag()
    {
        CleanupDrag();
    }
    
    #region Ghost Management
    
    private void CreateGhost(RalbenorGroupItem source)
    {
        if (GhostCanvas is null)
            return;
        
        // Create a simple visual copy
        var ghost = new Border
        {
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromArgb(200, 60, 60, 60)), // Semi-transparent
            BorderBrush = new SolidColorBrush(Color.FromArgb(150, 100, 100, 100)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 4),
            Child = new TextBlock
            {
                Text = source.Text,
                Foreground = new SolidColorBrush(Colors.White),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            },
            Opacity = 0.85,
            IsHitTestVisible = false
        };
        
        _ghost = ghost;
        GhostCanvas.Children.Add(ghost);
    }
    
    private void UpdateGhostPosition(PointerEventArgs e)
    {
        if (_ghost is null || GhostCanvas is null)
            return;
        
        // The ghost is offset 8 units down and right of the pointer in GhostCanvas coordinates, so
        // it does not sit under the cursor.
        var pos = e.GetPosition(GhostCanvas);
        Canvas.SetLeft(_ghost, pos.X + 8);
        Canvas.SetTop(_ghost, pos.Y + 8);
    }
    
    private void RemoveGhost()
    {
        if (_ghost is not null && GhostCanvas is not null)
        {
            GhostCanvas.Children.Remove(_ghost);
        }
        _ghost = null;
        
        if (GhostCanvas is not null)
        {
            // The canvas is hidden whenever the ghost is removed, so it is visible only during a
            // drag.
            GhostCanvas.IsVisible = false;
        }
    }
    
    #endregion
    
    #region Animation & Position Calculation
    
    /// <summary>
    /// Cache the bounds of all items for position calculations.
    /// </summary>
    private void CacheItemBounds()
    {
        _itemBounds.Clear();
        
        if (AssociatedObject is null)
            return;
        
        var itemCount = AssociatedObject.ItemCount;
        for (int i = 0; i < itemCount; i++)
        {
            var container = AssociatedObject.ContainerFromIndex(i);
            if (container is Control control)
            {
                _itemBounds.Add(control.Bounds);
            }
            else
            {
                // An empty Rect keeps _itemBounds aligned with item indices, so bounds stay
                // indexed by item. A tile without a container counts as zero-size at the origin
                // when snapping and flowing.
                _itemBounds.Add(new Rect()); // Placeholder for virtualized items
            }
        }
    }
    
    /// <summary>
    /// Add a render transform transition to every item except the dragged one.
    /// </summary>
    private void PrepareItemTransitions()
    {
        if (AssociatedObject is null)
            return;
        
        _animatingItems.Clear();
        
        var itemCount = AssociatedObject.ItemCount;
        for (int i = 0; i < itemCount; i++)
        {
            // Skip the dragged item itself (it's represented by the ghost)
            if (i == _dragIndex) continue;
            
            var container = AssociatedObject.ContainerFromIndex(i);
            if (container is not Control control)
                continue;
            
            var anim = new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = TimeSpan.FromMilliseconds(150),
                Easing = new QuadraticEaseOut()
            };

            // Transitions may be null on a fresh container. The transition added here is recorded
            // so that ResetItemPositions can remove just this one and leave any styled transitions
            // alone.
            if (control.Transitions == null)
                control.Transitions = new Transitions();

            control.Transitions.Add(anim);
            _animatingItems.Add((control, anim));
        }
    }
    
    /// <summary>
    /// Apply transforms to all items to show where they will be after the drop.
    /// </summary>
    private void AnimateItemShifts()
    {
        if (AssociatedObject is null || _itemBounds.Count == 0)
            return;
        
        int itemCount = _itemBounds.Count;
        
        // Build the display order with the dragged item at the insert position
        var newOrder = new List<int>(itemCount);
        for (int i = 0; i < itemCount; i++)
        {
            if (i != _dragIndex)
                newOrder.Add(i);
        }
        
        // After the dragged index is removed, newOrder has itemCount - 1 entries. Clamping lets an
        // insert index at the end still be a legal Insert position.
        int insertAt = Math.Min(_currentInsertIndex, newOrder.Count);
        newOrder.Insert(insertAt, _dragIndex);
        
        // The slide targets come from re-flowing the cached sizes, not from a fresh layout, so
        // they show where the tiles would sit after the drop.
        var targetPositions = CalculateTargetPositions(newOrder);

        for (int displayIndex = 0; displayIndex < newOrder.Count; displayIndex++)
        {
            int itemIndex = newOrder[displayIndex];
            if (itemIndex == _dragIndex) continue;
            
            var container = AssociatedObject.ContainerFromIndex(itemIndex);
            if (container is not Control control) continue;
            
            var originalBounds = _itemBounds[itemIndex];
            var target = targetPositions[displayIndex];
            
            // Offsets are relative to the bounds cached when the drag began. This works because
            // the transform is applied on top of the real layout position, which does not change
            // during the drag.
            double offsetX = target.X - originalBounds.X;
            double offsetY = target.Y - originalBounds.Y;
            
            // Skip items that don't need to move
            if (Math.Abs(offsetX) < 0.5 && Math.Abs(offsetY) < 0.5) {
                // The RenderTransform is cleared rather than set to a zero translate, so an item
                // that moves back to its slot animates home through its transition.
                control.RenderTransform = null;
                continue;
            }
            
            // Use a single translate with both X and Y to prevent the diagonal seam
            control.RenderTransform = TransformOperations.Parse(FormattableString.Invariant($"translate({offsetX}px, {offsetY}px)"));
        }
    }
    
    /// <summary>
    /// Reset all items to their original positions.
    /// </summary>
    private void ResetItemPositions()
    {
        foreach (var (control, transition) in _animatingItems)
        {
            // The transition is removed before RenderTransform is cleared, so the tiles snap back
            // at once instead of animating home after the drop.
            control.Transitions?.Remove(transition);
            control.RenderTransform = null;
        }
        _animatingItems.Clear();
        
        // Reset dragged item transform
        if (AssociatedObject is not null && _dragIndex >= 0 && _dragIndex < AssociatedObject.ItemCount)
        {
            var container = AssociatedObject.ContainerFromIndex(_dragIndex);
            if (container is Control control)
            {
                control.RenderTransform = null;
            }
        }
    }
    #endregion
    
    #region Layout Calculation
    
    /// <summary>
    /// Calculate where each item should be positioned based on insert order.
    /// Uses iOS-style flow: left-to-right, row-wrapping.
    /// </summary>
    private List<Point> CalculateTargetPositions(List<int> insertOrder)
    {
        var positions = new List<Point>(insertOrder.Count);

        // The width 400 is used only when there is no associated ListBox. Otherwise the ListBox's
        // current width decides the wrap points.
        var containerWidth = AssociatedObject?.Bounds.Width ?? 400;
        
        double currentX = 0, currentY = 0, rowHeight = 0;
        
        for (int displayIndex = 0; displayIndex < insertOrder.Count; displayIndex++)
        {
            int itemIndex = insertOrder[displayIndex];
            var itemBounds = _itemBounds[itemIndex];
            double itemWidth = itemBounds.Width;
            double itemHeight = itemBounds.Height;
            
            // Check if item fits in current row
            if (currentX + itemWidth > containerWidth && currentX > 0)
            {
                currentX = 0;
                currentY += rowHeight;
                rowHeight = 0;
            }
            
            positions.Add(new Point(currentX, currentY));
            
            currentX += itemWidth;
            rowHeight = Math.Max(rowHeight, itemHeight);
        }
        
        return positions;
    }
    
    #endregion
    
    private void CleanupDrag()
    {
        if (_draggedItem is not null)
        {
            _draggedItem.IsDragging = false;
            _draggedItem = null;
        }
        
        RemoveGhost();
        ResetItemPositions();
        
        _isDragging = false;
        _dragIndex = -1;
        _currentInsertIndex = -1;
        _itemBounds.Clear();
    }
    
    private void ClearPendingPress()
    {
        _isPending = false;
        _draggedItem = null;
    }
    
    #region Helpers
    
    /// <summary>
    /// Walks up the visual tree from the event source, which includes the source itself, and
    /// returns null when there is no match.
    /// </summary>
    private static T? FindParent<T>(Visual? visual) where T : Visual
    {
        while (visual is not null)
        {
            if (visual is T target)
                return target;
            visual = visual.GetVisualParent();
        }
        return null;
    }
    
    private static double Distance(Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
    
    #endregion

    /// <summary>
    /// Calculates the new insertion index based on the pointer position in the viewport.
    /// </summary>
    private int CalculateInsertIndex(Point pointerPos)
    {
        // With no cached bounds the drop target stays at the origin, so FinalizeDrag sees
        // fromIndex == toIndex and does not move anything.
        if (_itemBounds.Count == 0) return _dragIndex;

        int itemCount = _itemBounds.Count;
        
        // Find the closest visual position
        int bestIndex = _dragIndex;
        double minDist = double.MaxValue;

        // Walks one more slot than there are items: slot i means "before item i", and slot
        // itemCount means "after the last item". For example, with 4 items it tests 5 gaps.
        for (int i = 0; i <= itemCount; i++)
        {
            Point targetSnapPoint;
            if (i == 0) 
            {
                // Before first item
                var r = _itemBounds[0];
                targetSnapPoint = new Point(r.X, r.Center.Y); 
            }
            else if (i == itemCount) 
            {
                // After last item
                var r = _itemBounds[itemCount - 1];
                targetSnapPoint = new Point(r.Right, r.Center.Y);
            }
            else 
            {
                // Between i-1 and i
                var prevR = _itemBounds[i-1];
                var nextR = _itemBounds[i];
                
                // Two neighbours count as one row when their centres differ in Y by less than the
                // previous item's height. Otherwise the gap sits at a row break, so the snap point
                // is the start of the next row.
                if (Math.Abs(prevR.Center.Y - nextR.Center.Y) < prevR.Height)
                {
                    // Same row: midpoint
                    targetSnapPoint = new Point((prevR.Right + nextR.X) / 2, (prevR.Center.Y + nextR.Center.Y) / 2);
                }
                else
                {
                    // New row: start of next item
                    targetSnapPoint = new Point(nextR.X, nextR.Center.Y);
                }
            }
            
            // Distance squared
            double dx = pointerPos.X - targetSnapPoint.X;
            double dy = pointerPos.Y - targetSnapPoint.Y;
            double distSq = dx*dx + dy*dy;
            
            if (distSq < minDist)
            {
                minDist = distSq;
                bestIndex = i;
            }
        }
        
        // Slots after the dragged item shift down by one once it is removed from the list
        if (bestIndex > _dragIndex) bestIndex--;

        // Clamp index to valid range
        // When dragging items down, we might calculate index = count, but valid is count-1
        if (bestIndex > itemCount - 1) bestIndex = itemCount - 1;
        if (bestIndex < 0) bestIndex = 0;
        
        return bestIndex;
    }
}
