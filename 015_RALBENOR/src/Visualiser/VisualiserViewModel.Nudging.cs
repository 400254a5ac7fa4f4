using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Numerics;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Mutations;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Visualiser;
using RALBENOR.Services;
using ReactiveUI;

namespace RALBENOR.Visualiser;

public sealed partial class VisualiserViewModel : ReactiveObject, IVisualiserAim, Data.Services.IShowSessionParticipant, IDisposable, IVisualiserPlacing, IVisualiserPicks
{
    /// <summary>Moves a fixture position vertically until its drawn body is centred on the view's
    /// horizontal axis, refining over a few passes.</summary>
    private Vector3 CentredOnView(Vector3 position, FixtureModel model)
    {
        var camera = hax;
        var state = new MovingHeadState(0f, 0f, Vector3.Zero, 0f, BeamLook.Plain(10f));
        var mount = model.MountPoint ?? new Vector3(0f, model.TopHeight, 0f);
        (Vector2, Vector2) bounds = default;
        for (var pass = 0; pass < 3; pass++)
        {
            // The rig is built at the position minus the mount so that the mount point, not the
            // model origin, lands on the position.
            var rig = new MovingHeadRig(position - mount, model, 0f, false, 0f, null);
            if (!StageGeometry.TryDrawnScreenBounds(new StageFixture(rig, state, rig.Pose(state), false, false, 0, 0, false), camera, screenAspect, ref bounds))
                break;
            // The drawn body's vertical screen centre; zero means the body is already centred on
            // the view's horizontal axis.
            var offset = (bounds.Item1.Y + bounds.Item2.Y) / 2f;
            // Screen-space shift per world unit of height at this position, used to turn the
            // screen offset back into a world distance.
            var perUnit = StageGeometry.Project(camera, screenAspect, position + Vector3.UnitY).Y - StageGeometry.Project(camera, screenAspect, position).Y;
            // Stops refining when the projection is degenerate (near-zero slope would divide by
            // almost nothing), the bounds are not finite, or the body is already centred.
            if (!float.IsFinite(offset) || !(MathF.Abs(perUnit) > 1e-6f) || MathF.Abs(offset) < 1e-5f)
                break;
            // One linear correction step; the projection is not linear in height, so three passes
            // refine it. Example: offset 12 with perUnit 40 lowers the position by 0.3.
            position.Y -= offset / perUnit;
        }

        return position;
    }

    /// <summary>How far a model hangs below its mount point, or 0 when that is not a positive finite length.</summary>
    private static float HangDepth(FixtureModel model)
    {
        // Depth runs from the mount point (or the top height when there is none) down to the lower
        // of the head and yoke bounds.
        var depth = (model.MountPoint?.Y ?? model.TopHeight) - MathF.Min(model.HeadBounds.Min.Y, model.YokeBounds.Min.Y);
        return float.IsFinite(depth) && depth > 0 ? depth : 0;
    }

    private static bool HasBlock(VisualiserLayout layout, BlockSelection selection) =>
        VisualiserBlockEditor.ab(layout, selection);

    public bool CanStep =>
        currentScene is not null && activeFixtureMove is null && activeBlockMove is null && ((ISelectionView)fixtureSelection).SelectedFixtureIds.Count > 0;

    /// <summary>Steps the fixture selection forwards or backwards.</summary>
    public void Step(int direction)
    {
        if (!CanStep)
            return;
        fixtureSelector.Step(direction, df);
        if (fixtureSelector.StepSet.Count == 0)
            return;
        if (fixtureSelector.Anchor is { } anchor && slotById.TryGetValue(anchor, out var at))
        {
            lastClickedPiece = PieceOf(at);
            dm?.Invoke(VisualiserPick.Fixture);
        }
    }

    public bool CanNudge => currentScene is not null && activeFixtureMove is null && activeBlockMove is null && (BlockEditor.HasSelection || ((ISelectionView)fixtureSelection).SelectedFixtureIds.Count > 0);

