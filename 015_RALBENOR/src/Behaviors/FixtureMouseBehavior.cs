using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Xaml.Interactivity;
using RALBENOR.ViewModels;
using RALBENOR.Data.Models.Selection;
using RALBENOR.Avalonia.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using vm = RALBENOR.ViewModels.Show;
using Avalonia.VisualTree;

namespace RALBENOR.Behaviors;

/// <summary>
/// Behavior for fixture and universe-output list items: left press selects, a small move starts a
/// drag of the item, and a release without a drag finishes a deferred selection.
/// </summary>
public class FixtureMouseBehavior : Behavior<Control>
{
    private Control? _draggingSource;
    private PointerPressedEventArgs? _pressedArgs;
    private Point _pressPoint;
    private bool _isDragging;
    /// <summary>
    /// Scaled by the top-level render scaling before use, so 6 becomes 12 at a scaling of 2.
    /// </summary>
    private const double DragThreshold = 6; // DIP

    // Anchor node for shift-click range selection
    private static Data.Fixtures.Node? _lastGroupAnchor;

    /// <summary>
    /// Set only when a plain press lands on an already-selected node; applied on release if no drag
    /// started.
    /// </summary>
    private Data.Fixtures.Node? _pendingToggle;
    /// <summary>
    /// Mirrored into the owning ListBox on release; null when the clicked node ended up deselected.
    /// </summary>
    private Data.Fixtures.Node? _lastClickedNode;

    /// <summary>
    /// Selection manager used for per-object selection.
    /// When not set, clicking a node simply toggles its selection.
    /// </summary>
    public ISelectionManager? SelectionManager
    {
        get => GetValue(SelectionManagerProperty);
        set => SetValue(SelectionManagerProperty, value);
    }

    public static readonly StyledProperty<ISelectionManager?> SelectionManagerProperty =
        AvaloniaProperty.Register<FixtureMouseBehavior, ISelectionManager?>(nameof(SelectionManager));

    protected override void OnAttached()
    {
        base.OnAttached();
        if (AssociatedObject is null)
            return;

        AssociatedObject.PointerPressed += OnPointerPressed;
        AssociatedObject.PointerMoved += OnPointerMoved;
        AssociatedObject.PointerReleased += OnPointerReleased;
    }

    protected override void OnDetaching()
    {
        if (AssociatedObject is not null)
        {
            AssociatedObject.PointerPressed -= OnPointerPressed;
            AssociatedObject.PointerMoved -= OnPointerMoved;
            AssociatedObject.PointerReleased -= OnPointerReleased;
        }
        base.OnDetaching();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Position is taken relative to the top level (null), so press and move points share one
        // coordinate space.
        var point = e.GetCurrentPoint(null);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        if (sender is not Control src)
            return;

        _draggingSource = src;
        // Kept because DoDragDrop needs the original pressed event args, not the later move args.
        _pressedArgs = e;
        _pressPoint = point.Position;
        _isDragging = false;

        // When pressing on an already-selected node, defer selection to OnPointerReleased
        // so a click without a drag preserves the multi-node selection for drag purposes.
        _pendingToggle = null;
        if (src.DataContext is Data.Fixtures.Node node)
        {
            if (node.IsSelected && e.KeyModifiers == KeyModifiers.None)
                _pendingToggle = node;
            else
                ApplySelection(node, e.KeyModifiers);
        }

        // Marked handled so the ListBox does not apply its own selection on top of ApplySelection.
        e.Handled = true;
    }

