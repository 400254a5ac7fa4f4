using System.Numerics;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Gpu;
using RALBENOR.Rendering.Stage.Profiles;
using RALBENOR.Rendering.Stage.Visualiser;
using RALBENOR.Visualiser.Pipeline;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Rendering;
using Avalonia.VisualTree;

namespace RALBENOR.Visualiser;

/// <summary>
/// The visualiser control: the rendered stage, with screen-space lookups
/// of its blocks and fixtures for hit tests, handles and automation.
/// </summary>
public sealed partial class VisualiserView : Control, ICustomHitTest, RALBENOR.Visualiser.Pipeline.IVisualiserScreen, IDragSurface, IRendererDrawn, IMeasuresSteadiness
{
    /// <summary>
    /// Whether the block at a hit kind and index is selected in the block
    /// editor.
    /// </summary>
    internal bool VisualiserSelectedOf(StageHitKind kind, int index)
    {
        // Reading the field once lets the null check and the uses that follow work on the same
        // view model.
        VisualiserViewModel? model = _viewModel;
        return model != null
            && BlockIdOf(model.Blocks, kind, index) is { } id
            && model.BlockEditor.IsSelected(new BlockSelection(KindOf(kind), id));
    }

    /// <summary>
    /// The stable id of a hit target in a scene's set (the hit indexes
    /// into the set's block lists, which match the scene's by index).
    /// </summary>
    private static Guid? BlockIdOf(BlockSet set, StageHitKind kind, int index)
    {
        // An index outside a list gives null rather than throwing. The index has to fall within
        // the set's id lists, not only the scene's lists.
        return kind switch
        {
            StageHitKind.Truss when index >= 0 && index < set.TrussIds.Length => set.TrussIds[index],
            StageHitKind.Deck when index >= 0 && index < set.DeckIds.Length => set.DeckIds[index],
            StageHitKind.Floor when index >= 0 && index < set.FloorIds.Length => set.FloorIds[index],
            _ => null,
        };
    }

    /// <summary>
    /// The on-screen box of a block's ring in the drawn scene, in control
    /// pixels (empty when it has no ring or is off camera).
    /// </summary>
    internal Rect BlockBoundsOf(StageHitKind kind, int index)
    {
        if (_viewModel?.Drawn is not (StageScene scene, OrbitCamera camera))
        {
            return default;
        }
        Vector3[]? corners = CornersOf(scene.Set, kind, index);
        return corners == null ? default : DrawnBounds(corners, camera);
    }

    /// <summary>
    /// The corners' box as a control rectangle (empty when no corner
    /// projects or the box lies off the control): the screen extent of them
    /// all, clipped to the control.
    /// </summary>
    private Rect DrawnBounds(Vector3[] corners, ICamera camera)
    {
        double xMin = double.MaxValue, yMin = double.MaxValue, xMax = double.MinValue, yMax = double.MinValue;
        foreach (Vector3 corner in corners)
        {
            if (!StageGeometry.TryProject(camera, Fov, corner, out Vector2 ndc))
            {
                continue;
            }
            Point screen = Screen(ndc);
            xMin = Math.Min(xMin, screen.X);
            yMin = Math.Min(yMin, screen.Y);
            xMax = Math.Max(xMax, screen.X);
            yMax = Math.Max(yMax, screen.Y);
        }
        // This holds only when no corner projected, because the extents keep their starting
        // values. A box with some corners behind the camera is built from the corners that did
        // project.
        if (xMin > xMax)
        {
            return default;
        }
        double left = Math.Max(xMin, 0);
        double top = Math.Max(yMin, 0);
        double right = Math.Min(xMax, Bounds.Width);
        double bottom = Math.Min(yMax, Bounds.Height);
        // Clipping a box that lies wholly off the control leaves left > right or top > bottom.
        // That case is reported as empty, not as a negative rectangle.
        return left <= right && top <= bottom ? new Rect(new Point(left, top), new Point(right, bottom)) : default;
    }