    /// <summary>Nudges the selected blocks and fixtures one camera-right / camera-up step (a coarse
    /// step when <paramref name="big"/>), the direction flattened according to the viewpoint.</summary>
    public Task NudgeAsync(int right, int up, bool big)
    {
        if (!CanNudge || ShownCamera is not { } camera || (right == 0 && up == 0))
            return Task.CompletedTask;
        // Coarse steps are 0.5 units, fine steps 0.025 units.
        var stepSize = big ? 0.5f : 0.025f;
        var direction = camera.Right * right + camera.Up * up;
        // Zeroes the axis that points into the screen for each fixed viewpoint, so a nudge never
        // moves along the viewing direction.
        var onStage = dx switch
        {
            Data.Enums.VisualiserViewpoint.Top => direction with { Y = 0 }, // floor plane
            Data.Enums.VisualiserViewpoint.Front => direction with { Z = 0 },
            Data.Enums.VisualiserViewpoint.Side => direction with { X = 0 },
            Data.Enums.VisualiserViewpoint.FirstPerson => dg(camera, right, up),
            _ => direction with { Z = 0 },
        };
        direction = onStage;
        // Each axis is passed through dh before scaling, so the step length comes from stepSize
        // rather than the camera vector's magnitude.
        var delta = new Vector3(dh(direction.X), dh(direction.Y), dh(direction.Z)) * stepSize;
        // An all-zero delta dispatches nothing.
        if (delta == Vector3.Zero)
            return Task.CompletedTask;
        var layout = currentLayout;

        var moves = ImmutableArray.CreateBuilder<IShowMutation>();
        var movedSlots = new HashSet<int>();
        foreach (var selection in p(layout, BlockEditor.SelectedBlocks))
        {
            var move = BlockMove(layout, selection, delta);
            if (move is null)
                continue;
            moves.Add(move);
            // Fixtures carried by a moved truss or deck are already moved by the block mutation.
            var carried = move is Mutations.Show.ChangeVisualiserTruss replaced ? replaced.Carried :
                move is Mutations.Show.ChangeVisualiserDeck swapped ? swapped.Carried : ImmutableArray<FixturePlacement>.Empty;
            foreach (var onDeck in carried)
                if (slotById.TryGetValue(onDeck.FixtureId, out var slot))
                    movedSlots.Add(slot);
        }

        var withHeld = o();
        // Carried fixtures are removed from the fixture pass so they are not moved a second time.
        withHeld.ExceptWith(movedSlots);
        // Carried slots stay in the checked set even though they are not moved individually here.
        var checkAgainst = new HashSet<int>(withHeld);
        checkAgainst.UnionWith(movedSlots);

        var fixtureMoves = ImmutableArray.CreateBuilder<FixturePlacement>(withHeld.Count);
        foreach (var slot in withHeld)
        {
            var id = slotIds[slot];
            var current = layout.PlacementOf(id);
            // A fixture with no placement yet gets one: from k when ac holds for the slot,
            // otherwise a rig mount at its current position.
            current ??= ac(slot) ? k(slot) : new FixturePlacement(id, slotPositions[slot], 0f, FixtureMount.Rig, 0f, null, null, false, 0f, null, null);
            var replacement = Rehomed(layout, current, delta, GroundHeightBelow(slot), ac(slot));
            // A move is dropped when it changes nothing or would collide; the other fixtures still
            // move.
            if (replacement is not null && replacement != current && !WouldCollide(slot, replacement, checkAgainst))
                fixtureMoves.Add(replacement);
        }

        // With no block moves, fixture moves go out alone; otherwise both travel in one bundle so
        // they apply together.
        if (moves.Count == 0)
        {
            if (fixtureMoves.Count > 0)
                return mutationDispatch.DispatchAsync(new Mutations.Show.PlaceVisualiserFixturesBundle(fixtureMoves.ToImmutable(), []));
            return Task.CompletedTask;
        }

        if (fixtureMoves.Count > 0)
            moves.Add(new Mutations.Show.PlaceVisualiserFixtures(fixtureMoves.ToImmutable(), []));
        return mutationDispatch.DispatchAsync(new Mutations.Show.VisualiserBlockBundle(moves.ToImmutable()));
    }