    /// <summary>
    /// Applies selection to the specified node using the injected ISelectionManager when available.
    /// Falls back to toggling IsSelected for screens that don't define a per-object selection manager.
    /// </summary>
    private void ApplySelection(Data.Fixtures.Node node, KeyModifiers mods)
    {
        // Without a manager only the clicked node changes; the shared anchor is not updated.
        var selectionManager = SelectionManager;
        if (selectionManager is null)
        {
            // No per-object selection manager — standalone toggle with no group behaviour.
            node.IsSelected = !node.IsSelected;
            return;
        }

        // Gather all selectable nodes from the owning ListBox so the manager can compute range selections.
        var allNodes = AssociatedObject?.FindAncestorOfType<ListBox>()?.ItemsSource?.OfType<Data.Fixtures.Node>().ToArray()
            ?? Array.Empty<Data.Fixtures.Node>();

        // Map Avalonia KeyModifiers to the platform-independent KeyboardModifiers.
        // The platform's primary shortcut modifier maps to Primary.
        KeyboardModifiers modifiers = KeyboardModifiers.None;
        if (PlatformShortcuts.HasPrimary(mods))
            modifiers |= KeyboardModifiers.Command;
        if (mods.HasFlag(KeyModifiers.Shift))
            modifiers |= KeyboardModifiers.Shift;
        if (mods.HasFlag(KeyModifiers.Alt))
            modifiers |= KeyboardModifiers.Alt;

        // For shift-click (range), select everything between the tracked anchor and the node.
        // Simple click/ctrl-click updates the tracked anchor for future range operations.
        HashSet<object> result;
        // Shift range ignores the manager and does not move the anchor, so repeated shift-clicks
        // all extend from the same start.
        if (modifiers.HasFlag(KeyboardModifiers.Shift) && _lastGroupAnchor is not null)
        {
            var anchorIdx = Array.IndexOf(allNodes, _lastGroupAnchor);
            var targetIdx = Array.IndexOf(allNodes, node);
            // The anchor is static and may belong to another list; if either index is -1 the
            // selection collapses to the clicked node alone.
            if (anchorIdx >= 0 && targetIdx >= 0)
            {
                int minIdx = Math.Min(anchorIdx, targetIdx);
                int maxIdx = Math.Max(anchorIdx, targetIdx);
                result = new HashSet<object>();
                // Inclusive on both ends: anchor at 2 and target at 5 selects indices 2, 3, 4 and
                // 5.
                for (int i = minIdx; i <= maxIdx; i++)
                    result.Add(allNodes[i]);
            }
            else
            {
                result = new HashSet<object>(new[] { (object)node });
            }
        }
        else
        {
            var current = allNodes.Where(n => n.IsSelected).Cast<object>();
            result = selectionManager.HandleGroupSelection(node, current, modifiers).ToHashSet();
            // Any non-range click, including ctrl-click, moves the anchor here.
            _lastGroupAnchor = node;
        }

        // Apply the resolved selection back to every node.
        foreach (var n in allNodes)
            n.IsSelected = result.Contains(n);

        // Remember the clicked node for the ListBox selection on release,
        // only if it is actually in the result set.
        _lastClickedNode = result.Contains(node) ? node : null;
    }

    private async void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // The _isDragging check stops later move events from starting a second drag while one is
        // running.
        if (_draggingSource is null || _pressedArgs is null || _isDragging)
            return;

        var point = e.GetCurrentPoint(null);
        if (!point.Properties.IsLeftButtonPressed)
        {
            // The button was released outside this control, so the pending press is dropped.
            ClearState();
            return;
        }

        // Compute threshold in device-independent pixels, adjusting for DPI scaling
        double dragThresholdScaled = DragThreshold;
        if (AssociatedObject?.GetVisualRoot() is TopLevel tl)
        {
            dragThresholdScaled *= tl.RenderScaling;
        }

        var dx = point.Position.X - _pressPoint.X;
        var dy = point.Position.Y - _pressPoint.Y;
        // Euclidean distance: a move of 3 by 4 is 5 and stays below the unscaled threshold of 6.
        if (Math.Sqrt(dx * dx + dy * dy) < dragThresholdScaled)
            return;

        // Set before the await so that the release that ends the drag skips the deferred
        // selection.
        _isDragging = true;

