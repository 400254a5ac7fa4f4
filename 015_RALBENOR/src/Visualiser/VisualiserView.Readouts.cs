using System;
using System.Collections.Generic;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Rendering;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Gpu;
using RALBENOR.Rendering.Stage.Visualiser;
using RALBENOR.Visualiser.Pipeline;

namespace RALBENOR.Visualiser;

public sealed partial class VisualiserView : Control, ICustomHitTest, IVisualiserScreen, IDragSurface, IRendererDrawn, IMeasuresSteadiness
{
    /// <summary>The centre of the selected fixtures' on-screen aim points that lie in view; null when none does.</summary>
    Point? IDragSurface.SelectionCentre
    {
        get
        {
            var vm = _viewModel;
            if (vm is null)
                return null;
            var viewport = new Rect(Bounds.Size);
            var (left, top, right, bottom) = (double.MaxValue, double.MaxValue, double.MinValue, double.MinValue);
            foreach (var id in vm.SelectedFixtureIds)
                if (vm.IndexOf(id) is { } index && AimDotAt(index) is { } aim && viewport.Contains(aim))
                {
                    left = Math.Min(left, aim.X);
                    top = Math.Min(top, aim.Y);
                    right = Math.Max(right, aim.X);
                    bottom = Math.Max(bottom, aim.Y);
                }
            // The extremes start inverted, so left <= right holds only once an aim point has been
            // taken in; with none in view the result is null.
            return left <= right ? new Point((left + right) / 2, (top + bottom) / 2) : (Point?)null;
        }
    }

    /// <summary>Drags from one screen point to another as a sequence of anchored moves, as held mouse motion
    /// would deliver them.</summary>
    void IDragSurface.Drag(Point from, Point to, int steps)
    {
        // The move has to be anchored at the start point before any step, otherwise the steps have
        // nothing to move relative to.
        if (!StartMove(from, KeyModifiers.None, null, 1))
            throw new InvalidOperationException("The visualiser has no scene to drag on yet.");
        // At least one step always lands exactly on the destination; for example, steps 4 from
        // (0,0) to (8,0) moves through x = 2, 4, 6 and 8.
        steps = Math.Max(1, steps);
        for (var step = 1; step <= steps; step++)
            AdvanceMove(from + (to - from) * (step / (double)steps), KeyModifiers.None);
        EndDrag(to);
    }

    private void CancelPointerState()
    {
        // Each active gesture is ended on the view model before its flag clears, so a later cancel
        // will not end it a second time.
        if (_isDraggingBall)
        {
            _isDraggingBall = false;
            _viewModel?.EndBallDrag();
        }

        _boxStart = null;
        _lastGrabPoint = null;
        _grabbedFixture = null;
        _grabbedBlock = null;
        _primedSurface = null;
        _grabMoved = false;
        if (_isDraggingBlock)
        {
            _isDraggingBlock = false;
            _viewModel?.CancelBlockDrag();
        }

        if (_isMovingFixture)
        {
            _isMovingFixture = false;
            _viewModel?.CancelMove();
        }

        // The pointer is released only while it still has this control captured, so a capture
        // taken by another control is left in place.
        var captured = _grabPointer;
        _grabPointer = null;
        if (captured is not null && ReferenceEquals(captured.Captured, this))
            captured.Capture(null);

        if (_isBoxSelecting)
        {
            _isBoxSelecting = false;
            // Hiding the overlay changes the layout, so arrange has to run again.
            _selectionBox.IsVisible = false;
            InvalidateArrange();
        }

        RequestRedraw();
    }

    /// <summary>Where the ray through the view centre meets the floor, as plan (X, Z). Null off scene, or when the
    /// camera is below the floor or does not look down onto it.</summary>
    internal (float X, float Z)? GroundUnderViewCentre()
    {
        if (_viewModel?.Drawn is not (_, { } camera))
            return null;
        var (origin, direction) = StageGeometry.ScreenRay(camera, ScreenSize, Vector2.Zero);
        // Both tests are negated comparisons, so a NaN ray component also yields null. A camera on
        // or below the floor, or one looking level or upward, never meets the floor ahead of it.
        if (!(direction.Y < 0f) || !(origin.Y > 0f))
            return null;
        // Solves origin.Y + t * direction.Y = 0; for example, eye height 4 and direction.Y -0.5
        // give t = 8 along the ray.
        var hit = origin + direction * (-origin.Y / direction.Y);
        return (hit.X, hit.Z);
    }