    /// <summary>The block's new definition under a move, or <see langword="null"/> when the id is not
    /// in this layout or the delta leaves it unchanged. A truss's vertical move is clamped to its
    /// height bounds and carries the fixtures on it.</summary>
    private IShowMutation? BlockMove(VisualiserLayout layout, BlockSelection selection, Vector3 delta)
    {
        var horizontal = new Vector2(delta.X, delta.Z);
        switch (selection.Kind)
        {
            case BlockKind.Truss:
            {
                var truss = layout.TrussPieceOf(selection.Id);
                if (truss is null)
                    break;
                // The truss's vertical move is limited to the range cm gives for this layout and
                // selection.
                var (lowest, ceiling) = cm(layout, selection, dz);
                var clamped = delta with { Y = Math.Clamp(delta.Y, lowest, ceiling) };
                // A fully clamped move with no horizontal part leaves the truss unchanged, so no
                // mutation is produced.
                if (clamped == Vector3.Zero)
                    return null;
                var moved = truss with { Start = truss.Start + clamped, End = truss.End + clamped };
                return new Mutations.Show.ChangeVisualiserTruss(moved, BlockCarry.ForTruss(layout, truss, moved));
            }
            case BlockKind.Deck:
                // Decks and floors move only horizontally; a purely vertical delta produces no
                // mutation.
                if (layout.DeckOf(selection.Id) is { } deck && horizontal != Vector2.Zero)
                {
                    var moved = deck with { Centre = deck.Centre + horizontal };
                    return new Mutations.Show.ChangeVisualiserDeck(moved, BlockCarry.ForDeck(layout, deck, moved));
                }
                break;
            case BlockKind.Floor:
                if (layout.FloorOf(selection.Id) is { } floor && horizontal != Vector2.Zero)
                    return new Mutations.Show.ChangeVisualiserFloor(floor with { Centre = floor.Centre + horizontal });
                break;
        }

        return null;
    }

    /// <summary>The collision bodies of every built rig except the given slots.</summary>
    private Body[] OtherBodies(IReadOnlyCollection<int> excluded)
    {
        // Reuses the caller's set when it already is one, avoiding a copy per call.
        var skip = excluded as ISet<int> ?? new HashSet<int>(excluded);
        var bodies = new List<Body>(builtRigs.Length);
        for (var i = 0; i < builtRigs.Length; i++)
            if (!skip.Contains(i))
                bodies.Add(BodyBoxes.Of(builtRigs[i]));
        return bodies.ToArray();
    }

    /// <summary>Whether a fixture's new placement would collide with the bodies of the fixtures
    /// outside <paramref name="checkAgainst"/>.</summary>
    private bool WouldCollide(int slot, FixturePlacement placement, IReadOnlyCollection<int> checkAgainst)
    {
        var pose = ac(slot)
            ? ah(slot, placement, currentBlocks)
            : VisualiserStage.Resolve(LayoutBlocks.ToSpot(placement, currentBlocks), currentBlocks, blockModelSet.Truss, slotHangings[slot]);
        return z(BodyBoxes.Of(af(slot, pose)), OtherBodies(checkAgainst), new List<Body>());
    }

    /// <summary>The height of a standing fixture's pivot above its drawn bottom, or 0 when the
    /// fixture does not stand or has no pivot.</summary>
    private float GroundHeightBelow(int slot)
    {
        // The unsigned cast rejects negative slots and slots past the end in one comparison.
        if (Scene is not { } root || (uint)slot >= (uint)root.Fixtures.Length)
            return 0;
        var pivot = au(slot);
        if (!pivot.HasValue || !root.Fixtures[slot].Rig.Standing)
            return 0;
        // Never negative, so a pivot below the drawn bottom gives 0.
        return MathF.Max(pivot.Value.Y - DrawnBottom(root.Fixtures[slot]), 0);
    }

    /// <summary>The slot's drawn height with pan and tilt centred, or 0 when it cannot be measured.</summary>
    private float DrawnHeight(int slot)
    {
        if (Scene is not { } root || (uint)slot >= (uint)root.Fixtures.Length)
            return 0;
        var fixture = root.Fixtures[slot];
        // The fixture is a local copy here, so centring pan and tilt does not alter the scene.
        var state = fixture.State;
        state.PanDegrees = 0f;
        state.TiltDegrees = 0f;
        fixture.Pose = fixture.Rig.Pose(state);
        var bounds = StageGeometry.DrawnBounds(ref fixture);
        var size = bounds.Max.Y - bounds.Min.Y;
        return float.IsFinite(size) ? MathF.Max(size, 0) : 0;
    }

    /// <summary>The lowest point of a fixture's drawn body, falling back to its hang point.</summary>
    internal static float DrawnBottom(StageFixture fixture)
    {
        var bottom = StageGeometry.DrawnBounds(ref fixture).Min.Y;
        return float.IsFinite(bottom) ? bottom : fixture.Rig.HangPoint.Y;
    }

