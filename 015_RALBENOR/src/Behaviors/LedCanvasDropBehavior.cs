using System;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels;

namespace RALBENOR.Behaviors;

/// <summary>
/// Attaches to a <see cref="LedMapping"/> control to enable drag-and-drop from the fixture
/// tree onto the LED canvas.
///
/// While dragging, the ViewModel receives live position updates so a ghost preview of
/// the fixture footprint is rendered in real time. On drop the fixture is committed to
/// the config; on cancel (drag exits the canvas) the ghost is cleared.
/// </summary>
public sealed class LedCanvasDropBehavior : Behavior<LedMapping>
{
    /// <summary>
    /// True only between a DragEnter with fixture ids on an unlocked canvas and the following drop
    /// or leave; other drags are ignored by DragOver, Drop and DragLeave.
    /// </summary>
    private bool _isDragging;

    protected override void OnAttached()
    {
        base.OnAttached();
        var c = AssociatedObject;
        if (c is null) return;

        // Direct and Bubble let drag events raised on child elements of the canvas still reach
        // these handlers.
        c.AddHandler(DragDrop.DropEvent,        OnDrop,       RoutingStrategies.Direct | RoutingStrategies.Bubble);
        c.AddHandler(DragDrop.DragEnterEvent,   OnDragEnter,  RoutingStrategies.Direct | RoutingStrategies.Bubble);
        c.AddHandler(DragDrop.DragLeaveEvent,   OnDragLeave,  RoutingStrategies.Direct | RoutingStrategies.Bubble);
        c.AddHandler(DragDrop.DragOverEvent,    OnDragOver,   RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    protected override void OnDetaching()
    {
        // Base is detached first, yet AssociatedObject is still read afterwards to remove the
        // handlers.
        base.OnDetaching();
        var c = AssociatedObject;
        if (c is null) return;

        c.RemoveHandler(DragDrop.DropEvent,       OnDrop);
        c.RemoveHandler(DragDrop.DragEnterEvent,  OnDragEnter);
        c.RemoveHandler(DragDrop.DragLeaveEvent,  OnDragLeave);
        c.RemoveHandler(DragDrop.DragOverEvent,   OnDragOver);
    }

    // ── DragEnter ───────────────────────────────────────────────────────────

    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        if (GetViewModel() is not ILedMappingPageViewModel vm)
            return;

        // Drags without the fixture-id format, or with an empty id array, are left for other
        // handlers.
        if (!TryGetFixtureIds(e, out var ids))
            return;

        // When live-locked the drop is refused and _isDragging stays false, so no preview starts.
        if (vm.IsLiveLocked)
        {
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        var (normX, normZ) = GetNormFromCanvas(e);

        // The 400 fallback applies only when no control is attached.
        double canvasWidth  = AssociatedObject?.Bounds.Width  ?? 400;
        double canvasHeight = AssociatedObject?.Bounds.Height ?? 400;

        // Sizes are the inner area without the 4px margin per side, floored at 1 so a tiny canvas
        // never passes zero or a negative size.
        vm.BeginFixtureDrag(ids, normX, normZ, Math.Max(canvasWidth - 8, 1), Math.Max(canvasHeight - 8, 1));
        _isDragging = true;

        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    // ── DragOver ────────────────────────────────────────────────────────────

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        if (!_isDragging)
            return;

        if (GetViewModel() is not ILedMappingPageViewModel vm)
            return;

        var (normX, normZ) = GetNormFromCanvas(e);
        vm.UpdateFixtureDragPosition(normX, normZ);

        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    // ── Drop ────────────────────────────────────────────────────────────────

    private void OnDrop(object? sender, DragEventArgs e)
    {
        if (!_isDragging)
            return;

        if (GetViewModel() is not ILedMappingPageViewModel vm)
            return;

        var (normX, normZ) = GetNormFromCanvas(e);
        // Position is updated once more so the commit uses the exact drop point, not the last
        // DragOver point.
        vm.UpdateFixtureDragPosition(normX, normZ);
        vm.CommitFixtureDrag();
        _isDragging = false;

        AssociatedObject?.UpdateView();
        e.Handled = true;
    }

    // ── DragLeave (cancel) ───────────────────────────────────────────────────

    private void OnDragLeave(object? sender, RoutedEventArgs e)
    {
        if (!_isDragging)
            return;

        if (GetViewModel() is not ILedMappingPageViewModel vm)
            return;

        // Leaving the canvas cancels the preview; re-entering starts a new drag through DragEnter.
        vm.CancelFixtureDrag();
        _isDragging = false;

        AssociatedObject?.UpdateView();
        e.Handled = true;
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    private ILedMappingPageViewModel? GetViewModel() =>
        (AssociatedObject as global::Avalonia.StyledElement)?.DataContext as ILedMappingPageViewModel;

    /// <summary>
    /// Reads the dragged fixture IDs from the <c>led-drag-fixture-ids</c> data format.
    /// </summary>
    private static bool TryGetFixtureIds(DragEventArgs e, out Guid[] ids)
    {
        if (e.Data.Get("com.dormerel.ralbenor.led-drag-fixture-ids") is Guid[] guidArray &&
            guidArray.Length > 0)
        {
            ids = guidArray;
            return true;
        }

        ids = [];
        return false;
    }

    /// <summary>
    /// Converts the current drag position within the LED canvas into
    /// normalised coordinates (0-1 where x is left→right, z is top→bottom).
    /// The 4px inner margin is accounted for.
    /// </summary>
    private (double NormX, double NormZ) GetNormFromCanvas(DragEventArgs e)
    {
        var canvas = AssociatedObject;
        if (canvas is null)
            return (0.5, 0.5);

        var pos = e.GetPosition(canvas);
        double innerW = canvas.Bounds.Width  - 8;
        double innerH = canvas.Bounds.Height - 8;

        // Degenerate canvas returns the centre instead of dividing by zero or a negative size.
        if (innerW <= 0 || innerH <= 0)
            return (0.5, 0.5);

        // x increases left→right; z increases top→bottom on both axes
        double normX = Math.Clamp(pos.X / innerW, 0, 1);
        double normZ = Math.Clamp(pos.Y / innerH, 0, 1);
        return (normX, normZ);
    }
}