    /// <summary>The camera's heading and elevation, in degrees. Null off scene.</summary>
    internal (float Heading, float Elevation)? CameraAngles()
    {
        if (_viewModel?.Drawn is not (_, { } camera))
            return null;
        var toEye = -StageGeometry.ViewDirection(camera);
        var view = camera.View;
        var up = Vector3.Normalize(new Vector3(view.M12, view.M22, view.M32));
        // Clamped so float error cannot push the square root below zero or Asin out of its domain.
        var sine = Math.Clamp(toEye.Y, -1f, 1f);
        var cosine = MathF.Sqrt(1f - sine * sine);
        // Tilts the eye vector back to the horizontal by mixing in the camera's up vector, so the
        // heading stays defined even when looking straight down, where toEye alone has no
        // horizontal part.
        var level = new Vector2(toEye.X, toEye.Z) * cosine - new Vector2(up.X, up.Z) * sine;
        var heading = MathF.Atan2(level.X, level.Y) * 180f / MathF.PI;
        var elevation = MathF.Asin(sine) * 180f / MathF.PI;
        return (heading, elevation);
    }

    /// <summary>Plan yaw of the drawn fixture at a draw-order index. Null off scene.</summary>
    internal float? YawOf(int index)
    {
        if (_viewModel?.Drawn is not ({ } scene, _) || (uint)index >= scene.Fixtures.Length)
            return null;
        return PlanAngle.Wrap(scene.Fixtures[index].Rig.YawDegrees);
    }

    /// <summary>Whether the visualiser currently draws its grid. Null off scene.</summary>
    internal bool? GridVisible() => _viewModel?.Drawn is ({ } scene, _) ? scene.Look.Grid : null;

    /// <summary>The visible orientation label's text, null when the label is hidden or has none.</summary>
    internal string? OrientationLabel() => _prompt.IsVisible ? (_prompt.Child as TextBlock)?.Text : null;

    /// <summary>Opacity of the selected fixture's ground highlight, null off scene or while the grid is hidden.</summary>
    internal float? SelectionGroundOpacity() => GridVisible() == true ? 0.5f : null;

    /// <summary>Slice intervals along the body of a fixture drawn in cells, null off scene, for one the renderer
    /// does not draw in cells, or for a vertex-celled model that follows no path.</summary>
    internal IReadOnlyList<(float From, float To)>? CellSliceIntervalsOf(int index)
    {
        if (_viewModel?.Drawn is not ({ } scene, _) || (uint)index >= scene.Fixtures.Length)
            return null;
        var fixture = scene.Fixtures[index];
        if (!StageRenderer.DrawsCells(scene, ref fixture))
            return null;
        var model = fixture.Rig.Model;
        if (model.CellsByVertex && !model.FollowsPath)
            return null;
        if (model.CellsByVertex)
        {
            var vertices = model.CellPoints;
            if (vertices.Length == 0)
                return null;
            // For a single vertex the whole length counts as one cell; otherwise the length is
            // split evenly across the vertices.
            var perCell = vertices.Length > 1 ? model.Length / vertices.Length : model.Length;
            var radius = fixture.Rig.LensFaceRadius;
            var intervals = new (float From, float To)[vertices.Length];
            // The first cell is centred half a cell in, and each later one moves along by the
            // distance between consecutive vertices. Every interval spans the lens radius either
            // side of that point.
            var along = perCell / 2f;
            for (var cell = 0; cell < vertices.Length; cell++)
            {
                if (cell > 0)
                    along += Vector3.Distance(vertices[cell - 1], vertices[cell]);
                intervals[cell] = (along - radius, along + radius);
            }
            return intervals;
        }
        var emitter = model.EmitterAxis;
        var discs = new List<(float Lo, float Hi)>();
        foreach (var part in model.Parts)
            if (part.Joint == FixtureJoint.Base && part.Emits)
                discs.Add(ExtentAlong(part.Mesh, emitter));
        var (emitterLo, emitterHi) = model.EmitterSpan;
        var cells = fixture.CellCount;
        // For example, an emitter from 0.1 to 0.9 split into 4 cells gives 0.2 per cell, with
        // centres at 0.2, 0.4, 0.6 and 0.8.
        var cellLength = (emitterHi - emitterLo) / cells;
        var glow = StageRenderer.CellGlowRadius(ref fixture);
        var bodyOffset = model.BodySpan.Item1;
        var result = new (float From, float To)[cells];
        for (var cell = 0; cell < cells; cell++)
        {
            var centre = emitterLo + (cell + 0.5f) * cellLength;
            float cellFrom, cellTo;
            // A glowing cell reaches its glow radius either side of its centre and may overlap its
            // neighbours. Otherwise it fills exactly its own slice.
            if (glow > 0f)
            {
                var haloFrom = centre - glow;
                cellTo = centre + glow;
                cellFrom = haloFrom;
            }
            else
            {
                var edge = emitterLo + cell * cellLength;
                var upper = emitterLo + (cell + 1) * cellLength;
                cellTo = upper;
                cellFrom = edge;
            }
            // The result is the cell's range clipped to the emitting base discs it overlaps. A
            // cell that touches no disc becomes a zero-width interval at its centre.
            var lower = float.PositiveInfinity;
            var upperMost = float.NegativeInfinity;
            foreach (var (lo, hi) in discs)
                if (hi > cellFrom && lo < cellTo)
                {
                    lower = MathF.Min(lower, MathF.Max(cellFrom, lo));
                    upperMost = MathF.Max(upperMost, MathF.Min(cellTo, hi));
                }
            // Intervals are shifted so they are measured from the start of the body span rather
            // than from the model origin.
            result[cell] = float.IsFinite(lower) ? (lower - bodyOffset, upperMost - bodyOffset) : (centre - bodyOffset, centre - bodyOffset);
        }
        return result;
    }