    /// <summary>
    /// A block's ring corners, as the renderer's box would cover the ring
    /// — a cube round each end of a truss, a deck's box down to its height,
    /// a floor's flat footprint. Null for an unknown kind or an index out
    /// of range.
    /// </summary>
    private static Vector3[]? CornersOf(StageSet set, StageHitKind kind, int index)
    {
        return kind switch
        {
            StageHitKind.Truss when index >= 0 && index < set.Truss.Length => CornersOf(set.Truss[index], set.Models.Truss.CrossHalfSize),
            StageHitKind.Deck when index >= 0 && index < set.Decks.Length => CornersOf(set.Decks[index]),
            StageHitKind.Floor when index >= 0 && index < set.Floors.Length => CornersOf(set.Floors[index]),
            _ => null,
        };
    }

    /// <summary>
    /// A ghost's ring corners, as the renderer's cube would cover it — the
    /// same per-kind shapes as a block's ring, from the ghost's own dressed
    /// fields.
    /// </summary>
    private static Vector3[] CornersOf(StageSet set, GhostBlock ghost)
    {
        return ghost.Kind switch
        {
            StageHitKind.Truss => CornersOf(ghost.Truss, set.Models.Truss.CrossHalfSize),
            StageHitKind.Deck => CornersOf(ghost.Deck),
            _ => CornersOf(ghost.Floor),
        };
    }

    /// <summary>Every corner of a truss's ring — an axis-aligned cube of the
    /// cross half-size round each of its two ends.</summary>
    private static Vector3[] CornersOf(TrussBlock truss, float half)
    {
        Vector3[] corners = new Vector3[16];
        for (int corner = 0; corner < 16; corner++)
        {
            // Bit 3 picks the end (start for 0, end for 1), bit 2 the X sign, bit 0 the Y sign and
            // bit 1 the Z sign. Corners 0 to 7 are the cube round the start and 8 to 15 the cube
            // round the end. For example, corner 13 (binary 1101) is End + (half, half, -half).
            // The cubes stay axis-aligned whatever the truss's direction.
            corners[corner] = ((corner & 8) == 0 ? truss.Start : truss.End)
                + new Vector3(
                    (corner & 4) == 0 ? -half : half,
                    (corner & 1) == 0 ? -half : half,
                    (corner & 2) == 0 ? -half : half);
        }
        return corners;
    }

    /// <summary>A deck's ring corners — its footprint, from its surface down
    /// by its drawn height.</summary>
    private static Vector3[] CornersOf(DeckBlock deck)
    {
        // The deck's surface is at frame Y 0. Its box runs down from there by the drawn height.
        return CornersOf(deck.Frame, deck.DrawnSize, -deck.DrawnHeight, 0f);
    }

    /// <summary>A floor's ring corners — its flat disc at its surface.</summary>
    private static Vector3[] CornersOf(FloorBlock floor)
    {
        return CornersOf(floor.Frame, floor.DrawnSize, 0f, 0f);
    }

    /// <summary>A flat block's corners in its frame: X from bit 0, Z from
    /// bit 1 and Y from bit 2 of the corner number — the low height for the
    /// bottom four, the high one for the top four.</summary>
    private static Vector3[] CornersOf(Matrix4x4 frame, Vector2 size, float lowY, float highY)
    {
        Vector3[] corners = new Vector3[8];
        for (int corner = 0; corner < 8; corner++)
        {
            // Corner 5 (binary 101) is (+X/2, highY, -Y/2) in the frame. The frame's Y is up from
            // the block's surface, so lowY and highY are heights relative to that surface.
            corners[corner] = Vector3.Transform(new Vector3(
                    (corner & 1) == 0 ? -size.X / 2 : size.X / 2,
                    (corner & 4) == 0 ? lowY : highY,
                    (corner & 2) == 0 ? -size.Y / 2 : size.Y / 2),
                frame);
        }
        return corners;
    }

