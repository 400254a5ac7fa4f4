/*
 * Handles dragging fixtures across the stage view, along with the view's shape, zoom and pan.
 * BeginFixtureMove records each dragged fixture's starting placement, hang point, angles and
 * obstacle bodies in a FixtureMove. On each pointer move, MoveTo (or MoveMeasuredSpotTo while a
 * measured spot is carried) updates the drag's Delta, and UpdateFixtureDrag lands each fixture
 * through LandFixture. A fixture that would overlap another body is slid along its truss or the
 * flattened camera right until clear. LandingOf and DroppedPlacement report what a drop would
 * save, and CancelMove discards the drag. SetViewShape, Zoom and the pan methods keep the saved
 * and fitted cameras in step with the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Visualiser;
using ReactiveUI;

namespace RALBENOR.Visualiser
{
    public sealed partial class VisualiserViewModel : ReactiveObject, IVisualiserAim, IShowSessionParticipant, IDisposable, IVisualiserPlacing, IVisualiserPicks
    {
        #region Moving fixtures

        /// <summary>
        /// Sets up a fixture drag: the placements, hang points and angles of the dragged fixtures
        /// as they stood when the pointer went down, and the bodies the drop must stay clear of.
        /// </summary>
        private FixtureMove BeginFixtureMove(StageScene scene, OrbitCamera camera, VisualiserViewpoint viewpoint, int[] indices, int grabbed, Vector3 grabPoint, Vector3 anchor, Vector2 pointerNdc, int[] ignored)
        {
            // These arrays are indexed by position in indices, not by fixture number, and every
            // later method reads them with the same position.
            var placements = new RigPlacement[indices.Length];
            var starts = new Vector3[indices.Length];
            var yaws = new float[indices.Length];
            var tilts = new float[indices.Length];
            var turns = new float[indices.Length];
            var lengths = new float?[indices.Length];
            var beams = new float?[indices.Length];
            var heads = new Vector3[indices.Length];
            var heights = new float[indices.Length];
            var hangOffsets = new Vector3[indices.Length];
            // Stays infinite when every dragged fixture is a strip, and the drag then gets no
            // floor.
            var lowest = float.PositiveInfinity;
            for (var i = 0; i < indices.Length; i++)
            {
                var fixture = indices[i];
                // Strips never count toward the lowest bottom, so they do not set the drag's
                // floor.
                if (!IsStrip(fixture))
                    lowest = MathF.Min(lowest, BottomOf(scene.Fixtures[fixture]));
                placements[i] = renderPlacements[fixture];
                starts[i] = hangPoints[fixture].Point;
                // A hanging fixture's height is the drop from its hang point to its bottom, held
                // at zero or more; with the hang point at Y 6 and the bottom at 5.2 it is 0.8.
                heights[i] = placements[i].Standing ? 0f : MathF.Max(starts[i].Y - BottomOf(scene.Fixtures[fixture]), 0f);
                // The gap between the placement's hang point plus the yaw-rotated mount point and
                // the live hang point; LandFixture adds it back on free drops. The yaw is turned
                // into radians, so 90 becomes π/2.
                hangOffsets[i] = placements[i].Standing
                    ? Vector3.Zero
                    : placements[i].HangPoint + Vector3.TransformNormal(fixtureSpecs[fixture].MountPoint, Matrix4x4.CreateRotationY(placements[i].YawDegrees * MathF.PI / 180f)) - starts[i];
                // Without a saved placement a strip takes its default one, while any other fixture
                // gets null, which gives zero angles and no length or beam.
                var placement = layouts.Saved.PlacementOf(fixtureIds[fixture]) ?? (IsStrip(fixture) ? DefaultStripPlacement(fixture) : null);
                yaws[i] = placement?.RotationDegrees ?? 0f;
                tilts[i] = placement?.TiltDegrees ?? 0f;
                turns[i] = placement?.TurnDegrees ?? 0f;
                lengths[i] = placement?.LengthMetres;
                beams[i] = placement?.BeamDegrees;
                // The head's position is read from the translation row of its pose matrix.
                var head = scene.Fixtures[fixture].Pose.Head;
                heads[i] = new Vector3(head.M41, head.M42, head.M43);
            }
            // Dragged and ignored fixtures are left out of the obstacles; the hash set is built
            // only when something is ignored.
            var obstacles = ignored.Length == 0
                ? BodiesExcept(indices)
                : BodiesExcept(indices.Concat(ignored).ToHashSet());
            // Obstacles and BaseObstacles start as the same array, and MoveMeasuredSpotTo later
            // replaces only Obstacles.
            var move = new FixtureMove(indices, grabbed, placements, starts, yaws, camera, viewpoint, grabPoint, anchor)
            {
                Snaps = new SnapResult[indices.Length],
                Landings = new StripLanding[indices.Length],
                Obstacles = obstacles,
                BaseObstacles = obstacles,
                Tilts = tilts,
                Turns = turns,
                Lengths = lengths,
                Beams = beams,
                Heads = heads,
                Heights = heights,
                HangOffsets = hangOffsets,
                Anchor = anchor,
            };
            // An infinite lowest becomes null, so a strip-only drag has no floor limit.
            float? floor = float.IsFinite(lowest) ? lowest : null;
            move.Drag = new ViewDrag(camera, aspect, viewpoint, grabPoint, pointerNdc, floor);
            return move;
        }

        public void MoveTo(Vector2 pointerNdc, bool shift = false)
        {
            // While a measured spot is being carried, it takes over the pointer, and the plain
            // fixture path below is skipped.
            if (movingSpot is { } movingMeasurement)
            {
                MoveMeasuredSpotTo(pointerNdc, shift);
                return;
            }
            // Without both an active move and a selected fixture, the pointer is ignored.
            if (fixtureMove is not { } drag || selectedFixtureId is null) return;
            drag.Drag.MoveTo(pointerNdc, shift);
            // The delta is copied first because UpdateFixtureDrag reads drag.Delta, not the view
            // drag.
            drag.Delta = drag.Drag.Delta;
            UpdateFixtureDrag();
            NotifyDragChanged();
            RequestRender(true);
        }

        /// <summary>
        /// Where <paramref name="fixtureId"/> would land if the drag ended now, with the mount
        /// kind and the truss or deck it lands on; null off a drag.
        /// </summary>
        public FixtureLanding? LandingOf(Guid fixtureId)
        {
            if (fixtureMove is not { } drag) return null;
            // A linear search over the dragged fixtures; an id that is not being dragged falls
            // through to null.
            for (var p = 0; p < drag.Indices.Length; p++)
            {
                if (fixtureIds[drag.Indices[p]] != fixtureId) continue;
                var snap = drag.Snaps[p];
                // The unsigned cast rejects the -1 index of floor and free mounts, and any stale
                // index past the block ids, so those give no block.
                Guid? onBlock = snap.Mount.Kind switch
                {
                    BlockMountKind.Truss when (uint)snap.Mount.Index < (uint)blocks.TrussIds.Length => blocks.TrussIds[snap.Mount.Index],
                    BlockMountKind.Deck when (uint)snap.Mount.Index < (uint)blocks.DeckIds.Length => blocks.DeckIds[snap.Mount.Index],
                    _ => null,
                };
                return new FixtureLanding(DroppedPlacement(drag, p).Position, snap.Mount.Kind, onBlock);
            }
            return null;
        }

        /// <summary>
        /// One frame of the fixture drag: lands every dragged fixture at its moved point, and where
        /// it would stand inside another body, slides it along its mount until it is clear.
        /// </summary>
        private void UpdateFixtureDrag()
        {
            if (fixtureMove is not { } drag) return;
            // Bodies of fixtures already landed this frame, so each fixture avoids the ones before
            // it; the first in indices keeps its spot and later ones give way.
            var placed = new List<Body>(drag.Indices.Length);
            for (var index = 0; index < drag.Indices.Length; index++)
            {
                var target = drag.StartPoints[index] + drag.Delta;
                LandFixture(drag, index, target);
                var body = BodyOf(drag, index);
                // The fixture is tested against the fixed obstacles and the ones already placed
                // this frame.
                if (Collides(body, drag.Obstacles, placed))
                {
                    var snap = drag.Snaps[index];
                    var landing = drag.Landings[index];
                    var onTruss = snap.Mount.Kind == BlockMountKind.Truss;
                    var axis = SlideAxis(drag, index);
                    // The exact clear shift is tried first and accepted only if the slid landing
                    // really is clear.
                    if (NearestClearShift(body, drag.Obstacles, placed, axis) is { } clear
                        && !CollidesWhenSlid(clear, drag, placed, index, target, onTruss, snap, landing, axis))
                    {
                        // The body is built again because the slide changed the landing.
                        placed.Add(BodyOf(drag, index));
                        continue;
                    }
                    // Fallback scan in 0.025 steps, alternating sides: +0.025, -0.025, +0.05,
                    // -0.05 and so on, up to MaxNudgeSteps; zero marks not found, since no shift
                    // already collides.
                    var found = 0f;
                    for (var step = 1; step <= MaxNudgeSteps && found == 0f; step++)
                    {
                        for (var sign = 1; sign >= -1 && found == 0f; sign -= 2)
                        {
                            if (!CollidesWhenSlid(sign * step * 0.025f, drag, placed, index, target, onTruss, snap, landing, axis))
                                found = sign * step * 0.025f;
                        }
                    }
                    // With no clear step, the landing is put back at zero shift and the fixture
                    // stays where it overlaps.
                    if (found == 0f)
                    {
                        CollidesWhenSlid(0f, drag, placed, index, target, onTruss, snap, landing, axis);
                    }
                    else
                    {
                        // The step before the clear one is known to be blocked; for found -0.075,
                        // blocked is -0.05, and seven halvings shrink the 0.025 gap to about
                        // 0.0002.
                        var blocked = found - MathF.CopySign(0.025f, found);
                        var clearAt = found;
                        for (var i = 0; i < 7; i++)
                        {
                            var middle = (blocked + clearAt) * 0.5f;
                            if (CollidesWhenSlid(middle, drag, placed, index, target, onTruss, snap, landing, axis))
                                blocked = middle;
                            else
                                clearAt = middle;
                        }
                        // Called again at clearAt because the loop's last call may have landed on
                        // a blocked middle; its result is not needed.
                        CollidesWhenSlid(clearAt, drag, placed, index, target, onTruss, snap, landing, axis);
                    }
                    // The body is refreshed so placed holds the slid fixture, not the colliding
                    // one.
                    body = BodyOf(drag, index);
                }
                // The body is added even when still colliding, so later fixtures keep clear of it.
                placed.Add(body);
            }
        }

        /// <summary>
        /// The smallest shift along <paramref name="axis"/> that leaves <paramref name="body"/>
        /// clear of every other body, or null when nothing blocks it or no edge is clear.
        /// </summary>
        private static float? NearestClearShift(Body body, Body[] obstacles, List<Body> placed, Vector3 axis)
        {
            // Each span is the range of shifts along the axis over which the body overlaps one
            // other body.
            var blocked = new List<(float, float)>();
            foreach (var other in obstacles.Concat(placed))
            {
                if (BodyBoxes.BlockedAlong(body, other, axis) is { } span)
                    blocked.Add(span);
            }
            if (blocked.Count == 0) return null;
            // No shift at all is a candidate when it falls outside every span.
            float? best = IsClearAt(0f, blocked) ? 0f : null;
            foreach (var (from, to) in blocked)
            {
                // Only span edges are tried; for spans (-0.3, 0.2) and (0.1, 0.5), the edges -0.3
                // and 0.5 are the ones that can be clear, and -0.3 wins by size.
                foreach (var edge in new[] { from, to })
                {
                    if (IsClearAt(edge, blocked) && (best is null || MathF.Abs(edge) < MathF.Abs(best.Value)))
                        best = edge;
                }
            }
            return best;
        }

        /// <summary>
        /// Slides a fixture's snap along its mount by <paramref name="shift"/>, held to the
        /// truss's length when it rides a truss; a strip's landing follows.
        /// </summary>
        private void SlideLanding(FixtureMove drag, int index, SnapResult snap, StripLanding landing, float shift)
        {
            var mount = snap.Mount;
            // Off a truss the slide runs along world X.
            var axis = Vector3.UnitX;
            var offset = mount.Offset + shift;
            if (mount.Kind == BlockMountKind.Truss && (uint)mount.Index < (uint)BlocksOf(drag).Truss.Length)
            {
                var truss = BlocksOf(drag).Truss[mount.Index];
                axis = truss.Axis;
                // On a truss the offset is held to the truss's span; 3.8 plus 0.5 on a 4-long
                // truss becomes 4, and an infinite length holds it at 0.
                offset = Math.Clamp(offset, 0f, float.IsFinite(truss.Length) ? truss.Length : 0f);
            }
            // The move is taken from the clamped offset, so the position shifts only as far as the
            // offset did, 0.2 in the example above.
            var moved = (offset - mount.Offset) * axis;
            drag.Snaps[index] = snap with { Mount = mount with { Offset = offset }, Position = snap.Position + moved };
            // A strip's landing takes the new mount and anchor so both stay in step with the snap.
            if (IsStrip(drag.Indices[index]))
                drag.Landings[index] = landing with { Mount = drag.Snaps[index].Mount, Anchor = landing.Anchor + moved };
        }

        /// <summary>Where a dragged fixture lands for the point <paramref name="target"/>.</summary>
        private void LandFixture(FixtureMove drag, int index, Vector3 target)
        {
            var fixture = drag.Indices[index];
            if (IsStrip(fixture))
            {
                // The target is projected to the screen and a ray is cast back through that point,
                // so the strip lands under what the pointer shows.
                var (origin, direction) = StageGeometry.ScreenRay(drag.Camera, aspect, StageGeometry.Project(drag.Camera, aspect, target));
                var landing = IsSnapOn
                    ? StripLanding.For(target, origin, direction, drag.Camera.Right, drag.Yaws[index], drag.Tilts[index], drag.Turns[index], BlocksOf(drag), stageSpec.Truss.CrossHalfSize, stageSpec.Deck.SkirtProud, VisualiserViewpoints.MovesOnTheFloorsPlane(drag.Viewpoint))
                    : StripLanding.Free(target, drag.Yaws[index], drag.Tilts[index], drag.Turns[index]);
                drag.Landings[index] = landing;
                // A snap is derived from the strip's landing so LandingOf, SlideAxis and
                // SlideLanding treat strips like other fixtures.
                drag.Snaps[index] = new SnapResult(landing.Mount, landing.Anchor, landing.YawDegrees);
                return;
            }
            // Lift is how far target sits beyond the unslid moved point; the head is moved by the
            // drag delta plus this lift.
            var lift = target - (drag.StartPoints[index] + drag.Delta);
            var start = drag.StartPlacements[index];
            // A drag along the view's third direction gets the default drop view, and no screen
            // plane.
            var view = ViewDrag.MovedAlongThirdDirection(drag.Viewpoint, drag.Delta)
                ? default
                : new DropView(DropPlaneNormal(drag), VisualiserViewpoints.MovesOnTheFloorsPlane(drag.Viewpoint));
            // A fixture that stands on a surface offers its spec's top as its contact height;
            // otherwise zero is used.
            var snap = IsSnapOn
                ? DropTarget.For(target, start.StandsOnSurface ? fixtureSpecs[fixture].Top : 0f, drag.Yaws[index], BlocksOf(drag), stageSpec.Truss.HangFor(fixtureSpecs[fixture].Mount), drag.Heads[index] + drag.Delta + lift, view, new DropFixture(drag.Heights[index], start.Standing, start.StandsOnSurface && !start.Floating))
                : new SnapResult(new BlockMount(drag.StartPlacements[index].Standing ? BlockMountKind.Floor : BlockMountKind.Free, -1, 0f, false), target, drag.Yaws[index]);
            // A truss mount is standing only when the fixture stood on a truss at the start.
            if (snap.Mount.Kind == BlockMountKind.Truss)
                snap = snap with { Mount = snap.Mount with { Standing = start.Standing && start.OnTruss } };
            // Free drops keep the gap between the hang point and the mount recorded at the start.
            drag.Snaps[index] = snap.Mount.Kind != BlockMountKind.Free
                ? snap
                : snap with { Position = snap.Position + drag.HangOffsets[index] };
        }

        /// <summary>The normal of the plane a drop is seen across, facing the camera.</summary>
        private static Vector3 DropPlaneNormal(FixtureMove drag)
        {
            // In perspective the camera's back direction is used as the plane normal.
            if (drag.Viewpoint == VisualiserViewpoint.Perspective)
                return -drag.Camera.Forward;
            var normal = ScreenPlaneDrag.PlaneNormal(drag.Viewpoint);
            // A fixed view's plane normal is flipped when it points away from the camera.
            return Vector3.Dot(drag.Camera.Forward, normal) > 0f ? -normal : normal;
        }

        /// <summary>
        /// The collision body comes from the rig the fixture would have if dropped now.
        /// </summary>
        private Body BodyOf(FixtureMove drag, int index)
            => BodyBoxes.Of(RigFor(drag.Indices[index], ResolvedPlacement(drag, index)));

        private RigPlacement ResolvedPlacement(FixtureMove drag, int index)
        {
            var fixture = drag.Indices[index];
            if (IsStrip(fixture))
                return ResolveStrip(fixture, DroppedPlacement(drag, index), BlocksOf(drag));
            // Non-strip fixtures are turned into a spot on the current blocks, then resolved
            // against the truss and fixture specs.
            return VisualiserStage.Resolve(LayoutBlocks.ToSpot(DroppedPlacement(drag, index), BlocksOf(drag)), BlocksOf(drag), stageSpec.Truss, fixtureSpecs[fixture]);
        }

        /// <summary>
        /// The direction a colliding fixture slides in: along its truss, or else the camera's
        /// right laid flat.
        /// </summary>
        private Vector3 SlideAxis(FixtureMove drag, int index)
        {
            var mount = drag.Snaps[index].Mount;
            if (mount.Kind == BlockMountKind.Truss && (uint)mount.Index < (uint)BlocksOf(drag).Truss.Length)
                return BlocksOf(drag).Truss[mount.Index].Axis;
            var across = drag.Camera.Right;
            // The camera's right is flattened so the slide stays level; if it points almost
            // straight up or down, world X is used.
            across.Y = 0f;
            return across.LengthSquared() > 1e-8f ? Vector3.Normalize(across) : Vector3.UnitX;
        }

        /// <summary>
        /// Returns at the first overlap, checking fixed obstacles before fixtures placed this
        /// frame.
        /// </summary>
        private static bool Collides(Body body, Body[] obstacles, List<Body> placed)
        {
            foreach (var other in obstacles)
            {
                if (BodyBoxes.Collide(body, other)) return true;
            }
            foreach (var other in placed)
            {
                if (BodyBoxes.Collide(body, other)) return true;
            }
            return false;
        }

        /// <summary>The pointer NDC where fixture <paramref name="fixtureIndex"/>'s head stands.</summary>
        private Vector2 HeadNdc(StageScene scene, OrbitCamera camera, int fixtureIndex)
        {
            // An index past the scene's fixtures maps to the centre of the screen.
            if ((uint)fixtureIndex >= (uint)scene.Fixtures.Length) return Vector2.Zero;
            var head = scene.Fixtures[fixtureIndex].Pose.Head;
            return StageGeometry.Project(camera, aspect, new Vector3(head.M41, head.M42, head.M43));
        }

        /// <summary>The placement a dragged fixture would be saved with if dropped now.</summary>
        private FixturePlacement DroppedPlacement(FixtureMove drag, int index)
        {
            var fixture = drag.Indices[index];
            // Strips are saved from their landing with their recorded length.
            if (IsStrip(fixture))
                return StripPlacement.ToPlacement(fixtureIds[fixture], drag.Landings[index], BlocksOf(drag), drag.Lengths[index], StripShapeOf(fixture), false);
            // Other fixtures take the length and beam they had when the drag began.
            return LayoutBlocks.ToPlacement(fixtureIds[fixture], drag.Snaps[index], BlocksOf(drag), drag.Tilts[index]) with
            {
                LengthMetres = drag.Lengths[index],
                BeamDegrees = drag.Beams[index],
            };
        }

        /// <summary>
        /// The unsigned cast makes negative and out-of-range indices read as not a strip.
        /// </summary>
        private bool IsStrip(int fixture)
            => (uint)fixture < (uint)stripFlags.Length && stripFlags[fixture];

        /// <summary>
        /// Blocks set by a measured spot drag take the place of the stage's own blocks.
        /// </summary>
        private BlockSet BlocksOf(FixtureMove drag)
            => drag.Blocks ?? blocks;

        /// <summary>
        /// Out-of-range indices, negatives included, read as not pinned.
        /// </summary>
        private bool IsPinned(int fixture)
            => (uint)fixture < (uint)pinnedFlags.Length && pinnedFlags[fixture];

        private MovingHeadRig RigFor(int fixture, RigPlacement placement)
        {
            // A strip's rig is built from its own model at the placement's length, with its
            // orientation.
            if (IsStrip(fixture))
                return new MovingHeadRig(placement.HangPoint, StripModel(fixture, placement.LengthMetres), placement.YawDegrees, false, 0f, placement.Orientation);
            return LayoutPlacement.RigFor(placement, fixtureModels[fixture]);
        }

        /// <summary>
        /// The length falls back to the spec's default, and to zero when the spec has none.
        /// </summary>
        private FixtureModel StripModel(int fixture, float? length)
            => StripModels.For(stripModelIndices[fixture], StripShapeOf(fixture), length ?? fixtureSpecs[fixture].DefaultLength.GetValueOrDefault());

        /// <summary>
        /// A strip's rig for a placement: its arranged spot when it has no placement of its own,
        /// lifted so that no part of it reaches below the floor.
        /// </summary>
        private RigPlacement ResolveStrip(int fixture, FixturePlacement? placement, BlockSet blockSet)
        {
            // Only a positive, finite saved length is used; anything else takes the spec's
            // default.
            float? length = placement?.LengthMetres is { } set && set > 0f && float.IsFinite(set)
                ? set
                : fixtureSpecs[fixture].DefaultLength;
            // A strip with no placement but an arranged spot is put at that spot's anchor, keeping
            // only its turn.
            var rig = placement is null && (uint)fixture < (uint)arrangedStrips.Length && arrangedStrips[fixture] is { } arranged
                ? new RigPlacement(arranged.Anchor, 0f, false, null, 0f, length, false, StripPlacement.Orientation(0f, 0f, arranged.TurnDegrees))
                : StripPlacement.Resolve(placement, blockSet, stripHomes[fixture], stageSpec.Truss.CrossHalfSize, length);
            var reach = StripPlacement.ReachBelow(StripModel(fixture, length), rig.Orientation ?? Quaternion.Identity);
            // When the strip reaches below the floor, it is raised so its lowest point sits at
            // zero; a hang Y of 0.1 with a reach of 0.3 becomes 0.3.
            if (rig.HangPoint.Y - reach < 0f)
            {
                var hang = rig.HangPoint;
                hang.Y = reach;
                return rig with { HangPoint = hang };
            }
            return rig;
        }

        /// <summary>Cancel a move without persisting anything.</summary>
        public void CancelMove()
        {
            // Does nothing unless a fixture move is active.
            if (fixtureMove is null) return;
            fixtureMove = null;
            movingSpot = null;
            dragBlocks = null;
            // The saved layout is shown again only when a fixture is selected, restoring the
            // fixtures moved during the drag.
            if (selectedFixtureId is not null)
                ShowLayout(layouts.Saved, null);
        }

        /// <summary>
        /// Moves a measured spot with the pointer: its rigs become obstacles at their moved place
        /// and the dragged fixtures are landed again against them.
        /// </summary>
        private void MoveMeasuredSpotTo(Vector2 pointerNdc, bool shift)
        {
            if (movingSpot is not { } spot || fixtureMove is not { } drag || selectedFixtureId is null) return;
            // A spot may carry its own view drag; otherwise it follows the fixture drag's.
            var viewDrag = spot.UsesOwnDrag ? spot.Drag : drag.Drag;
            var start = spot.Start;
            viewDrag.MoveTo(pointerNdc, shift);
            var delta = viewDrag.Delta;
            spot.MoveBy(delta);
            // The shift origin is kept from the first move that has a shift distance, and cleared
            // once there is none.
            spot.ShiftOrigin = viewDrag.ShiftDistance.HasValue ? spot.ShiftOrigin ?? start : null;
            var spotBlocks = SpotBlocks(spot);
            // Obstacles are rebuilt from BaseObstacles on every move, so the spot's rigs appear
            // once, at their latest place.
            var obstacles = new Body[drag.BaseObstacles.Length + spot.RigIndices.Length];
            drag.BaseObstacles.CopyTo(obstacles, 0);
            for (var i = 0; i < spot.RigIndices.Length; i++)
                obstacles[drag.BaseObstacles.Length + i] = BodyBoxes.Of(sceneRigs[spot.RigIndices[i]]);
            drag.Obstacles = obstacles;
            // The dragged fixtures land on the spot's blocks through BlocksOf.
            drag.Blocks = spotBlocks;
            drag.Delta = delta;
            UpdateFixtureDrag();
            dragBlocks = spotBlocks;
            NotifyDragChanged();
            RequestRender(true);
        }

        #endregion

        #region Projection

        /// <summary>
        /// The viewport's width-to-height ratio, as the window reports it.
        /// </summary>
        public float ViewAspect
        {
            get => aspect;
            // Setting the aspect alone clears the right and bottom covered shares.
            set => SetViewShape(value, coveredLeft, coveredTop, 0f, 0f);
        }

        /// <summary>
        /// The share of the chart's width the tool window's panels cover at its left.
        /// </summary>
        public float CoveredLeft
        {
            get => coveredLeft;
            // Setting the left share alone also clears the right and bottom shares.
            set => SetViewShape(aspect, value, coveredTop, 0f, 0f);
        }

        /// <summary>
        /// The view's shape and the share of it the panels cover on each side; the fit camera and
        /// the current view are refitted to it.
        /// </summary>
        public void SetViewShape(float aspect, float coveredLeft, float coveredTop = 1, float coveredRight = 0, float coveredBottom = 0)
        {
            // NaN fails the greater-than test, so a NaN, zero, negative or infinite aspect keeps
            // the current one.
            if (!(aspect > 0) || !float.IsFinite(aspect))
                aspect = this.aspect;
            if (float.IsNaN(coveredLeft)) coveredLeft = 0;
            // A top share that is not finite falls back to 1; right and bottom are clamped to 0 to
            // 1.
            if (!float.IsFinite(coveredTop)) coveredTop = 1;
            coveredRight = float.IsFinite(coveredRight) ? Math.Clamp(coveredRight, 0, 1) : 0;
            coveredBottom = float.IsFinite(coveredBottom) ? Math.Clamp(coveredBottom, 0, 1) : 0;

            // An unchanged shape returns early, so neither camera is refitted.
            if (aspect == this.aspect && coveredLeft == this.coveredLeft &&
                coveredTop == this.coveredTop && coveredRight == this.coveredRight && coveredBottom == this.coveredBottom) return;

            this.aspect = aspect;
            this.coveredLeft = coveredLeft;
            this.coveredTop = coveredTop;
            this.coveredRight = coveredRight;
            this.coveredBottom = coveredBottom;

            var view = Orbit(viewpoint);
            // Refit reads the old fit before ViewFit replaces it, so this order matters; a
            // restored view drops both cameras back to the plain view.
            fittedCamera = restored ? view : OrbitCamera.Refit(fittedCamera, fit, view);
            ViewFit(restored ? view : OrbitCamera.Refit(savedCamera, fit, view), view);
        }

        /// <summary>The fit camera: the stage's wide view.</summary>
        public OrbitCamera FitCamera => fit;

        /// <summary>Adopt a camera, storing the fit it was refitted to.</summary>
        private void ViewFit(OrbitCamera camera, OrbitCamera fit)
        {
            this.fit = fit;
            // An unchanged camera still stores the new fit but skips the render.
            if (camera == savedCamera) return;
            savedCamera = camera;
            RequestRender(false);
        }

        /// <summary>Dolly the view by a wheel step, keeping the stage point under the cursor still
        /// in NDC (see <see cref="OrbitCamera.Zoom"/>).</summary>
        public void Zoom(float wheelDelta, Vector2 cursorNdc, float aspect)
        {
            // Uses the aspect passed in, not the stored one.
            var zoomed = savedCamera.Zoom(wheelDelta, cursorNdc, aspect);
            if (zoomed == savedCamera) return;
            savedCamera = zoomed;
            // Clearing restored makes a later shape change refit the zoomed camera instead of
            // replacing it.
            restored = false;
            RequestRender(false);
        }

        /// <summary>Begin panning: remember the view and the point (NDC) the press landed on.</summary>
        public void BeginPan(Vector2 pointerNdc)
            => panStart = (savedCamera, pointerNdc);

        /// <summary>Slide the stage under the pinned pointer (see <see cref="OrbitCamera.Pan"/>).</summary>
        public void PanTo(Vector2 pointerNdc)
        {
            // Without a pan begun, moves are ignored.
            if (panStart is not (var pannedFrom, var from)) return;
            // Each move pans from the camera at the press, so moves do not build on one another.
            var panned = pannedFrom.Pan(from, pointerNdc, aspect);
            if (panned == savedCamera) return;
            savedCamera = panned;
            restored = false;
            RequestRender(false);
        }

        /// <summary>End a pan: the view stays where the last move had it.</summary>
        public void EndPan() => panStart = null;

        #endregion
    }
}
