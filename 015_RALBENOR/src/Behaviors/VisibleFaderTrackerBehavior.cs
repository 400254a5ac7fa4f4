using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Data.Services;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;

using RALBENOR.Utils;
namespace RALBENOR.Behaviors;

/// <summary>
/// Attached to the fixtures ListBox in MainWindow. When the window is in front,
/// tracks which fixture rows are actually visible (in viewport + realized) and updates
/// the VisibleFaderTracker in the main window VM so output and FPS counting are limited
/// to on-screen fixtures. Scroll/layout hooks honor IsEffectivelyVisible to do nothing
/// when the window is hidden or behind another window.
/// </summary>
public class VisibleFaderTrackerBehavior : Behavior<ListBox>
{
    /// <summary>
    /// Reused buffer for each layout pass to avoid allocating a new list every time.
    /// </summary>
    private readonly List<IFixtureRowViewModel> _tempVisible = new();
    private readonly List<IFixtureRowViewModel> _lastVisible = new();
    private bool _hasLastVisible;
    private ScrollViewer? _scrollViewer;

    protected override void OnAttached()
    {
        base.OnAttached();
        if (AssociatedObject == null) return;

        AssociatedObject.LayoutUpdated += OnLayoutUpdated;
        AssociatedObject.DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        if (AssociatedObject != null)
        {
            AssociatedObject.LayoutUpdated -= OnLayoutUpdated;
            AssociatedObject.DetachedFromVisualTree -= OnDetachedFromVisualTree;
        }
        Clear();
    }

    private void OnDetachedFromVisualTree(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs e) => Clear();

    /// <summary>
    /// Dropping the cached ScrollViewer and last set means a reattached list gets a fresh lookup
    /// and a forced tracker update.
    /// </summary>
    private void Clear()
    {
        _scrollViewer = null;
        _hasLastVisible = false;
        _lastVisible.Clear();
    }

    private void OnLayoutUpdated(object? sender, System.EventArgs e)
    {
        var listBox = AssociatedObject;
        var tracker = (listBox?.DataContext as IMainWindowViewModel)?.VisibleFaderTracker;
        if (listBox == null || tracker == null) return;

        if (!listBox.IsEffectivelyVisible)
        {
            // Don't reset the tracker here; just force a full update when visible again.
            _hasLastVisible = false;
            return;
        }

        // The ScrollViewer is looked up once and cached until Clear runs; if none is found yet,
        // the next layout pass tries again.
        _scrollViewer ??= listBox.FindDescendantOfType<ScrollViewer>();
        if (_scrollViewer == null) return;

        VisibleRowsFromListBox(listBox, _scrollViewer, _tempVisible);

        // Skip update if the set hasn't changed
        if (_hasLastVisible && _tempVisible.SequenceEqual(_lastVisible))
            return;

        // Update cache and apply to tracker
        _lastVisible.Clear();
        _lastVisible.AddRange(_tempVisible);
        _hasLastVisible = true;

        // Only FixturePresenter entries are passed on; other fixture types in a visible row are
        // dropped, so the count given to the tracker is the number of presenters, not of all
        // fixtures.
        var visibleFixtures = _tempVisible.SelectMany(row => row.Fixtures).OfType<FixturePresenter>().ToList();
        tracker.UpdateFromFixtureList(visibleFixtures, visibleFixtures.Count);
    }

    internal static void VisibleRowsFromListBox(ItemsControl listBox, ScrollViewer scrollViewer, List<IFixtureRowViewModel> result)
    {
        result.Clear();

        var viewport = new global::Avalonia.Rect(scrollViewer.Viewport);

        // Only realized containers are checked, so rows that virtualization has not created are
        // never reported even if the list is short.
        foreach (var container in listBox.GetRealizedContainers())
        {
            if (!container.IsVisible) continue;
            if (container.DataContext is not IFixtureRowViewModel row) continue;

            // Translating into ScrollViewer coordinates puts the row in the same space as the
            // viewport rect; a null result means the two are not in a common visual tree, so the
            // row is skipped.
            var topLeft = container.TranslatePoint(default, scrollViewer);
            if (topLeft == null) continue;

            var rowBounds = new global::Avalonia.Rect(topLeft.Value, container.Bounds.Size);
            // Rows only partly inside the viewport still count as visible.
            if (rowBounds.Intersects(viewport))
                result.Add(row);
        }
    }
}