    /// <summary>
    /// A block's invitation point in control pixels — where the click (or
    /// a drag grab) lands. Null off camera.
    /// </summary>
    internal Point? GhostScreenOf(StageHitKind kind, int index)
    {
        if (_viewModel?.Drawn is not (StageScene scene, OrbitCamera camera))
        {
            return null;
        }
        Rect control = new(Bounds.Size);
        // The first invitation point that passes every check wins. The order of InvitationPointsOf
        // therefore sets which point is preferred.
        foreach (Vector3 point in InvitationPointsOf(scene.Set, kind, index))
        {
            if (StageGeometry.TryProject(camera, Fov, point, out Vector2 ndc))
            {
                Point screen = Screen(ndc);
                // inside the control, not hidden in the stage, and not
                // covered by another control
                if (control.Contains(screen) && IsUnoccludedAt(screen, kind, index) && IsControlHitAt(screen))
                {
                    return screen;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Whether a screen point stands where this control is the on-screen
    /// topmost thing and not over the click: a popup (a model picker, its
    /// badge) sits above the whole control, and an overlay drawn on top of
    /// the canvas (a selection scrim, a dialog) covers it in pixels — a hole
    /// has to have what occludes it reported, or pressing anywhere on the
    /// picture lands on it and is lost silently.
    /// </summary>
    private bool IsControlHitAt(Point screenPoint)
    {
        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        // With no top level, or with a point that cannot be translated to it, the point counts as
        // exposed. It is not rejected.
        if (topLevel == null)
        {
            return true;
        }
        Point? root = this.TranslatePoint(screenPoint, topLevel);
        if (root is not { } rootPoint)
        {
            return true;
        }
        // the deepest control there is, and whether it is this one or inside it
        Visual? hit = topLevel.InputHitTest(rootPoint) as Visual;
        // A hit on a child drawn inside this control still counts as this control.
        return hit == null || hit == this || hit.FindAncestorOfType<VisualiserView>() == this;
    }

    /// <summary>
    /// A point on a block in control pixels: along a truss at a fraction of
    /// its length, or on a deck or floor at fractions of its depth and
    /// width. Null off camera.
    /// </summary>
    /// <param name="along">The fraction along a truss, or across a deck's
    /// or floor's depth.</param>
    /// <param name="across">The fraction across a deck's or floor's
    /// width.</param>
    internal Point? TrussGripScreenOf(StageHitKind kind, int index, double along, double across = 0.5)
    {
        if (_viewModel?.Drawn is not (StageScene scene, OrbitCamera camera))
        {
            return null;
        }
        if (TryEdgeWorldPoint(scene.Set, kind, index, (float)along, (float)across) is not { } world
            || !StageGeometry.TryProject(camera, Fov, world, out Vector2 ndc))
        {
            return null;
        }
        return Screen(ndc);
    }

    /// <summary>
    /// The world point a fraction of the way from a truss's start to its
    /// end, or on a deck or floor's surface at fractions of its depth and
    /// width (0.5 on the centre, 0 or 1 on an edge line).
    /// </summary>
    private static Vector3? TryEdgeWorldPoint(StageSet scene, StageHitKind kind, int index, float along, float across)
    {
        switch (kind)
        {
            case StageHitKind.Truss
                when index >= 0 && index < scene.Truss.Length:
            {
                TrussBlock truss = scene.Truss[index];
                // Vector3.Lerp does not clamp, so fractions outside 0 to 1 fall beyond the ends.
                return Vector3.Lerp(truss.Start, truss.End, along);
            }
            case StageHitKind.Deck
                when index >= 0 && index < scene.Decks.Length:
            {
                DeckBlock deck = scene.Decks[index];
                // "along" runs along the frame's Z (depth) and "across" along its X (width). For
                // example, across = 0 on a deck 4 wide gives x = -2, which is the edge line. The
                // point lies on the surface, at frame Y 0.
                return Vector3.Transform(new Vector3((across - 0.5f) * deck.DrawnSize.X, 0, (along - 0.5f) * deck.DrawnSize.Y), deck.Frame);
            }
            case StageHitKind.Floor
                when index >= 0 && index < scene.Floors.Length:
            {
                FloorBlock floor = scene.Floors[index];
                return Vector3.Transform(new Vector3((across - 0.5f) * floor.DrawnSize.X, 0, (along - 0.5f) * floor.DrawnSize.Y), floor.Frame);
            }
            default:
                return null;
        }
    }

    /// <summary>The end's details, read at the fixture's current pose in the
    /// drawn scene: its mount (null off a block) and the standing variant's.</summary>
    internal EndDetails? FixtureEndDetails(int endIndex)
    {
        VisualiserViewModel? model = _viewModel;
        if (model?.Drawn is not (StageScene scene, _) || endIndex < 0 || endIndex >= scene.Fixtures.Length)
        {
            return null;
        }
        StageFixture fixture = scene.Fixtures[endIndex];
        MovingHeadRig rig = fixture.Rig;
        StageSet blocks = scene.Set;
        BlockMount? mount = model.MountOf(endIndex);
        // A standing fixture whose stand mount is missing or not upright skips the truss reading
        // entirely.
        if (rig.Standing && model.StandMountOf(endIndex) is not { Upright: true })
        {
            // a standing fixture reads only the deck it stands on
            return mount is { Kind: BlockMountKind.Deck } deckMount
                && deckMount.Index >= 0 && deckMount.Index < blocks.Decks.Length
                ? new EndDetails(StageHitKind.Deck, deckMount.Index, null, true, 0)
                : new EndDetails(null, -1, null, true, 0);
        }
        if (mount is not { Kind: BlockMountKind.Truss } trussMount
            || trussMount.Index < 0 || trussMount.Index >= blocks.Truss.Length
            || model.StandMountOf(endIndex) is not { } standMount)
        {
            return new EndDetails(null, -1, null, false, 0);
        }
        TrussBlock truss = blocks.Truss[trussMount.Index];
        // Travel is the stand point's offset from the truss start, measured along the axis. The
        // next check rejects a point that does not lie on the truss line.
        float travel = Vector3.Dot(standMount.Point - truss.Start, truss.Axis);
        // The stand point must be within 0.001 world units of the truss line. Otherwise the
        // fixture is reported as not mounted, with no travel or angle.
        if (Vector3.Distance(truss.PointAt(travel), standMount.Point) >= 0.001f)
        {
            return new EndDetails(null, -1, null, false, 0);
        }
        // the angle between the yaw's reference direction and the truss's
        // level axis
        (float sin, float cos) = MathF.SinCos(rig.YawDegrees * MathF.PI / 180f);
        Vector3 reference = new(cos, 0, -sin);
        Vector3 flat = truss.Axis with { Y = 0 };
        // A vertical truss has no level direction, so X stands in for it. This keeps Normalize
        // from dividing by zero.
        flat = flat.LengthSquared() > 1e-12f ? Vector3.Normalize(flat) : Vector3.UnitX;
        // Rounding can push the dot product a little past ±1, and Acos would then return NaN. The
        // result lies in 0 to 180 degrees and does not say which side the truss is on. For
        // example, yaw 90 with a truss along +Z gives a dot of -1, so the angle is 180.
        float angle = MathF.Acos(Math.Clamp(Vector3.Dot(reference, flat), -1f, 1f)) * 180f / MathF.PI;
        return new EndDetails(StageHitKind.Truss, trussMount.Index, travel, false, angle);
    }

    /// <summary>
    /// The block handle held for a hit kind and index, or null when there
    /// is none.
    /// </summary>
    internal VisualiserBlockHandle? HandleOf(StageHitKind kind, int index)
    {
        foreach (VisualiserBlockHandle handle in _blockHandles)
        {
            if (handle.Kind == kind && handle.Index == index)
            {
                return handle;
            }
        }
        return null;
    }

    /// <summary>
    /// A click on a block, handed to the block editor: a plain click
    /// selects it alone, with the primary modifier or Shift it toggles.
    /// </summary>
    internal void ClickBlock(StageHitKind kind, int index, KeyModifiers modifiers = KeyModifiers.None)
        => _viewModel?.BlockEditor.Click(kind, index, IsToggleGesture(modifiers) ? SelectGesture.Toggle : SelectGesture.Single);

    /// <summary>
    /// Either the platform's primary modifier or Shift makes a click toggle the selection instead
    /// of replacing it.
    /// </summary>
    private static bool IsToggleGesture(KeyModifiers modifiers)
        => PlatformShortcuts.HasPrimary(modifiers) || modifiers.HasFlag(KeyModifiers.Shift);

    /// <summary>The fixture's body+yoke box on screen — the frame point's
    /// refine box, projected like an object's body (DrawnScreenBounds).</summary>
    internal Rect FramePointScreenBoundsOf(int fixture)
    {
        if (_viewModel?.Drawn is not (StageScene scene, OrbitCamera camera) || fixture < 0 || fixture >= scene.Fixtures.Length)
        {
            return default;
        }
        if (StageGeometry.TryDrawnScreenBounds(scene.Fixtures[fixture], camera, Fov, out (Vector2 Min, Vector2 Max) box))
        {
            // NDC Y points up and screen Y points down. So the NDC maximum Y gives the top-left
            // corner and the minimum Y the bottom-right.
            return new Rect(Screen(new Vector2(box.Min.X, box.Max.Y)), Screen(new Vector2(box.Max.X, box.Min.Y)));
        }
        return default;
    }

    /// <summary>The fixture head's origin on screen.</summary>
    internal Point? FrameDonorOrigin(int fixture)
    {
        if (_viewModel?.Drawn is not (StageScene scene, OrbitCamera camera) || fixture < 0 || fixture >= scene.Fixtures.Length)
        {
            return null;
        }
        Matrix4x4 head = scene.Fixtures[fixture].Pose.Head;
        // In System.Numerics, M41 to M43 is the translation row, so this is the head's world
        // origin.
        return Screen(StageGeometry.Project(camera, Fov, new Vector3(head.M41, head.M42, head.M43)));
    }

    /// <summary>A fixture's mount position on the floor plan for the
    /// frame-angle tool: a stood mount's point, else the rig's hang point,
    /// and whether the rig stands there. Null off a drawn scene or a bad
    /// index.</summary>
    internal (float X, float Z, bool Standing)? FrameMountOf(int endIndex)
    {
        if (_viewModel?.Drawn is not (StageScene scene, _) || endIndex < 0 || endIndex >= scene.Fixtures.Length)
        {
            return null;
        }
        MovingHeadRig rig = scene.Fixtures[endIndex].Rig;
        if (MountedStandOf(endIndex) is { } stand)
        {
            return (stand.Item1.Point.X, stand.Item1.Point.Z, false);
        }
        return (rig.HangPoint.X, rig.HangPoint.Z, rig.Standing);
    }

    /// <summary>The fixture's hang frame as the view model reads it. Null
    /// off a drawn scene or a bad index.</summary>
    internal (Vector3, BlockMount?, Vector3)? HangFrameOf(int endIndex)
    {
        if (_viewModel?.Drawn is not (StageScene scene, _) || endIndex < 0 || endIndex >= scene.Fixtures.Length)
        {
            return null;
        }
        return _viewModel.HangFrameOf(endIndex);
    }

    /// <summary>The fixture's aim as the view model reads it. Null off a
    /// drawn scene or a bad index.</summary>
    internal Vector3? AimOf(int endIndex)
    {
        if (_viewModel?.Drawn is not (StageScene scene, _) || endIndex < 0 || endIndex >= scene.Fixtures.Length)
        {
            return null;
        }
        return _viewModel.AimOf(endIndex);
    }

    /// <summary>The fixture's lens on screen, in control pixels.</summary>
    internal Point? LensScreenOf(int endIndex)
    {
        if (_viewModel?.Drawn is not (StageScene scene, OrbitCamera camera) || endIndex < 0 || endIndex >= scene.Fixtures.Length)
        {
            return null;
        }
        return Screen(StageGeometry.Project(camera, Fov, scene.Fixtures[endIndex].Pose.LensPosition));
    }

    /// <summary>
    /// The stage floor's box on screen, in control pixels; null when it is
    /// off camera.
    /// </summary>
    internal Rect? FloorScreenBounds()
    {
        if (_viewModel?.Drawn is not (StageScene scene, OrbitCamera camera)
            || !StageGeometry.TryFloorScreenBounds(scene.Set.FloorHalfSize, camera, Fov, out (Vector2 Min, Vector2 Max) box))
        {
            return null;
        }
        // Same Y flip as for a fixture's box: NDC maximum Y becomes the screen top.
        return new Rect(Screen(new Vector2(box.Min.X, box.Max.Y)), Screen(new Vector2(box.Max.X, box.Min.Y)));
    }

    /// <summary>Whether the floor is on screen and the camera looks at it
    /// front on.</summary>
    internal bool IsFloorFrontOn()
    {
        // A floor that does not project counts as not front on, before the camera's angle is
        // checked.
        if (_viewModel?.Drawn is not (StageScene _, OrbitCamera camera) || !FloorScreenBounds().HasValue)
        {
            return false;
        }
        return StageGeometry.LooksFrontOn(camera, Fov, Bounds.Width, Bounds.Height, 1d);
    }

    /// <summary>The fixture's body box on screen when it has an area and
    /// reaches the control; null otherwise.</summary>
    internal Rect? VisibleFixtureBoundsOf(int fixture)
    {
        Rect bounds = FramePointScreenBoundsOf(fixture);
        // A zero-area box, or one wholly outside the control, counts as not visible.
        if (bounds.Width <= 0 || bounds.Height <= 0 || !bounds.Intersects(new Rect(Bounds.Size)))
        {
            return null;
        }
        return bounds;
    }

    /// <summary>The kind of the fixture's model, if a view model is attached.</summary>
    internal FixtureKind? ModelKindOf(int endIndex)
        => _viewModel?.ModelKindOf(endIndex);

    /// <summary>Whether the fixture is drawn as its standing variant.</summary>
    internal bool IsDrawnStandingVariant(int endIndex)
        => _viewModel?.IsDrawnStandingVariant(endIndex) ?? false;

    /// <summary>
    /// The beam's width across its axis at the gauge distance, in control
    /// pixels. Null off camera or when the rim never reaches the control.
    /// </summary>
    internal double? BeamScreenWidthOf(int endIndex)
    {
        if (_viewModel?.Drawn is not (StageScene scene, OrbitCamera camera) || endIndex < 0 || endIndex >= scene.Fixtures.Length)
        {
            return null;
        }
        StageFixture fixture = scene.Fixtures[endIndex];
        if (!StageRenderer.TryBeamRadius(ref fixture, scene.Look, BeamWidthDistance, out float radius))
        {
            return null;
        }
        Vector3 beam = fixture.Pose.BeamDirection;
        // the rim of the beam at the gauge, perpendicular both to the beam
        // and to the line towards the camera
        Vector3 lens = fixture.Pose.LensPosition + beam * BeamWidthDistance;
        Vector3 across = Vector3.Cross(beam, camera.Position - lens);
        // When the camera sits on the beam's rim line, the cross product vanishes. A fallback axis
        // is then used. UnitY is avoided when the beam is within about 25 degrees of vertical,
        // because the cross product would be near zero there too.
        if (across.LengthSquared() < 1e-12f)
        {
            across = Vector3.Cross(beam, Math.Abs(beam.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX);
        }
        // The two rim points lie one radius either side of the gauge point. The projected gap
        // between them is therefore the beam's full width on screen.
        across = Vector3.Normalize(across) * radius;
        if (!StageGeometry.TryProject(camera, Fov, lens - across, out Vector2 first)
            || !StageGeometry.TryProject(camera, Fov, lens + across, out Vector2 second))
        {
            return null;
        }
        Point a = Screen(first);
        Point b = Screen(second);
        // the clip rejects a line that never reaches the control
        return OnScreen(a, b) ? Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)) : null;
    }

    /// <summary>
    /// Whether a line between two screen points reaches the control's
    /// rectangle: a Liang-Barsky clip that rejects the line parallel to an
    /// edge outside it as well as the far-off points whose segment happens
    /// to cross the rectangle corner to corner.
    /// </summary>
    private bool OnScreen(Point a, Point b)
    {
        double low = 0, high = 1;
        double dx = b.X - a.X, dy = b.Y - a.Y;
        (double Step, double Distance)[] edges =
        [
            (-dx, a.X), (dx, Bounds.Width - a.X), (-dy, a.Y), (dy, Bounds.Height - a.Y),
        ];
        foreach ((double step, double distance) in edges)
        {
            // A line parallel to an edge is outside whenever its distance to that edge is
            // negative, whatever t is.
            if (step == 0)
            {
                if (distance < 0)
                {
                    return false;
                }
                continue;
            }
            // Each edge gives the parameter t at which the line a + t(b - a) meets it. A negative
            // step means the line enters across that edge, which raises low. A positive step means
            // it leaves, which lowers high. For example, a = (-10, 5) and b = (10, 5) on a control
            // 4 wide give low 0.5 and high 0.7, so the line reaches the control.
            double entry = distance / step;
            if (step < 0)
            {
                low = Math.Max(low, entry);
            }
            else
            {
                high = Math.Min(high, entry);
            }
            // Once the entry passes the exit, no part of the 0 to 1 segment lies inside the
            // rectangle.
            if (low > high)
            {
                return false;
            }
        }
        return true;
    }
}
