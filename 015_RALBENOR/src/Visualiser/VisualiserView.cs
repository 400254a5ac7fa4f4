using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Numerics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Visualiser;
using RALBENOR.Visualiser.Pipeline;

namespace RALBENOR.Visualiser;

public sealed partial class VisualiserView : Control, ICustomHitTest, IVisualiserScreen, IDragSurface,
    IRendererDrawn, IMeasuresSteadiness
{
    /// <summary>Sizes the label list to the fixtures and lays each label just above its head on screen; <c>true</c> when anything changed.</summary>
    private bool LayoutLabels(VisualiserViewModel screen, long version, StageScene scene, OrbitCamera orbit, int count)
    {
        var dirty = false;
        while (_labels.Count > count)
        {
            var last = _labels[^1];
            _labels.RemoveAt(_labels.Count - 1);
            _labelRects.RemoveAt(_labelRects.Count - 1);
            VisualChildren.Remove(last);
            LogicalChildren.Remove(last);
            dirty = true;
        }

        while (_labels.Count < count)
        {
            // New labels ignore hit testing, so they never take pointer input meant for the heads
            // beneath them.
            var label = new Border
            {
                IsHitTestVisible = false,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1),
                Background = _labelBrush,
                Child = new TextBlock { FontSize = 10, Foreground = _labelTextBrush },
            };
            _labels.Add(label);
            _labelRects.Add(null);
            // Labels go in just below _selectionBox in the visual order, so _selectionBox is always
            // drawn over every label.
            VisualChildren.Insert(VisualChildren.IndexOf(_selectionBox), label);
            LogicalChildren.Add(label);
            dirty = true;
        }

        // A fresh array starts all false, so after a resize every label is set to the unselected
        // style here and only selected fixtures pass the check below and get restyled.
        if (_labelSelected.Length != count)
        {
            _labelSelected = new bool[count];
            for (var i = 0; i < count; i++)
            {
                _labels[i].Background = _labelBrush;
                _labels[i].ZIndex = 0;
            }

            dirty = true;
        }

        // The layout pass runs again only when the drawn version, camera, control size or label
        // visibility changes, or when the lists above were resized.
        var key = (version, orbit, this.Bounds.Size, screen.IsLabelsShown);
        if (dirty || key != _labelLayoutKey)
        {
            _labelLayoutKey = key;
            for (var i = 0; i < count; i++)
            {
                var text = i < screen.FixtureAddresses.Length && i < screen.FixtureNames.Length
                    ? screen.FixtureAddresses[i] + " · " + screen.FixtureNames[i]
                    : string.Empty;
                ((TextBlock)_labels[i].Child!).Text = text;
                _labels[i].IsVisible = true;
                _labels[i].Measure(Size.Infinity);

                var raised = scene.Fixtures[i];
                var rig = raised.Rig;
                var state = raised.State;
                // The label is placed against the head at zero pan and tilt, so it stays put while
                // the head moves.
                state.PanDegrees = 0;
                state.TiltDegrees = 0;
                raised.Pose = rig.Pose(state);

                Rect? frame = null;
                if (StageGeometry.TryHeadScreenBounds(raised, orbit, Aspect, out (Vector2 Min, Vector2 Max) bounds))
                {
                    // The anchor is the horizontal middle of the head's screen bounds at its top
                    // edge. Normalized Y grows upward, so Max.Y is the top.
                    var at = this.ToCanvas(new Vector2((bounds.Min.X + bounds.Max.X) / 2, bounds.Max.Y));
                    var desired = _labels[i].DesiredSize;
                    // The label's bottom edge sits 4 points above the head. For example, an anchor
                    // at (100, 50) with a 60×14 label gives the rect (70, 32, 60, 14).
                    var bounding = new Rect(at.X - desired.Width / 2d, at.Y - 4d - desired.Height, desired.Width, desired.Height);
                    // A label is laid only when labels are shown and its rect touches the control.
                    // Otherwise the fixture's entry is null and the label is hidden.
                    frame = screen.IsLabelsShown && bounding.Intersects(new Rect(this.Bounds.Size))
                        ? bounding
                        : null;
                }

                _labelRects[i] = frame;
                _labels[i].IsVisible = frame.HasValue;
            }

            dirty = true;
        }

        // Background and z-order are written only when a fixture's selection flips, so unchanged
        // labels are not touched each frame.
        for (var i = 0; i < count; i++)
        {
            var head = scene.Fixtures[i];
            var lit = head.Selected;
            if (_labelSelected[i] == lit)
            {
                continue;
            }

            _labelSelected[i] = lit;
            _labels[i].Background = lit ? _selectedLabelBrush : _labelBrush;
            // Selected labels sit above unselected ones. IsObscured relies on this ordering.
            _labels[i].ZIndex = lit == false ? 0 : 1;
        }

        return dirty;
    }

    /// <summary>Positions a mark over every selected fixture the model marks and every locked selected block; <c>true</c> when any moved.</summary>
    private bool LayoutMarkers(VisualiserViewModel screen, StageScene scene, int fixtures)
    {
        _markerFrames.Clear();
        for (var i = 0; i < fixtures; i++)
        {
            if (scene.Fixtures[i].Selected && screen.bk(i))
            {
                // The label's rect is used when there is one, otherwise bx(i).
                if (((i < _labelRects.Count ? _labelRects[i] : null) ?? bx(i)) is { } own)
                {
                    _markerFrames.Add(this.MarkerFrame(own));
                }
            }
        }

        foreach (var selected in screen.BlockEditor.SelectedBlocks)
        {
            // Only blocks that are locked and still in the set with a non-empty screen frame get a
            // mark.
            if (screen.BlockEditor.IsLocked(selected)
                && HitOf(screen, selected) is { } hit
                && this.BlockFrameOf(hit.Kind, hit.Index) is { Width: > 0, Height: > 0 } frame)
            {
                _markerFrames.Add(this.MarkerFrame(frame));
            }
        }

        // When the frames match the last laid set, the marks are left exactly as they are.
        if (SameRects(_markerFrames, _laidMarkerFrames))
        {
            return false;
        }

        // Marks are only ever added, never removed. Spare ones are hidden below.
        while (_markers.Count < _markerFrames.Count)
        {
            var mark = new Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                IsHitTestVisible = false,
                Background = new SolidColorBrush(Color.FromArgb(230, 31, 33, 35)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(204, 14, 165, 223)),
                BorderThickness = new Thickness(1),
                ZIndex = 2,
                Child = new Path
                {
                    Data = _markerGeometry,
                    Stroke = Brushes.White,
                    StrokeThickness = 1.4,
                    Width = 14,
                    Height = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };

            _markers.Add(mark);
            VisualChildren.Add(mark);
            LogicalChildren.Add(mark);
        }

        for (var i = 0; i < _markers.Count; i++)
        {
            _markers[i].IsVisible = i < _markerFrames.Count;
        }

        // _laidMarkerFrames is copied rather than swapped, so _markerFrames can be cleared and refilled next frame.
        _laidMarkerFrames.Clear();
        _laidMarkerFrames.AddRange(_markerFrames);
        return true;
    }

    private static bool SameRects(List<Rect> a, List<Rect> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        for (var i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>What was laid on the plate for each fixture this frame, in canvas points; <c>null</c> for a label that is hidden or off the plate.</summary>
    internal IReadOnlyList<Rect?> ScreenRects => _labelRects;

    /// <summary>The text laid on a label.</summary>
    internal string? LabelText(int fixture) => fixture >= 0 && fixture < _labels.Count
        ? ((TextBlock)_labels[fixture].Child!).Text
        : null;

    /// <summary>True when another label lies on this one.</summary>
    internal bool IsObscured(int fixture)
    {
        if (fixture < 0 || fixture >= _labelRects.Count || _labelRects[fixture] is not { } own)
        {
            return false;
        }

        for (var i = 0; i < _labelRects.Count; i++)
        {
            // A label counts as covered by one with a higher ZIndex, or by one with the same
            // ZIndex that comes later in the list.
            if (i != fixture && _labelRects[i] is { } over && over.Intersects(own) && (_labels[i].ZIndex > _labels[fixture].ZIndex
                || _labels[i].ZIndex == _labels[fixture].ZIndex && i > fixture))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the fixture's rig in the last drawn scene is standing; <c>false</c> before anything is drawn.</summary>
    internal bool IsStanding(int fixture) => _viewModel?.Drawn is ({ } scene, _)
        && (uint)fixture < (uint)scene.Fixtures.Length
        && scene.Fixtures[fixture].Rig.Standing;

    /// <summary>Whether what is drawn at a design point's screen position is a fixture, a truss or a deck standing above it; <c>true</c> while there is no drawn scene or the point does not project.</summary>
    internal bool IsCoveredAt(Vector3 plan)
    {
        if (_viewModel is not { } screen
            || screen.Drawn is not ({ } scene, { } orbit)
            || !StageGeometry.TryProject(orbit, Aspect, plan, out var at))
        {
            return true;
        }

        var decks = scene.Set.Decks;
        return screen.HitAt(at, Aspect) is { } h
            && (h.Kind is StageHitKind.Fixture or StageHitKind.Truss
                || h.Kind == StageHitKind.Deck && (uint)h.Index < (uint)decks.Length && decks[h.Index].DrawnHeight > plan.Y + 0.01f);
    }

    /// <summary>The highest deck drawn over a point in plan; <c>0</c> off every deck.</summary>
    internal float StackTop(float x, float z)
    {
        var top = 0f;
        // A default deck array is skipped rather than enumerated, so an empty set gives 0.
        if (_viewModel?.Drawn is ({ } scene, _) && !scene.Set.Decks.IsDefault)
        {
            foreach (var deck in scene.Set.Decks)
            {
                if (deck.ContainsPlan(new Vector2(x, z)))
                {
                    top = MathF.Max(top, deck.DrawnHeight);
                }
            }
        }

        return top;
    }

    internal bool IsHighlighted(int fixture) => fixture >= 0 && fixture < _labelSelected.Length && _labelSelected[fixture];

    /// <summary>The marker frames laid this frame, in canvas points.</summary>
    internal IReadOnlyList<Rect> ActiveFrames => _laidMarkerFrames;

    /// <summary>A marker's twenty-point frame, centred above a rect and kept inside the control.</summary>
    private Rect MarkerFrame(Rect head) =>
        new(Math.Clamp(head.Center.X - 10, 0, Math.Max(0, this.Bounds.Width - 20)),
            Math.Clamp(head.Top - 4 - 20, 0, Math.Max(0, this.Bounds.Height - 20)),
            20, 20);

    /// <summary>The hit kind and set index of a selected block; <c>null</c> when the set no longer holds it.</summary>
    private static (StageHitKind Kind, int Index)? HitOf(VisualiserViewModel screen, BlockSelection selected) =>
        selected.Kind switch
        {
            BlockKind.Truss => (StageHitKind.Truss, screen.Blocks.TrussIndexOf(selected.Id)),
            BlockKind.Deck => (StageHitKind.Deck, screen.Blocks.DeckIndexOf(selected.Id)),
            _ => (StageHitKind.Floor, screen.Blocks.FloorIndexOf(selected.Id)),
        } is var (kind, index) && index >= 0
                ? (kind, index)
                : null;

    private void RebuildHeads()
    {
        // With no view model both arrays are default, and size falls to 0, which removes every
        // head.
        var heads = _viewModel?.FixtureIds ?? default;
        var names = _viewModel?.FixtureNames ?? default;
        var size = heads.IsDefault ? 0 : heads.Length;
        while (_heads.Count > size)
        {
            var last = _heads[^1];
            _heads.RemoveAt(_heads.Count - 1);
            this.VisualChildren.Remove(last);
            this.LogicalChildren.Remove(last);
            // Removed heads are cut off from this view and its menu so they hold no reference back
            // to it.
            last.c = null;
            last.ContextMenu = null;
        }

        while (_heads.Count < size)
        {
            var head = new VisualiserFixtureHead { c = this, d = _heads.Count };
            _heads.Add(head);
            // Heads go in just below _selectionBox, like the labels.
            this.VisualChildren.Insert(this.VisualChildren.IndexOf(_selectionBox), head);
            this.LogicalChildren.Add(head);
        }

        for (var i = 0; i < size; i++)
        {
            // names is indexed by the same positions as heads, so it must be at least as long.
            AutomationProperties.SetAutomationId(_heads[i], AutomationIds.VisualiserFixture(heads[i]));
            AutomationProperties.SetName(_heads[i], names[i]);
            // A head's data context is its piece when it has a non-empty one, otherwise a one-item
            // array of its own id.
            _heads[i].DataContext = _viewModel?.PieceOf(i) is { IsEmpty: false } piece ? piece : ImmutableArray.Create(heads[i]);
            _heads[i].ContextMenu = this.FixtureMenu;
        }

        this.RebuildHandles();
        // Setting the cached version to -1 forces the next HitUnder call to hit test again.
        _hitVersion = -1;
        this.InvalidateMeasure();
    }

    private void OnBlockEditorPropertyChanged(object? a, PropertyChangedEventArgs b)
    {
        if (b.PropertyName == "SelectedBlocks")
        {
            foreach (var handle in _blockHandles)
            {
                this.UpdateHandleCursor(handle);
            }
        }
    }

    private void UpdateHandleCursor(VisualiserBlockHandle handle)
    {
        // Truss and deck handles always show the move cursor. Floor handles show it only when IsSelectedBlock
        // holds.
        handle.Cursor = handle.e != StageHitKind.Floor || this.IsSelectedBlock(handle.e, handle.f)
            ? this.MoveCursor
            : null;
    }

    private Cursor MoveCursor => _moveCursor ??= new Cursor(StandardCursorType.SizeAll);

    private void RebuildHandles()
    {
        var set = _viewModel?.Blocks ?? BlockSet.Empty;
        var size = set.TrussIds.Length + set.DeckIds.Length + set.FloorIds.Length;
        while (_blockHandles.Count > size)
        {
            var last = _blockHandles[^1];
            _blockHandles.RemoveAt(_blockHandles.Count - 1);
            this.VisualChildren.Remove(last);
            this.LogicalChildren.Remove(last);
            last.d = null;
        }

        while (_blockHandles.Count < size)
        {
            var handle = new VisualiserBlockHandle { d = this };
            _blockHandles.Add(handle);
            // Handles go in just above _drawHost.
            this.VisualChildren.Insert(this.VisualChildren.IndexOf(_drawHost) + 1, handle);
            this.LogicalChildren.Add(handle);
        }

        // Handles are filled in truss, deck, floor order, matching the handle count summed above.
        for (var i = 0; i < set.TrussIds.Length; i++)
        {
            eo(StageHitKind.Truss, BlockKind.Truss, i, set.TrussIds[i], AutomationIds.VisualiserTruss(set.TrussIds[i]));
        }

        for (var i = 0; i < set.DeckIds.Length; i++)
        {
            eo(StageHitKind.Deck, BlockKind.Deck, i, set.DeckIds[i], AutomationIds.VisualiserDeck(set.DeckIds[i]));
        }

        for (var i = 0; i < set.FloorIds.Length; i++)
        {
            eo(StageHitKind.Floor, BlockKind.Floor, i, set.FloorIds[i], AutomationIds.VisualiserFloor(set.FloorIds[i]));
        }
    }

    /// <summary>
    /// Maps canvas points to -1..1 with Y pointing up. On a 200-wide control, X 50 becomes -0.5.
    /// Max(1, …) keeps a zero-sized control from dividing by zero.
    /// </summary>
    private Vector2 ToNormalized(Point at) =>
        new(
            (float)(2 * at.X / Math.Max(1, this.Bounds.Width) - 1),
            (float)(1 - 2 * at.Y / Math.Max(1, this.Bounds.Height)));

    /// <summary>
    /// This is the inverse of ToNormalized. On a 200-wide control, -0.5 maps back to 50.
    /// </summary>
    private Point ToCanvas(Vector2 at) => new((at.X + 1) / 2 * this.Bounds.Width, (1 - at.Y) / 2 * this.Bounds.Height);

    internal bool IsOverFixture(Point at, int fixture) => this.HitUnder(at) is { FixtureIndex: var index } && index == fixture;

    internal bool IsOverBlock(Point at, StageHitKind kind, int index) => this.HitUnder(at) is { Kind: var hit, Index: var i } && hit == kind && i == index;

    /// <summary>What the point on the plate hits, reading the scene the plate is showing; <c>null</c> on a screen that has not taken its first frame.</summary>
    /// <remarks>Cached against the point, the drawn version and the size.</remarks>
    private StageHit? HitUnder(Point at)
    {
        if (_viewModel?.Drawn is not { } drawn)
        {
            return null;
        }

        var size = this.Bounds.Size;
        // The hit is recomputed only when the point, drawn version or size differs from the cached
        // one.
        if (at != _hitPoint || drawn.Version != _hitVersion || size != _hitSize)
        {
            _hitPoint = at;
            _hitVersion = drawn.Version;
            _hitSize = size;
            _hit = _viewModel.HitAt(this.ToNormalized(at), Aspect);
        }

        return _hit;
    }

    /// <summary>A block's drawn size, height, rotation and centre in the last drawn scene; <c>null</c> for an index the scene does not hold.</summary>
    internal enc? BoundsOf(StageHitKind kind, int index)
    {
        if (_viewModel?.Drawn is not ({ } scene, _))
        {
            return null;
        }

        var set = scene.Set;
        return kind switch
        {
            StageHitKind.Truss when (uint)index < (uint)set.Truss.Length => TrussBounds(set.Truss[index]),
            StageHitKind.Deck when (uint)index < (uint)set.Decks.Length => DeckBounds(set.Decks[index]),
            StageHitKind.Floor when (uint)index < (uint)set.Floors.Length => FloorBounds(set.Floors[index]),
            _ => null,
        };
    }

    /// <summary>
    /// A truss has no depth here. Its height is its start point's Y and its centre is the midpoint
    /// of its ends.
    /// </summary>
    private static enc TrussBounds(TrussBlock truss) => new(truss.Length, 0, truss.Start.Y, truss.HeadingDegrees, (truss.Start + truss.End) / 2);

    /// <summary>
    /// A deck's centre is lifted to its drawn height.
    /// </summary>
    private static enc DeckBounds(DeckBlock deck) => new(deck.DrawnSize.X, deck.DrawnSize.Y, deck.DrawnHeight, deck.RotationDegrees, new Vector3(deck.Centre.X, deck.DrawnHeight, deck.Centre.Y));

    /// <summary>
    /// A floor always lies at height 0.
    /// </summary>
    private static enc FloorBounds(FloorBlock floor) => new(floor.DrawnSize.X, floor.DrawnSize.Y, 0, floor.RotationDegrees, new Vector3(floor.Centre.X, 0, floor.Centre.Y));

    private static enc GhostBounds(GhostBlock ghost) => ghost.Kind switch
    {
        StageHitKind.Truss => TrussBounds(ghost.Truss),
        StageHitKind.Deck => DeckBounds(ghost.Deck),
        _ => FloorBounds(ghost.Floor),
    };
}
