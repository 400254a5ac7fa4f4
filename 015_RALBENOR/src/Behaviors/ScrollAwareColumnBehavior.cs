/*
 * Adjusts the width limits of one Grid column according to whether a ScrollViewer in that column
 * needs a vertical scroll bar, and removes the limits in fullscreen. A DispatcherTimer fires every
 * 500 ms. Each tick finds and caches the ScrollViewer and compares its extent with its viewport.
 * It also reads an IsFullscreenMode flag from the grid's DataContext by reflection. The column's
 * MinWidth and MaxWidth are rewritten only when either result differs from the last one applied.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.Xaml.Interactivity;
using System;

namespace RALBENOR.Behaviors
{
    public class ScrollAwareColumnBehavior : Behavior<Grid>
    {
        private DispatcherTimer? scrollCheckTimer;
        private ScrollViewer? cachedScrollViewer;
        /// <summary>
        /// Last scroll state and last fullscreen state applied to the column; null means nothing
        /// has been applied yet, so the first successful tick always writes widths.
        /// </summary>
        private bool? currentScrollState;
        private bool? lastAppliedState;
        /// <summary>
        /// Reflection cache for IsFullscreenMode, keyed on the DataContext instance it was read
        /// from.
        /// </summary>
        private System.Reflection.PropertyInfo? cachedFullscreenProperty;
        private object? cachedFullscreenOwner;

        public static readonly StyledProperty<int> ColumnIndexProperty =
            AvaloniaProperty.Register<ScrollAwareColumnBehavior, int>(nameof(ColumnIndex));

        public static readonly StyledProperty<double> MaxWidthWithoutScrollBarProperty =
            AvaloniaProperty.Register<ScrollAwareColumnBehavior, double>(nameof(MaxWidthWithoutScrollBar), 310.0);

        public static readonly StyledProperty<double> MaxWidthWithScrollBarProperty =
            AvaloniaProperty.Register<ScrollAwareColumnBehavior, double>(nameof(MaxWidthWithScrollBar), 330.0);

        /// <summary>
        /// Optional name of the ScrollViewer to look for inside the column's child before falling
        /// back to a search by type.
        /// </summary>
        public static readonly StyledProperty<string?> ScrollViewerNameProperty =
            AvaloniaProperty.Register<ScrollAwareColumnBehavior, string?>(nameof(ScrollViewerName));

        public int ColumnIndex
        {
            get => GetValue(ColumnIndexProperty);
            set => SetValue(ColumnIndexProperty, value);
        }

        public double MaxWidthWithoutScrollBar
        {
            get => GetValue(MaxWidthWithoutScrollBarProperty);
            set => SetValue(MaxWidthWithoutScrollBarProperty, value);
        }

        public double MaxWidthWithScrollBar
        {
            get => GetValue(MaxWidthWithScrollBarProperty);
            set => SetValue(MaxWidthWithScrollBarProperty, value);
        }

        public string? ScrollViewerName
        {
            get => GetValue(ScrollViewerNameProperty);
            set => SetValue(ScrollViewerNameProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            // The state is polled, not observed through events, so width changes can lag scroll or
            // fullscreen changes by up to 500 ms.
            scrollCheckTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            scrollCheckTimer.Tick += CheckScrollState;
            scrollCheckTimer.Start();
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            scrollCheckTimer?.Stop();
            scrollCheckTimer = null;
            cachedScrollViewer = null;
            // Clearing the cached viewer and both states means a later attach looks everything up
            // again and reapplies widths from scratch.
            currentScrollState = null;
            lastAppliedState = null;
        }

        private void CheckScrollState(object? sender, EventArgs e)
        {
            var grid = AssociatedObject;
            if (grid == null) return;

            try
            {
                // Cache the ScrollViewer reference
                if (cachedScrollViewer == null)
                {
                    // The viewer is looked up once and reused; while none is found, the search
                    // repeats on every tick.
                    cachedScrollViewer = FindScrollViewer(grid, ColumnIndex);
                }

                if (cachedScrollViewer == null) return;

                // Check if scrolling is needed (content is larger than viewport)
                bool isScrolling = IsScrolling(cachedScrollViewer);

                // Only update if state has changed
                if (currentScrollState != isScrolling || lastAppliedState != IsInFullscreenMode(grid))
                {
                    // ApplyWidthSettings runs while currentScrollState still holds the old value,
                    // which its own check relies on; only afterwards is the new scroll state
                    // stored here.
                    ApplyWidthSettings(grid, ColumnIndex, isScrolling);
                    currentScrollState = isScrolling;
                }
            }
            catch (Exception)
            {
                // On error, drop the cached ScrollViewer so it is looked up again
                cachedScrollViewer = null;
            }
        }

        /// <summary>
        /// Children are scanned in collection order, and the first one in the column that yields a
        /// ScrollViewer wins. For each child, a named match comes first, then the child itself,
        /// then a nested search.
        /// </summary>
        private ScrollViewer? FindScrollViewer(Grid grid, int columnIndex)
        {
            foreach (Control child in grid.Children)
            {
                // Children with no Grid.Column set read the default 0, so they count as column 0.
                if (child.GetValue(Grid.ColumnProperty) != columnIndex) continue;

                // If a ScrollViewer name is specified, use that first
                if (!string.IsNullOrEmpty(ScrollViewerName))
                {
                    var namedScrollViewer = child.FindControl<ScrollViewer>(ScrollViewerName);
                    if (namedScrollViewer != null) return namedScrollViewer;
                }

                // 1. Direct ScrollViewer (current behavior)
                if (child is ScrollViewer scrollViewer) return scrollViewer;

                // 2. Search inside container for ScrollViewer (UserControl support)
                var nestedScrollViewer = FindScrollViewerInContainer(child);
                if (nestedScrollViewer != null) return nestedScrollViewer;
            }
            return null;
        }

        /// <summary>
        /// Only Panel children, a Decorator's Child, and a ContentControl's Content when that is an
        /// element are searched. A ScrollViewer that exists only inside a control template is not
        /// reached.
        /// </summary>
        private ScrollViewer? FindScrollViewerInContainer(StyledElement element)
        {
            if (element is ScrollViewer scrollViewer) return scrollViewer;

            // Handle Panel containers (Grid, StackPanel, DockPanel, etc.)
            if (element is Panel panel)
            {
                foreach (Control child in panel.Children)
                {
                    var found = FindScrollViewerInContainer(child);
                    if (found != null) return found;
                }
            }
            // Handle Decorator (Border, etc.)
            else if (element is Decorator decorator && decorator.Child != null)
            {
                return FindScrollViewerInContainer(decorator.Child);
            }
            // Handle ContentControl
            else if (element is ContentControl contentControl && contentControl.Content is StyledElement content)
            {
                return FindScrollViewerInContainer(content);
            }

            return null;
        }

        private bool IsScrolling(ScrollViewer scrollViewer)
        {
            // For example, an extent height of 800 over a viewport height of 600 counts as
            // scrolling unless the vertical bar is Hidden or Disabled; equal heights do not.
            var extent = scrollViewer.Extent;
            var viewport = scrollViewer.Viewport;

            // Scrolling is needed when content height exceeds viewport height
            return extent.Height > viewport.Height && 
                   scrollViewer.VerticalScrollBarVisibility != ScrollBarVisibility.Hidden &&
                   scrollViewer.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled;
        }

        private void ApplyWidthSettings(Grid grid, int columnIndex, bool isScrolling)
        {
            // An index past the defined columns leaves the grid untouched; since no fullscreen
            // state is then stored, the call repeats on every tick.
            if (columnIndex >= grid.ColumnDefinitions.Count) return;

            var column = grid.ColumnDefinitions[columnIndex];
            bool isFullscreenMode = IsInFullscreenMode(grid);

            // Only update if the state has actually changed (either scrolling OR fullscreen mode)
            if (lastAppliedState.HasValue && lastAppliedState.Value == isFullscreenMode &&
                currentScrollState.HasValue && currentScrollState.Value == isScrolling)
            {
                return; // No change needed
            }

            lastAppliedState = isFullscreenMode;

            if (isFullscreenMode)
            {
                // In fullscreen mode, remove the width constraints
                column.MinWidth = 0;
                column.MaxWidth = double.PositiveInfinity;           // No maximum constraint
                return; // Exit early - no width changes needed in fullscreen
            }

            // Normal (non-fullscreen) mode logic
            column.MinWidth = MaxWidthWithoutScrollBar;

            // MinWidth is pinned to the width without a scroll bar. With the defaults, the column
            // spans 310 to 310 when not scrolling and 310 to 330 when scrolling.
            double maxWidth = isScrolling ? MaxWidthWithScrollBar : MaxWidthWithoutScrollBar;
            // The 0.1 tolerance skips rewriting MaxWidth when it already matches the target.
            if (Math.Abs(column.MaxWidth - maxWidth) > 0.1)
            {
                column.MaxWidth = maxWidth;
            }
        }

        /// <summary>
        /// A missing DataContext, a missing IsFullscreenMode property or a non-bool one all read as
        /// not fullscreen.
        /// </summary>
        private bool IsInFullscreenMode(Grid grid)
        {
            // Check for IsFullscreenMode property on the DataContext
            var dataContext = grid.DataContext;
            if (dataContext == null)
                return false;

            // Reflection runs again only when the DataContext instance changes; a type without the
            // property is cached as null until then.
            if (!ReferenceEquals(cachedFullscreenOwner, dataContext))
            {
                cachedFullscreenOwner = dataContext;
                cachedFullscreenProperty = dataContext.GetType().GetProperty("IsFullscreenMode");
            }

            if (cachedFullscreenProperty?.PropertyType == typeof(bool))
            {
                return (bool)(cachedFullscreenProperty.GetValue(dataContext) ?? false);
            }

            return false;
        }
    }
}