        try
        {
            var data = GetDraggingData(_draggingSource);

            if (data is not null)
            {
                // await ensures the clear happens after drag completes, preventing multiple drags
                await DragDrop.DoDragDrop(_pressedArgs!, data, DragDropEffects.Copy).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Data.Logger.SerilogLogger.Instance.LogException(ex);
        }
        finally
        {
            // Runs after the drag has finished or failed, so the next press starts from clean
            // state.
            ClearState();
        }
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Apply the selection deferred in OnPointerPressed when no drag happened.
        if (!_isDragging)
        {
            if (_pendingToggle is not null)
                ApplySelection(_pendingToggle, KeyModifiers.None);

            // Mirror the clicked node into the owning ListBox selection.
            CommitSelection();
        }
        ClearState();
    }

    private void CommitSelection()
    {
        if (_lastClickedNode is null)
            return;

        var listBox = AssociatedObject?.FindAncestorOfType<ListBox>();
        if (listBox is not null)
            listBox.SelectedItem = _lastClickedNode;
    }

    private static DataObject? GetDraggingData(Control control)
    {
        try
        {
            if (control.DataContext is Data.Fixtures.Node node)
            {
                // Inactive nodes cannot be dragged at all.
                if (!node.Active)
                    return null;

                var fp = RALBENOR.ViewModels.FixturesViewModel.GetFixtureFromCache(node.Id);
                if (fp is not null)
                {
                    // Fixture information is raised before the data object is returned, so
                    // listeners see it when the drag begins.
                    node.OnGetInformation(
                        new vm.FixtureInformationEventArgs(fp.FixtureName, fp.DisplayFaders.Select(x => x.MappingName).ToArray(), fp.FixtureId));

                    var fixtureNodeData = new DataObject();
                    fixtureNodeData.Set("Node", node);
                    return fixtureNodeData;
                }
                else if (node.Value is string)
                {
                    var nodeData = new DataObject();
                    nodeData.Set("Node", node);
                    return nodeData;
                }
                else if (node.Value is Models.Universe.DevicesOutputUniverseDescription)
                {
                    // Universe output node: collect the selected universe output descriptions,
                    // or this node's description when none are selected.
                    var parentListBox = control.FindAncestorOfType<ListBox>();
                    // Only selected nodes of the same output kind are carried; selected fixture
                    // nodes in the same list are skipped.
                    var selected = parentListBox?.ItemsSource?
                        .OfType<Data.Fixtures.Node>()
                        .Where(n => n.IsSelected && n.Value is Models.Universe.DevicesOutputUniverseDescription)
                        .Select(n => (Models.Universe.DevicesOutputUniverseDescription)n.Value!)
                        .ToArray() ?? Array.Empty<Models.Universe.DevicesOutputUniverseDescription>();

                    // A drag from an unselected output with nothing selected still carries that
                    // one output.
                    if (selected.Length == 0)
                        selected = new[] { (Models.Universe.DevicesOutputUniverseDescription)node.Value! };

                    var outputDescriptions = new Models.Universe.OutputUniverseDescriptions(selected);
                    var universeData = new DataObject();
                    universeData.Set("com.dormerel.ralbenor.universe-descriptions", outputDescriptions);
                    return universeData;
                }
            }
            else if (control.DataContext is vm.FixturePresenter fixture)
            {
                // Dragging from a fixture presenter
                var fixturesVM = App.Services.GetService(typeof(RALBENOR.ViewModels.IFixturesViewModel)) as RALBENOR.ViewModels.IFixturesViewModel;
                fixturesVM?.OnGetInformation(null, new vm.FixtureInformationEventArgs(fixture.FixtureName, fixture.DisplayFaders.Select(x => x.MappingName).ToArray(), fixture.FixtureId));

                var fixtureData = new DataObject();
                fixtureData.Set("Fixture", fixture);
                return fixtureData;
            }
        }
        catch (Exception ex)
        {
            // Any failure while building data is logged and no drag starts.
            Data.Logger.SerilogLogger.Instance.LogException(ex);
        }

        return null;
    }

    private void ClearState()
    {
        _draggingSource = null;
        _pressedArgs = null;
        _isDragging = false;
        _pendingToggle = null;
        _lastClickedNode = null;
    }

}