    /// <summary>A fixture placement moved by <paramref name="delta"/> according to its mount, or
    /// <see langword="null"/> when its truss is missing or the mount is unknown.</summary>
    private static FixturePlacement? Rehomed(VisualiserLayout layout, FixturePlacement placement, Vector3 delta, float groundHeight, bool keepVertical = false)
    {
        switch (placement.Mount)
        {
            // On-deck fixtures keep vertical movement only when keepVertical is set; otherwise,
            // like floor mounts, they slide on the plane.
            case FixtureMount.OnDeck when keepVertical:
                return placement with { Position = placement.Position + delta };
            case FixtureMount.OnDeck:
            case FixtureMount.FloorMount:
                return placement with { Position = placement.Position + (delta with { Y = 0f }) };
            case FixtureMount.OnTruss onTruss:
            {
                if (layout.TrussPieceOf(onTruss.TrussId) is not { } truss)
                    return null;
                var block = new TrussBlock(truss.Start, truss.End);
                // Only the part of the delta along the truss axis moves the fixture, and it stays
                // between the truss ends.
                var offset = Math.Clamp(onTruss.Offset + Vector3.Dot(delta, block.Axis), 0f, block.Length);
                return placement with { Mount = onTruss with { Offset = offset }, Position = block.PointAt(offset) };
            }
            case FixtureMount.OnRig:
                // Rig-mounted fixtures move only along X.
                return placement with { Position = placement.Position with { X = placement.Position.X + delta.X } };
            case FixtureMount.FreeMount:
            {
                var moved = placement.Position + delta;
                // Free fixtures cannot sink below the ground height, which is 0 for fixtures that
                // do not stand.
                moved.Y = MathF.Max(placement.Position.Y + delta.Y, groundHeight);
                return placement with { Position = moved };
            }
            default:
                return null;
        }
    }

    /// <summary>Whether the fixture in <paramref name="slot"/> is locked in the current layout.</summary>
    internal bool IsLocked(int slot)
    {
        if ((uint)slot >= (uint)slotIds.Length)
            return false;
        return currentLayout.PlacementOf(slotIds[slot]) is { } placement && placement.Locked;
    }

    private float CentreBetween()
    {
        var left = float.PositiveInfinity;
        var right = float.NegativeInfinity;
        foreach (var place in placesBySlot)
        {
            if (!float.IsFinite(place.Point.X))
                continue;
            left = MathF.Min(left, place.Point.X);
            right = MathF.Max(right, place.Point.X);
        }

        // With no finite points left stays above right, and the centre defaults to 0.
        return left > right ? 0 : (left + right) / 2;
    }

    /// <summary>Sets the zoom percentage from the framing distance over the shown camera's distance.</summary>
    private void SettleZoomBaseline()
    {
        var camera = ShownCamera;
        if (camera is not null && camera.Distance > 0 && hbi.Distance > 0)
            ZoomPercent = (int)MathF.Round(100 * hbf.Distance / camera.Distance);
    }

    public void Dispose()
    {
        // Set first so a refresh already scheduled sees the disposed flag and returns.
        isDisposed = true;
        IsActive = false;
        FrameSource.Unbind();
        gyn?.Dispose();
        // Unsubscribing stops new refreshes from being scheduled after disposal.
        fixtureSelection.SelectionChanged -= OnSelectionChanged;
        gyc.Dispose();
        BlockEditor.Dispose();
    }

    /// <summary>Schedules a refresh on the view model's scheduler, at most one pending at a time.</summary>
    private void OnSelectionChanged(FixtureSelectionChangedEventArgs args)
    {
        // Only the first change while a refresh is pending schedules one; later changes are
        // absorbed by that refresh.
        if (Interlocked.Exchange(ref refreshPending, 1) != 0)
            return;
        Scheduler.Schedule(gyb, gzd);
    }

    /// <summary>The scheduled refresh: releases the pending flag and, while bound and not disposed,
    /// updates the view and the fixture editor.</summary>
    private void RefreshFromScheduler()
    {
        // The flag is cleared before refreshing, so a change arriving during the refresh schedules
        // another.
        Volatile.Write(ref refreshPending, 0);
        if (!isBound || isDisposed)
            return;
        if (cx())
            cd(false);
        FixtureEditor.f();
    }
}
