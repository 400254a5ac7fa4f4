/*
 * Reports the visible width of a ListBox's scroll viewer to the fixture layout service held by the
 * main window view model in its DataContext. The service is looked up again on each DataContext
 * change, the scroll viewer is found by part name when the template is applied, and changes to its
 * Viewport trigger a new report.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Data.Services;

namespace RALBENOR.Behaviors;

public class FixtureLayoutViewportBehavior : Behavior<ListBox>
{
    private const string ScrollViewerPartName = "PART_ScrollViewer";
    private ScrollViewer? _viewer;
    private IFixtureLayoutService? _service;

    protected override void OnAttached()
    {
        base.OnAttached();
        if (AssociatedObject is null) return;
        AssociatedObject.TemplateApplied += OnTemplateApplied;
        AssociatedObject.DataContextChanged += OnDataContextChanged;
        _service = (AssociatedObject.DataContext as ViewModels.IMainWindowViewModel)?.FixtureLayoutService;
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        if (AssociatedObject is not null)
        {
            AssociatedObject.TemplateApplied -= OnTemplateApplied;
            AssociatedObject.DataContextChanged -= OnDataContextChanged;
        }

        ClearViewer(null);
        _service = null;
    }

    private void OnDataContextChanged(object? _, System.EventArgs __)
    {
        _service = (AssociatedObject?.DataContext as ViewModels.IMainWindowViewModel)?.FixtureLayoutService;
        PushViewport();
    }

    private void OnTemplateApplied(object? _, TemplateAppliedEventArgs e) =>
        ClearViewer(e.NameScope.Find<ScrollViewer>(ScrollViewerPartName));

    /// <summary>
    /// Swaps the observed scroll viewer: it unsubscribes the old one, subscribes the new one and
    /// reports its width at once; the same reference returns early so the handler is never added
    /// twice, and null only detaches.
    /// </summary>
    private void ClearViewer(ScrollViewer? viewer)
    {
        if (ReferenceEquals(viewer, _viewer)) return;
        if (_viewer is not null) _viewer.PropertyChanged -= OnViewerPropertyChanged;
        _viewer = viewer;
        if (_viewer is null) return;
        _viewer.PropertyChanged += OnViewerPropertyChanged;
        PushViewport();
    }

    private void OnViewerPropertyChanged(object? _, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ScrollViewer.ViewportProperty) PushViewport();
    }

    private void PushViewport()
    {
        var width = _viewer?.Viewport.Width ?? 0;
        // Before layout the viewport width is 0, so nothing is sent until a real width exists.
        if (width > 0) _service?.UpdateViewportWidth(width);
    }
}