    /// <summary>How deep a fixture's mount geometry reaches along its beam, null off scene, where it has no mount,
    /// or where the beam has no direction.</summary>
    internal float? MountDepthAlongBeamOf(int index)
    {
        if (TryGetRing(index) is not { } ring || _viewModel?.Drawn is not ({ } scene, _))
            return null;
        var (mount, _, set) = ring;
        var fixture = scene.Fixtures[index];
        var beam = Vector3.TransformNormal(fixture.Rig.Model.EmitterAxis, fixture.Pose.Head);
        // Negated so that a NaN length also returns null.
        if (!(beam.LengthSquared() > 0f))
            return null;
        beam = Vector3.Normalize(beam);
        var lo = float.PositiveInfinity;
        var hi = float.NegativeInfinity;
        // The extent comes from every mesh position of the mount kind's truss batches placed in
        // the world, projected on the unit beam.
        foreach (var part in set.Models.Truss.Batches(mount.Kind))
            foreach (var position in part.Mesh.Positions)
            {
                var along = Vector3.Dot(Vector3.Transform(position, mount.Transform), beam);
                lo = MathF.Min(lo, along);
                hi = MathF.Max(hi, along);
            }
        if (!float.IsFinite(lo))
            return null;
        return hi - lo;
    }

    /// <summary>How far a fixture's base end caps reach in from each end of its body span, as (rear, front). Null off
    /// scene, for a vertex-celled model, or where no base part closes either end.</summary>
    internal (float Rear, float Front)? MeasureGizmoOf(int index)
    {
        if (_viewModel?.Drawn is not ({ } scene, _) || (uint)index >= scene.Fixtures.Length)
            return null;
        var model = scene.Fixtures[index].Rig.Model;
        if (model.CellsByVertex)
            return null;
        var bodySpan = model.BodySpan;
        float rear = float.NegativeInfinity, front = float.PositiveInfinity;
        foreach (var part in model.Parts)
            if (part.Joint == FixtureJoint.Base)
            {
                var (from, to) = ExtentAlong(part.Mesh, model.EmitterAxis);
                // A front cap starts at or beyond the origin and ends at the far end of the body
                // span. The 0.0005 tolerance absorbs mesh rounding, and the innermost cap start is
                // kept.
                if (from >= 0 && MathF.Abs(to - bodySpan.Item2) <= 0.0005f)
                    front = MathF.Min(front, from);
                // A rear cap ends at or before the origin and starts at the near end of the body
                // span. The innermost end is kept. An end with no cap reports 0.
                if (to <= 0 && MathF.Abs(from - bodySpan.Item1) <= 0.0005f)
                    rear = MathF.Max(rear, to);
            }
        if (!float.IsFinite(rear) && !float.IsFinite(front))
            return null;
        return (
            float.IsFinite(rear) ? rear - bodySpan.Item1 : 0,
            float.IsFinite(front) ? bodySpan.Item2 - front : 0);
    }

    private static (float Lo, float Hi) ExtentAlong(MeshData mesh, Vector3 axis)
    {
        var lo = float.PositiveInfinity;
        var hi = float.NegativeInfinity;
        foreach (var position in mesh.Positions)
        {
            var along = Vector3.Dot(position, axis);
            lo = MathF.Min(lo, along);
            hi = MathF.Max(hi, along);
        }
        return (lo, hi);
    }

