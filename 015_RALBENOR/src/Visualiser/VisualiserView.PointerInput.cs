/*
 * Answers fixture lighting queries from the view model's last drawn scene and turns pointer,
 * wheel, pinch and Shift-key input into view-model calls. Each query checks the fixture index
 * against the drawn scene and returns null or false when no scene is drawn or the index is out of
 * range. Pointer input follows three separate paths, each tracked in its own fields from press to
 * release or capture loss: middle-button pan, right-button or Alt+left orbit, and left-button
 * grab. A left grab becomes a fixture move, a block drag or a box selection, depending on the hit
 * under the press and on a 4-pixel dead zone that movement must leave first.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Rendering;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Gpu;
using RALBENOR.Rendering.Stage.Visualiser;
using RALBENOR.Services;
using RALBENOR.Visualiser.Pipeline;
using Size = Avalonia.Size;

namespace RALBENOR.Visualiser;

public sealed partial class VisualiserView : Control, ICustomHitTest, IVisualiserScreen, IDragSurface, IRendererDrawn, IMeasuresSteadiness
{
    /// <summary>
    /// Puts the fixture in a local so it can be passed by ref to StageRenderer.Emission.
    /// </summary>
    internal Vector3? FixtureEmission(int i)
    {
        var d = _viewModel?.Drawn;
        if (d is ({ } s, _) && i >= 0 && i < s.Fixtures.Length)
        {
            var f = s.Fixtures[i];
            return StageRenderer.Emission(ref f);
        }

        return null;
    }

    /// <summary>
    /// When the renderer does not draw cells for this fixture, a one-element list holding the
    /// whole-fixture emission is returned. Otherwise cells are read from s.Cells, starting at
    /// FirstCell, for CellCount entries.
    /// </summary>
    internal IReadOnlyList<Vector3>? CellEmissions(int i)
    {
        var d = _viewModel?.Drawn;
        if (!(d is ({ } s, _)) || i < 0 || i >= s.Fixtures.Length) return null;

        var f = s.Fixtures[i];
        if (!StageRenderer.DrawsCells(s, ref f)) return [StageRenderer.Emission(ref f)];

        var emissions = new Vector3[f.CellCount];
        for (var cell = 0; cell < emissions.Length; cell++)
        {
            var light = s.Cells[f.FirstCell + cell];
            emissions[cell] = StageRenderer.CellEmission(ref f, ref light);
        }

        return emissions;
    }

    /// <summary>
    /// Unlike CellEmissions, an empty list is returned when cells are not drawn. Only the first
    /// tuple item of each CellLens result is kept.
    /// </summary>
    internal IReadOnlyList<Vector3>? CellLenses(int i)
    {
        var d = _viewModel?.Drawn;
        if (!(d is ({ } s, _)) || i < 0 || i >= s.Fixtures.Length) return null;

        var f = s.Fixtures[i];
        if (!StageRenderer.DrawsCells(s, ref f)) return [];

        var lenses = new Vector3[f.CellCount];
        for (var cell = 0; cell < lenses.Length; cell++)
            lenses[cell] = StageRenderer.CellLens(ref f, cell).Item1;

        return lenses;
    }

    internal Vector3? BeamDirection(int i)
    {
        var d = _viewModel?.Drawn;
        if (d is ({ } s, _) && i >= 0 && i < s.Fixtures.Length)
            return s.Fixtures[i].Pose.BeamDirection;

        return null;
    }

    /// <summary>
    /// Besides the drawn-scene bounds check, the view model's g must accept i, or null is returned.
    /// </summary>
    internal float? FixtureModelLength(int i)
    {
        var vm = _viewModel;
        if (vm is not null && vm.g(i) && vm.Drawn is ({ } scene, _) && i >= 0 && i < scene.Fixtures.Length)
            return scene.Fixtures[i].Rig.Model.Length;

        return null;
    }

    /// <summary>
    /// Puts the sent state onto the local fixture before DrawsBeam, so the decision uses the state
    /// that was sent. That same sent state's beam is returned, or null when no beam is drawn.
    /// </summary>
    internal BeamLook? BeamLookOf(int i)
    {
        var d = _viewModel?.Drawn;
        if (d is ({ } s, _) && i >= 0 && i < s.Fixtures.Length)
        {
            var f = s.Fixtures[i];
            f.State = d.SentState(i);
            if (StageRenderer.DrawsBeam(ref f, s.Look)) return d.SentState(i).Beam;
        }

        return null;
    }

    /// <summary>
    /// Scales the split colour by the sent intensity. For example, a split colour of (1, 0.5, 0) at
    /// intensity 0.5 gives (0.5, 0.25, 0). Returns null when there is no drawn beam or the beam is
    /// not split.
    /// </summary>
    internal Vector3? SplitColour(int i)
    {
        var beam = BeamLookOf(i);

        return beam is { IsSplit: true } b && _viewModel?.Drawn is { } d
            ? b.SplitColour * d.SentState(i).Intensity
            : null;
    }

    /// <summary>
    /// The full cone angle is twice the renderer's half angle, so a 12° half angle gives 24°.
    /// </summary>
    internal static double BeamAngleDegrees(BeamLook beam) => 2f * StageRenderer.LightHalfAngleDegrees(ref beam);

    /// <summary>
    /// Beam maps to 0, Spot to 0.5 and every other character to 1.
    /// </summary>
    internal static double BeamSoftness(BeamCharacter character) => character switch
    {
        BeamCharacter.Beam => 0.0,
        BeamCharacter.Spot => 0.5,
        _ => 1.0,
    };

    /// <summary>
    /// Each channel first goes through ep. The largest resulting channel, clamped to [0, 1],
    /// becomes the opacity: (0.3, 0.1, 0) gives 0.3, and (2, 0.5, 0) gives 1. Channels are then
    /// turned into bytes through eq.
    /// </summary>
    internal static (global::Avalonia.Media.Color Colour, double Opacity) DisplayColour(Vector3 beam)
    {
        beam = new Vector3(ep(beam.X), ep(beam.Y), ep(beam.Z));

        var strength = MathF.Max(beam.X, MathF.Max(beam.Y, beam.Z));

        return (global::Avalonia.Media.Color.FromRgb(eq(beam.X), eq(beam.Y), eq(beam.Z)), Math.Clamp(strength, 0f, 1f));
    }

    internal bool IsFixtureSelected(int i)
    {
        var d = _viewModel?.Drawn;
        if (d is ({ } s, _) && i >= 0 && i < s.Fixtures.Length)
        {
            return s.Fixtures[i].Selected;
        }

        return false;
    }

    internal bool IsFixtureInStepSet(int i)
    {
        var d = _viewModel?.Drawn;
        if (d is ({ } s, _) && i >= 0 && i < s.Fixtures.Length)
        {
            return s.Fixtures[i].InStepSet;
        }

        return false;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new p(this);

    internal void ClickFixture(int i, KeyModifiers k) => _viewModel?.ClickFixture(i, Gesture(k));

    /// <summary>
    /// The platform's primary modifier is checked before Shift, so holding both gives Toggle rather
    /// than Range.
    /// </summary>
    private static SelectGesture Gesture(KeyModifiers k) => PlatformShortcuts.HasPrimary(k) ? SelectGesture.Toggle :
        k.HasFlag(KeyModifiers.Shift) ? SelectGesture.Range : SelectGesture.Plain;

    /// <summary>
    /// Pan is checked first and needs the middle button without the left. Pan captures the pointer
    /// at once, while orbit only records the press point and waits for movement.
    /// </summary>
    private void OnDown(object? _, PointerPressedEventArgs e)
    {
        var button = e.GetCurrentPoint(this).Properties;
        if (button.IsMiddleButtonPressed && !button.IsLeftButtonPressed && _viewModel is not null)
        {
            _panPointer = e.Pointer;
            e.Pointer.Capture(this);
            _viewModel.BeginPan(this.ToNdc(e.GetPosition(this)));
            e.Handled = true;
            return;
        }

        // Alt+left orbits only when the view model is in orbit view; otherwise the press falls
        // through to a left grab.
        var orbitGesture = button.IsLeftButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Alt) && _viewModel is { IsOrbitView: true };
        if (_viewModel is not null && (orbitGesture || button.IsRightButtonPressed && !button.IsLeftButtonPressed))
        {
            _orbitPointer = e.Pointer;
            _orbitPressPoint = e.GetPosition(this);
            _orbitMoved = false;
            // Only the Alt+left orbit marks the press handled, so a plain right press keeps
            // routing.
            e.Handled = orbitGesture;
            return;
        }

        if (button.IsLeftButtonPressed && BeginGrab(e.GetPosition(this), e.KeyModifiers, e.Pointer, e.ClickCount))
            e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        if (_panPointer is not null && e.Pointer == _panPointer)
        {
            _viewModel?.PanTo(this.ToNdc(e.GetPosition(this)));
            e.Handled = true;
            return;
        }

        if (_orbitPointer is not null && e.Pointer == _orbitPointer)
        {
            var at = e.GetPosition(this);
            if (!_orbitMoved)
            {
                // Orbit starts only once the pointer has moved 4 px on either axis. From a press
                // at (100,100), a move to (103,102) is ignored, while (104,100) starts the orbit.
                if (Math.Abs(at.X - _orbitPressPoint.X) < 4 && Math.Abs(at.Y - _orbitPressPoint.Y) < 4) return;
                // If the view model refuses to begin an orbit, the orbit pointer is dropped and
                // later moves go to grab tracking.
                if (_viewModel?.BeginOrbit(this.ToNdc(_orbitPressPoint)) != true)
                {
                    _orbitPointer = null;
                    return;
                }

                _orbitMoved = true;
                // Capture is taken only after the orbit has really begun.
                e.Pointer.Capture(this);
            }

            _viewModel?.OrbitTo(this.ToNdc(at));
            e.Handled = true;
            return;
        }

        if (TrackGrab(e.GetPosition(this), e.KeyModifiers))
            e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (e.InitialPressMouseButton == MouseButton.Middle && _panPointer is not null)
        {
            ReleasePan();
            e.Handled = true;
            return;
        }

        if (_orbitPointer is not null && e.Pointer == _orbitPointer && (e.InitialPressMouseButton == MouseButton.Left || e.InitialPressMouseButton == MouseButton.Right))
        {
            // _orbitMoved is read before ReleaseOrbit clears it, because it decides whether the
            // release is swallowed.
            var moved = _orbitMoved; ReleaseOrbit();
            // A left release always came from the Alt orbit gesture and is swallowed. A right
            // release is swallowed only if the orbit moved, so a stationary right click passes on.
            e.Handled = moved || e.InitialPressMouseButton == MouseButton.Left;
            return;
        }

        if (e.InitialPressMouseButton == MouseButton.Left && EndGrab(e.GetPosition(this)))
            e.Handled = true;
    }

    /// <summary>
    /// Clears any earlier grab, then lets this.f claim the press. If the view model exists and f
    /// does not claim it, the method always captures the pointer and returns true, whatever the
    /// hit.
    /// </summary>
    private bool BeginGrab(Point p, KeyModifiers k, IPointer? pointer, int clickCount = 1)
    {
        if (_viewModel is null) return false;
        ResetGrab();

        if (this.f(p, pointer)) return true;

        var hit = _viewModel.HitAt(this.ToNdc(p), Aspect);
        if (hit is { Kind: StageHitKind.Fixture, Index: var index } && index >= 0 && index < _viewModel.FixtureIds.Length)
        {
            // The fixture is stored by id and turned back into an index through IndexOf when
            // moving and on release.
            _grabbedFixture = _viewModel.FixtureIds[index];
            _grabModifiers = k;
            _grabPoint = p;
        }
        else if (hit is { Kind: StageHitKind.Floor } floor && cu(floor) && !this.IsSelectedBlock(floor.Kind, floor.Index) && clickCount >= 2)
        {
            // A double click on an unselected floor surface selects it at once instead of starting
            // a grab.
            SelectBlock(floor.Kind, floor.Index, KeyModifiers.None);
            return true;
        }
        else if (hit is { Kind: StageHitKind.Floor } edge && cu(edge) && !this.IsSelectedBlock(edge.Kind, edge.Index) && bo(k))
        {
            // Starts a box that remembers this surface, so a release without dragging selects the
            // surface in EndGrab.
            _boxStart = p;
            _primedSurface = (edge.Kind, edge.Index);
            _grabModifiers = k;
        }
        else if (hit is { } grabbed && cu(grabbed) && (grabbed.Kind != StageHitKind.Floor || this.IsSelectedBlock(grabbed.Kind, grabbed.Index)))
        {
            // Non-floor surfaces, and floors that are already selected, become block grabs.
            _grabbedBlock = (grabbed.Kind, grabbed.Index);
            _grabModifiers = k;
            _grabPoint = p;
        }
        else _boxStart = p;

        _grabPointer = pointer;
        pointer?.Capture(this);
        return true;
    }

    private bool TrackGrab(Point p, KeyModifiers k)
    {
        // Stored so OnKey can replay the last position when Shift changes.
        _lastGrabPoint = p;
        var shift = k.HasFlag(KeyModifiers.Shift);

        if (this.g(p, k)) { FollowPrompt(p); return true; }
        if (_grabbedFixture is { } grabbed) return TrackFixtureGrab(grabbed, p, shift);
        if (_grabbedBlock is { } surface) return TrackBlockGrab(surface.Item1, surface.Item2, p, shift);
        if (_boxStart is not { } from) return false;
        // The same 4-pixel dead zone applies here. After a box selection has started
        // (_isBoxSelecting), small moves still update the rectangle.
        if (!_isBoxSelecting && Math.Abs(p.X - from.X) < 4 && Math.Abs(p.Y - from.Y) < 4) return false;

        _isBoxSelecting = true;
        // Normalize keeps the width and height positive when dragging up or left.
        _selectionRect = new Rect(from, p).Normalize();
        _selectionBox.IsVisible = true;
        InvalidateArrange();
        return true;
    }

    private bool TrackFixtureGrab(Guid fixture, Point p, bool shift)
    {
        // The choice between moving and not moving is made once, on the first move past the dead
        // zone. Alt at press time prevents the move, and BeginMove receives the press point and
        // the Shift state at press. Later moves use the current Shift state.
        if (!_grabMoved && Math.Abs(p.X - _grabPoint.X) < 4 && Math.Abs(p.Y - _grabPoint.Y) < 4) return false;

        if (!_grabMoved)
        {
            _grabMoved = true;
            _isMovingFixture = !_grabModifiers.HasFlag(KeyModifiers.Alt) && _viewModel?.IndexOf(fixture) is { } index &&
                  _viewModel.BeginMove(index, this.ToNdc(_grabPoint), _grabModifiers.HasFlag(KeyModifiers.Shift));
        }

        if (_isMovingFixture)
        {
            _viewModel?.MoveTo(this.ToNdc(p), shift);
            FollowPrompt(p);
        }

        // Once past the dead zone, the move is consumed even when no fixture move began.
        return true;
    }

    private bool TrackBlockGrab(StageHitKind kind, int index, Point p, bool shift)
    {
        if (!_grabMoved && Math.Abs(p.X - _grabPoint.X) < 4 && Math.Abs(p.Y - _grabPoint.Y) < 4) return false;

        if (!_grabMoved)
        {
            _grabMoved = true;
            // The grabbed hit is turned into a block id through BlockIdAt; if none is found, no
            // drag starts. The same Alt and first-move rules as fixture grabs apply.
            _isDraggingBlock = !_grabModifiers.HasFlag(KeyModifiers.Alt) && _viewModel is { } vm && BlockIdAt(vm.Blocks, kind, index) is { } block &&
                  vm.BeginBlockDrag(new BlockSelection(BlockKindOf(kind), block), this.ToNdc(_grabPoint));
        }

        if (_isDraggingBlock)
        {
            _viewModel?.DragBlockTo(this.ToNdc(p), shift);
            FollowPrompt(p);
        }

        return true;
    }

    private void OnKey(object? _, KeyEventArgs e)
    {
        // Reacts only to Shift keys during an active grab that has seen at least one move.
        if (e.Key is not (Key.LeftShift or Key.RightShift) || _grabPointer is null || _lastGrabPoint is not { } at) return;

        // The Shift flag is forced on for key-down and off for key-up instead of being taken from
        // the event. The last move is then replayed, so Shift-dependent behaviour updates without
        // pointer motion.
        var modifiers = e.RoutedEvent == KeyDownEvent
            ? e.KeyModifiers | KeyModifiers.Shift
            : e.KeyModifiers & ~KeyModifiers.Shift;
        TrackGrab(at, modifiers);
    }

    private void FollowPrompt(Point p)
    {
        var label = _viewModel?.ShiftLabel;
        if (label is null)
        {
            HidePrompt();
            return;
        }

        ((TextBlock)_prompt.Child!).Text = label;
        _prompt.IsVisible = true;
        _prompt.Measure(Size.Infinity);
        var size = _prompt.DesiredSize;
        // Places the prompt at an offset from the pointer, kept inside the bounds. With a width of
        // 400, a prompt 120 wide and a corner at x 350, x becomes 280; a prompt wider than the
        // bounds is pinned to 0.
        var corner = p + _promptOffset;
        var x = Math.Max(0, Math.Min(corner.X, Bounds.Width - size.Width));
        var y = Math.Max(0, Math.Min(corner.Y, Bounds.Height - size.Height));
        _promptRect = new Rect(x, y, size.Width, size.Height);
        InvalidateArrange();
    }

    private void HidePrompt()
    {
        if (!_prompt.IsVisible) return;
        _prompt.IsVisible = false;
        InvalidateArrange();
    }

    /// <summary>
    /// Truss and Deck map directly; any other hit kind becomes Floor.
    /// </summary>
    private static BlockKind BlockKindOf(StageHitKind kind) => kind switch
    {
        StageHitKind.Truss => BlockKind.Truss,
        StageHitKind.Deck => BlockKind.Deck,
        _ => BlockKind.Floor,
    };

    private bool EndGrab(Point p)
    {
        // this.h may claim the release before any grab state is examined.
        if (this.h()) return true;

        if (_grabbedBlock is { } block && _viewModel is { } vm)
        {
            // Grab state is copied before ResetGrab() resets it, because the branches below still need
            // it.
            var blockMoved = _grabMoved;
            var dragging = _isDraggingBlock;
            var blockModifiers = _grabModifiers;
            _isDraggingBlock = false;
            ResetGrab();

            // The drag is ended without waiting for it. A block moved without dragging, as with
            // Alt, does nothing on release.
            if (dragging) RALBENOR.Utils.Utils.FireAndForget(vm.EndBlockDragAsync());
            else if (blockMoved || !this.i(p))
            {
                // An unmoved floor click counts as a click on empty space unless bo accepts the
                // press modifiers; other unmoved blocks are selected.
                if (!blockMoved && block.Item1 == StageHitKind.Floor && !bo(blockModifiers)) vm.ClickEmpty();
                else if (!blockMoved) SelectBlock(block.Item1, block.Item2, blockModifiers);
            }

            return true;
        }

        if (_grabbedFixture is { } fixture && _viewModel is { } viewModel)
        {
            var fixtureMoved = _grabMoved;
            var moving = _isMovingFixture;
            var fixtureModifiers = _grabModifiers;
            _isMovingFixture = false;
            ResetGrab();

            // A fixture moved without a move (Alt drag) does nothing. An unmoved one is clicked at
            // its current index, if it still exists.
            if (moving) RALBENOR.Utils.Utils.FireAndForget(viewModel.EndMoveAsync());
            else if (!fixtureMoved && viewModel.IndexOf(fixture) is { } index) ClickFixture(index, fixtureModifiers);

            return true;
        }

        if (_boxStart is not { } from || _viewModel is null) return false;

        var boxSelecting = _isBoxSelecting;
        var primed = _primedSurface;
        var boxModifiers = _grabModifiers;
        ResetGrab();

        // The box runs from the press point to the release point.
        if (boxSelecting) _viewModel.BoxSelect(this.ToNdc(from), this.ToNdc(p), Aspect);
        else if (!this.i(p))
        {
            // Without a drag, a primed surface is selected; otherwise the click clears to empty
            // space.
            if (primed is { } surface) SelectBlock(surface.Item1, surface.Item2, boxModifiers);
            else _viewModel.ClickEmpty();
        }

        return true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);

        if (_panPointer is not null && e.Pointer == _panPointer)
        {
            // Capture is already gone here, so pan ends without calling ReleasePan.
            _panPointer = null;
            _viewModel?.EndPan();
            return;
        }

        if (_orbitPointer is not null && e.Pointer == _orbitPointer)
        {
            ReleaseOrbit();
            return;
        }

        ResetGrab();
    }

    /// <summary>
    /// Fields are cleared before EndOrbit. Capture is released only when the orbit had moved,
    /// because capture is taken only then.
    /// </summary>
    private void ReleaseOrbit()
    {
        var op = _orbitPointer;
        var wasMoved = _orbitMoved;
        _orbitPointer = null;
        _orbitMoved = false;

        _viewModel?.EndOrbit();
        if (wasMoved && op is not null)
        {
            op.Capture(null);
        }
    }

    private void ReleasePan()
    {
        var p = _panPointer;
        _panPointer = null;
        _viewModel?.EndPan();
        p?.Capture(null);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Input with zero delta on both axes is ignored. The scroll action comes from the
        // modifiers and the platform.
        if (_viewModel is null || e.Delta.X == 0 && e.Delta.Y == 0) return;

        switch (VisualiserScroll.Of(e.KeyModifiers, PlatformShortcuts.IsMac))
        {
            case VisualiserScrollAction.Pan:
                _viewModel.PanBy(VisualiserScroll.Shift(e.Delta, Bounds.Width, Bounds.Height));
                break;
            case VisualiserScrollAction.Turn:
                _viewModel.TurnBy(VisualiserScroll.Shift(e.Delta, Bounds.Width, Bounds.Height));
                break;
            default:
                // Zoom uses only vertical delta, anchored at the pointer.
                if (e.Delta.Y == 0) return;
                _viewModel.Zoom((float)e.Delta.Y, this.ToNdc(e.GetPosition(this)), Aspect);
                break;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Treats Delta.X as a change in scale. Values of -1 or below are rejected because the
    /// logarithm needs 1 + d &gt; 0.
    /// </summary>
    private void OnPointerDeltaChanged(object? source, PointerDeltaEventArgs e)
    {
        var d = e.Delta.X;
        if (_viewModel is null || d <= -1 || d == 0) return;
        // Converts the scale change into zoom steps of factor 0.85. For d = 0.1, ln(1.1) ≈ 0.0953
        // divided by −ln(0.85) ≈ 0.1625 gives about 0.59 steps.
        var steps = (float)(Math.Log(1 + d) / -Math.Log(0.85f));
        _viewModel.Zoom(steps, this.ToNdc(e.GetPosition(this)), Aspect);
        e.Handled = true;
    }

    /// <summary>
    /// The whole control is the drag area.
    /// </summary>
    Rect IDragSurface.DragArea => new(Bounds.Size);

    Point? IDragSurface.SelectionGrabPoint
    {
        get
        {
            // Returns the first selected fixture, in SelectedFixtureIds order, whose bq point lies
            // within the bounds and passes an; otherwise null.
            var vm = _viewModel;
            if (vm is null) return null;
            var area = new Rect(Bounds.Size);
            foreach (Guid g in vm.SelectedFixtureIds)
            {
                int? i = vm.IndexOf(g);
                Point? point = i is { } e ? bq(e) : null;
                if (point is { } p && area.Contains(p) && this.an(p, i.Value)) return p;
            }
            return null;
        }
    }
}
