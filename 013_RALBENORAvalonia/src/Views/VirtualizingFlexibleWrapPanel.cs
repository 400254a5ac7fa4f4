using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Avalonia.Views
{
    /// <summary>
    /// Panel that wraps items horizontally and supports logical scrolling.
    /// Only the first batch of items is measured synchronously; the rest use an estimated size.
    /// </summary>
    public class VirtualizingFlexibleWrapPanel : Panel, ILogicalScrollable
    {
        // Performance caches
        private readonly Dictionary<int, Size> _itemSizeCache = new();
        private readonly Dictionary<int, Rect> _itemPositionCache = new();
        
        // Virtualization and recycling
        private readonly Queue<Control> _recycledContainers = new();
        private readonly Dictionary<int, Control> _realizedContainers = new();
        private Size _estimatedItemSize = new(100, 30);
        private const int BufferItemCount = 5; // Extra items to realize above/below viewport
        /// <summary>
        /// Caps how many children are measured in one pass; all others are placed with the
        /// estimated size.
        /// </summary>
        private const int MaxItemsPerFrame = 10; // Limit measurement per frame to prevent hangs

        public bool CanHorizontallyScroll { get; set; }
        public bool CanVerticallyScroll { get; set; } = true;
        
        private Size _extent;
        public Size Extent => _extent;
        
        private Vector _offset;
        public Vector Offset 
        { 
            get => _offset;
            set
            {
                // Clamped before comparing, so setting an out-of-range offset that clamps to the
                // current one raises no event.
                var coercedValue = CoerceOffset(value);
                if (_offset != coercedValue)
                {
                    _offset = coercedValue;
                    InvalidateArrange();
                    ScrollInvalidated?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        
        private Size _viewport;
        public Size Viewport => _viewport;
        
        public event EventHandler? ScrollInvalidated;
        public void RaiseScrollInvalidated(EventArgs e) => ScrollInvalidated?.Invoke(this, e);
        
        public bool IsLogicalScrollEnabled => true;
        
        /// <summary>
        /// A line scroll moves 16 units vertically and never horizontally.
        /// </summary>
        public Size ScrollSize => new Size(0, 16); // Estimated row height for scrolling
        
        public Size PageScrollSize => new Size(0, Viewport.Height);
        
        private Vector CoerceOffset(Vector offset)
        {
            // Max(0, ...) keeps the range non-negative when content is smaller than the viewport,
            // pinning the offset at zero.
            var maxX = Math.Max(0, Extent.Width - Viewport.Width);
            var maxY = Math.Max(0, Extent.Height - Viewport.Height);
            return new Vector(
                Math.Max(0, Math.Min(offset.X, maxX)),
                Math.Max(0, Math.Min(offset.Y, maxY))
            );
        }
        
        public bool BringIntoView(Control target, Rect targetRect)
        {
            if (!this.IsVisualAncestorOf(target))
                return false;
            
            var transform = target.TransformToVisual(this);
            if (transform.HasValue)
            {
                var transformedRect = targetRect.TransformToAABB(transform.Value);
                // Scrolls so the target's top aligns with the viewport top, keeping the current
                // horizontal offset; the rectangle is relative to the viewport, so the current
                // offset is added.
                var newOffset = CoerceOffset(new Vector(Offset.X, Offset.Y + transformedRect.Top));
                Offset = newOffset;
                return true;
            }
            return false;
        }
        
        public Control? GetControlInDirection(NavigationDirection direction, Control from)
        {
            if (Children.Count == 0)
                return null;
            
            // A null or non-child origin gives -1, so Next yields the first child and Previous
            // yields null.
            var currentIndex = from != null ? Children.IndexOf(from) : -1;
            
            switch (direction)
            {
                case NavigationDirection.First:
                    return Children.FirstOrDefault();
                    
                case NavigationDirection.Last:
                    return Children.LastOrDefault();
                    
                case NavigationDirection.Next:
                    currentIndex++;
                    return currentIndex >= 0 && currentIndex < Children.Count ? Children[currentIndex] : null;
                    
                case NavigationDirection.Previous:
                    currentIndex--;
                    return currentIndex >= 0 && currentIndex < Children.Count ? Children[currentIndex] : null;
                    
                default:
                    return null;
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (Children.Count == 0)
            {
                _extent = new Size(0, 0);
                _viewport = availableSize;
                return new Size(0, 0);
            }

            // An unbounded width has no wrap point, so a fixed 500 is used; Max(1, ...) keeps
            // wrapping defined when the width is zero.
            var panelWidth = double.IsInfinity(availableSize.Width) ? 500 : availableSize.Width;
            panelWidth = Math.Max(1, panelWidth);
            _viewport = availableSize;
            
            // Clear position cache for fresh layout calculation
            _itemPositionCache.Clear();

            // Forward-only layout calculation - no backwards passes
            double currentX = 0;
            double currentY = 0;
            double rowHeight = 0;
            double maxWidth = 0;
            int measuredCount = 0;
            
            // Only measure first batch synchronously to get initial layout
            var targetMeasureCount = Math.Min(MaxItemsPerFrame, Children.Count);
            
            // One forward pass places every child: the first batch by measured size, the rest by
            // cached size or the running estimate until they have been measured.
            for (int i = 0; i < Children.Count; i++)
            {
                var child = Children[i];
                Size childSize;
                
                // Only measure first batch synchronously
                if (i < targetMeasureCount)
                {
                    // Measured with unbounded space so each child reports its natural width;
                    // wrapping is decided here, not by the child.
                    child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    childSize = child.DesiredSize;
                    
                    // Use reasonable defaults for unmeasured children
                    if (childSize.Width <= 0 || childSize.Height <= 0)
                    {
                        // A zero or negative size would stack items at one point, so it is
                        // replaced by the same 100x30 the estimate starts at.
                        childSize = new Size(100, 30);
                    }
                    
                    // Update estimated size for initial measured items
                    if (i < 5 && childSize.Width > 0 && childSize.Height > 0) // Only use first few for estimation
                    {
                        // Running average that halves the weight of older values: starting from
                        // 100x30, a 200x50 child gives 150x40, and a second gives 175x45. Max(1,
                        // ...) keeps the estimate from reaching zero.
                        _estimatedItemSize = new Size(
                            Math.Max(1, (_estimatedItemSize.Width + childSize.Width) / 2),
                            Math.Max(1, (_estimatedItemSize.Height + childSize.Height) / 2)
                        );
                    }
                    measuredCount++;
                }
                else
                {
                    // Use cached size when measured, else the estimated size
                    childSize = _itemSizeCache.TryGetValue(i, out var cachedSize) && cachedSize.Width > 0 && cachedSize.Height > 0
                        ? cachedSize
                        : _estimatedItemSize;
                }
                
                // Handle forward wrapping
                if (currentX + childSize.Width > panelWidth && currentX > 0)
                {
                    // Wraps only when the row already holds something (currentX > 0), so an item
                    // wider than the panel still gets its own row instead of looping.
                    currentX = 0;
                    currentY += rowHeight;
                    rowHeight = 0;
                }
                
                // Cache position moving forward (most efficient)
                _itemPositionCache[i] = new Rect(currentX, currentY, childSize.Width, childSize.Height);
                
                currentX += childSize.Width;
                rowHeight = Math.Max(rowHeight, childSize.Height);
                maxWidth = Math.Max(maxWidth, currentX);
            }
            
            // Final row height
            currentY += rowHeight;
            // Extent is at least the panel width, so horizontal scroll range is zero unless a
            // single item overflows the row.
            _extent = new Size(Math.Max(panelWidth, maxWidth), currentY);

            // Schedule a re-measure while unmeasured items remain
            if (targetMeasureCount < Children.Count && Enumerable.Range(targetMeasureCount, Children.Count - targetMeasureCount).Any(idx => !_itemSizeCache.ContainsKey(idx)))
            {
                // Runs at background priority after this pass; it measures the remaining items in
                // batches and caches their sizes, then invalidates measure once all are cached.
                Dispatcher.UIThread.InvokeAsync(() => 
                {
                    var remainingStart = targetMeasureCount;
                    var batchSize = 5; // Small batches for responsiveness
                    var nextBatchEnd = Math.Min(remainingStart + batchSize, Children.Count);
                    
                    if (nextBatchEnd > remainingStart)
                    {
                        // Measure remaining items progressively
                        MeasureRemainingItemsProgressively(remainingStart, panelWidth, new Size(double.PositiveInfinity, double.PositiveInfinity));
                    }
                }, DispatcherPriority.Background);
            }

            // Raise scroll invalidated with new extent
            RaiseScrollInvalidated(EventArgs.Empty);
            
            // With unbounded height the panel asks for its full content height; otherwise it fills
            // what it was given and scrolls the rest.
            var desiredHeight = double.IsInfinity(availableSize.Height) ? currentY : availableSize.Height;
            return new Size(panelWidth, Math.Max(0, desiredHeight));
        }
        
        // Progressive measurement method to distribute work across multiple frames
        private void MeasureRemainingItemsProgressively(int startIndex, double panelWidth, Size availableSize)
        {
            var remainingItems = Children.Count - startIndex;
            var itemsToMeasure = Math.Min(MaxItemsPerFrame, remainingItems);
            var endIndex = Math.Min(startIndex + itemsToMeasure, Children.Count);
            
            // Measure next batch of items
            for (int i = startIndex; i < endIndex; i++)
            {
                // Sizes already cached are skipped, so repeated batches measure each index once
                // until the caches are cleared.
                if (!_itemSizeCache.ContainsKey(i) && i < Children.Count)
                {
                    var child = Children[i];
                    var childConstraint = new Size(
                        double.IsInfinity(availableSize.Width) ? double.PositiveInfinity : availableSize.Width,
                        double.IsInfinity(availableSize.Height) ? double.PositiveInfinity : availableSize.Height
                    );
                    
                    child.Measure(childConstraint);
                    _itemSizeCache[i] = child.DesiredSize;
                    
                    // Update estimated size only for early items
                    if (i < MaxItemsPerFrame && child.DesiredSize.Width > 0 && child.DesiredSize.Height > 0)
                    {
                        // Unlike the synchronous pass, this averages over the first
                        // MaxItemsPerFrame items and does not replace non-positive sizes.
                        _estimatedItemSize = new Size(
                            Math.Max(1, (_estimatedItemSize.Width + child.DesiredSize.Width) / 2),
                            Math.Max(1, (_estimatedItemSize.Height + child.DesiredSize.Height) / 2)
                        );
                    }
                }
            }
            
            // Schedule next batch if there are more items
            if (endIndex < Children.Count)
            {
                // Use Dispatcher.UIThread.InvokeAsync instead of Post for better priority control
                Dispatcher.UIThread.InvokeAsync(() => MeasureRemainingItemsProgressively(endIndex, panelWidth, availableSize), DispatcherPriority.Background);
            }
            else
            {
                // All items measured: trigger a fresh layout pass
                Dispatcher.UIThread.InvokeAsync(() => InvalidateMeasure(), DispatcherPriority.Normal);
            }
        }
        
        private readonly Dictionary<string, long> _performanceMetrics = new();

        // Method to get performance metrics
        public IReadOnlyDictionary<string, long> GetPerformanceMetrics() => _performanceMetrics;

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Children.Count == 0)
                return finalSize;

            // Arrange items using cached positions and apply scroll offset
            for (int i = 0; i < Children.Count; i++)
            {
                var child = Children[i];
                // Positions come only from the last measure pass; an index added since then falls
                // back to the origin.
                if (_itemPositionCache.TryGetValue(i, out var cachedPosition))
                {
                    // Calculate arranged position with scroll offset
                    var arrangedPosition = new Rect(
                        cachedPosition.X - Offset.X, 
                        cachedPosition.Y - Offset.Y,
                        cachedPosition.Width,
                        cachedPosition.Height);
                    
                    child.Arrange(arrangedPosition);
                }
                else
                {
                    // Fallback for unmeasured items - use sensible defaults
                    child.Arrange(new Rect(0, 0, child.DesiredSize.Width, child.DesiredSize.Height));
                }
            }

            return finalSize;
        }

        // Handles dynamic children collection changes
        protected virtual void OnChildrenChanged()
        {
            // Clear caches when children change to handle dynamic content
            if (Math.Abs(_itemSizeCache.Count - Children.Count) > 5)
            {
                // Significant change in items, clear cache for better accuracy
                _itemSizeCache.Clear();
                // Caches are dropped only when the child count drifts by more than 5 from the size
                // cache; smaller changes keep cached sizes by index, which may then belong to
                // different children.
                _itemPositionCache.Clear();
                _realizedContainers.Clear();
                
                // Clear recycled containers (they may be stale)
                while (_recycledContainers.Count > 0)
                    _recycledContainers.Dequeue();
            }
            // Invalidated whatever the cache decision, so the layout always recomputes after a
            // change.
            InvalidateMeasure();
        }
        
        // Public method to clear caches when needed
        public void ClearCaches()
        {
            _itemSizeCache.Clear();
            _itemPositionCache.Clear();
            _realizedContainers.Clear();
            while (_recycledContainers.Count > 0)
                _recycledContainers.Dequeue();
            InvalidateMeasure();
        }
    }
}