    /// <summary>Whether the block is drawn selected. False off scene or while the selection tint is off.</summary>
    internal bool IsTruckFaceSelected(StageHitKind kind, int index) =>
        _viewModel?.Drawn is ({ } scene, _)
        && scene.Look.SelectionTint > 0f
        && scene.Set.IsBlockSelected(kind, index);

    /// <summary>
    /// Which sides of a deck carry skirt panels, whether every panel hangs flush from the deck's top, and whether
    /// the deck's skirts read as dark decking. Null off scene.
    /// </summary>
    internal DeckPerimeter? DeckPerimeterOf(int index)
    {
        if (_viewModel?.Drawn is not ({ } scene, _) || (uint)index >= scene.Set.Decks.Length)
            return null;
        var set = scene.Set;
        var decks = set.Decks.AsSpan();
        var deck = decks[index];
        var model = set.Models.Deck;
        // The buffer is sized for the most panels this deck can take; count gives how many were
        // actually placed.
        var skirts = new Matrix4x4[DeckTiling.MaxSkirts(deck, model)];
        var count = DeckTiling.Skirts(decks, index, model, skirts);
        // A singular frame would leave panel positions without a meaning in deck space, so the
        // result is null.
        if (!Matrix4x4.Invert(deck.Frame, out var deckLocal))
            return null;
        var seenFront = false;
        var seenBack = false;
        var seenLeft = false;
        var seenRight = false;
        // With no panels this stays false. Otherwise it holds only while every panel's lower lip
        // sits within 0.01 of height zero.
        var unlit = count > 0;
        var halfExtents = deck.DrawnSize / 2f;
        for (var panel = 0; panel < count; panel++)
        {
            var placed = Vector3.Transform(Vector3.Transform(Vector3.Zero, skirts[panel]), deckLocal);
            // A panel's side is the edge its origin sits nearest to in deck space: front or back
            // when its Z is closer to the half depth than its X is to the half width.
            if (MathF.Abs(MathF.Abs(placed.Z) - halfExtents.Y) <= MathF.Abs(MathF.Abs(placed.X) - halfExtents.X))
            {
                if (placed.Z > 0)
                    seenFront = true;
                else
                    seenBack = true;
            }
            else if (placed.X > 0)
                seenRight = true;
            else
                seenLeft = true;
            var lip = Vector3.Transform(new Vector3(0f, -model.SkirtPanelHeight, 0f), skirts[panel]);
            unlit &= MathF.Abs(lip.Y) <= 0.01f;
        }
        return new DeckPerimeter(seenFront, seenBack, seenLeft, seenRight, unlit, DecksFitted(model, scene.Look));
    }

    /// <summary>Whether a deck model's skirts are all dark and at least a quarter of their area faces sideways.</summary>
    private static bool DecksFitted(DeckModel model, StageLook look)
    {
        double darkArea = 0, totalArea = 0;
        var allDark = true;
        foreach (var part in model.SkirtBatches)
        {
            // A batch without its own colour takes the look's truss colour.
            var colour = part.Colour ?? look.TrussColour;
            allDark &= colour.X < 0.05f && colour.Y < 0.05f && colour.Z < 0.05f;
            var positions = part.Mesh.Positions;
            var indices = part.Mesh.Indices;
            for (var index = 0; index + 2 < indices.Length; index += 3)
            {
                var a = positions[(int)indices[index]];
                var b = positions[(int)indices[index + 1]];
                var c = positions[(int)indices[index + 2]];
                // The cross product's length is twice the triangle's area. Dividing its X by 2 *
                // area gives the X component of the unit normal.
                var normalTimesTwoArea = Vector3.Cross(b - a, c - a);
                var area = normalTimesTwoArea.Length() / 2f;
                if (area <= 0)
                    continue;
                totalArea += area;
                // A face counts as sideways when the X component of its unit normal exceeds 0.3.
                if (MathF.Abs(normalTimesTwoArea.X) / (2f * area) > 0.3f)
                    darkArea += area;
            }
        }
        return allDark && totalArea > 0 && darkArea / totalArea >= 0.25;
    }

    /// <summary>The selected fixture's mount-status overlay inputs, null off scene or where it has no mount.</summary>
    internal OverlayTint? OverlayTintOf(int index)
    {
        if (TryGetRing(index) is not { } ring)
            return null;
        var (mount, rig, set) = ring;
        var overhang = mount.Kind == TrussMountKind.Overhang;
        var mountHeading = HeadingVector(mount.HeadingDegrees);
        var rigHeading = HeadingVector(rig.YawDegrees);
        var along = Vector3.TransformNormal(Vector3.UnitX, mount.Transform);
        var onSection = false;
        foreach (var block in set.Truss)
        {
            var sourceAxis = block.Axis;
            // The mount point is projected onto the block's axis and clamped to the block. The
            // mount lies on the block only if that clamped point is within 1 mm of it.
            var samePoint = Math.Clamp(Vector3.Dot(mount.Point - block.Start, sourceAxis), 0f, block.Length);
            if (Vector3.Distance(block.Start + sourceAxis * samePoint, mount.Point) >= 0.001f)
                continue;
            // The mount sits on a section only when its own X axis runs parallel or anti-parallel
            // to the block's axis.
            onSection |= MathF.Abs(Vector3.Dot(along, sourceAxis)) > 0.999f;
        }
        // Headings count as agreeing unless they point in more or less opposite directions; the
        // -0.001 lets a perpendicular pair pass.
        return new OverlayTint(overhang ? 2 : 1, overhang, Vector3.Dot(mountHeading, rigHeading) > -0.001f, onSection);
    }

    /// <summary>The set's mount a fixture hangs from, with its rig and the set — null off scene or where it has none.</summary>
    private (StageMount Mount, MovingHeadRig Rig, StageSet Set)? TryGetRing(int index)
    {
        var vm = _viewModel;
        if (vm?.Drawn is not ({ } scene, _) || (uint)index >= scene.Fixtures.Length
            || scene.Fixtures[index].Rig is not { } rig
            || vm.MountOf(index) is not { } fixtureMount
            || (rig.Standing && !fixtureMount.Upright))
            return null;
        StageMount? resolved = null;
        foreach (var model in scene.Set.Mounts)
            if (Vector3.Distance(model.Point, fixtureMount.Point) < 0.001f)
            {
                // The first set mount within 1 mm is kept unless a later one there also matches
                // the heading and kind, which then wins.
                if (!resolved.HasValue || (model.HeadingDegrees == fixtureMount.HeadingDegrees && model.Kind == fixtureMount.Kind))
                    resolved = model;
            }
        return resolved is { } mount ? (mount, rig, scene.Set) : null;
    }

    /// <summary>Where a fixture's mount hangs it, in world space — null where it has no mount.</summary>
    internal Vector3? HangOf(int index)
    {
        if (TryGetRing(index) is not { } ring)
            return null;
        return Vector3.Transform(ring.Set.Models.Truss.HangFor(ring.Mount.Kind), ring.Mount.Transform);
    }

    /// <summary>The beam's tilt within its yoke, in degrees. Null off scene or where the yoke has no inverse.</summary>
    internal float? BeamTiltOf(int index)
    {
        if (_viewModel?.Drawn is not ({ } scene, _) || (uint)index >= scene.Fixtures.Length)
            return null;
        var pose = scene.Fixtures[index].Pose;
        if (!Matrix4x4.Invert(pose.Yoke, out var toYoke))
            return null;
        var beam = Vector3.TransformNormal(pose.BeamDirection, toYoke);
        // The beam is measured in the yoke's own frame. Straight down, along -Y, gives 0 degrees;
        // toward +Z the angle is positive.
        return MathF.Atan2(beam.Z, -beam.Y) * 180f / MathF.PI;
    }

    /// <summary>Whether the fixture's bracket is tilted. False off scene.</summary>
    internal bool HasBracketTilt(int index)
    {
        if (_viewModel?.Drawn is not ({ } scene, _) || (uint)index >= scene.Fixtures.Length)
            return false;
        return scene.Fixtures[index].Rig.BracketTiltDegrees != 0f;
    }

    /// <summary>Where a fixture has landed, how it mounts there, and the handle of the block it landed on if one is
    /// shown. Null where the fixture has no landing.</summary>
    internal (Vector3 Position, BlockMountKind Mount, VisualiserBlockHandle? Handle)? LandingAt(int index)
    {
        var vm = _viewModel;
        if (vm is null || (uint)index >= (uint)vm.FixtureIds.Length || vm.LandingOf(vm.FixtureIds[index]) is not { } landing)
            return null;
        VisualiserBlockHandle? handle = null;
        foreach (var candidate in _blockHandles)
            if (landing.Block is { } block && BlockIdAt(vm.Blocks, candidate.Kind, candidate.Index) == block)
            {
                handle = candidate;
                break;
            }
        return (landing.Position, landing.Mount, handle);
    }
}
