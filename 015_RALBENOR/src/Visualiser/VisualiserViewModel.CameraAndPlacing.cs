using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Profiles;
using RALBENOR.Rendering.Stage.Visualiser;
using ReactiveUI;

namespace RALBENOR.Visualiser;

/// <summary>
/// Editor camera motions, viewpoints and the fixture rows the picker reads.
/// </summary>
public sealed partial class VisualiserViewModel
{
    /// <summary>
    /// Pan the editor camera by a pointer drag, given in normalised device
    /// coordinates (x right, y up).
    /// </summary>
    public void PanBy(Vector2 shiftNdc)
    {
        if (shiftNdc == Vector2.Zero)
            return;

        var panned = EditorCamera.Pan(Vector2.Zero, shiftNdc, _orthoScale);
        // An unchanged camera returns early and publishes nothing.
        if (panned == EditorCamera)
            return;

        EditorCamera = panned;
        // Moving the camera by hand stops any camera animation.
        _animating = false;
        Publish(false);
    }

    /// <summary>
    /// Turn the orbit camera about its focus by a pointer drag, given in
    /// normalised device coordinates (x right, y up). Switches to the orbit
    /// viewpoint first when another one is shown. No-op while an orbit drag
    /// is in progress.
    /// </summary>
    public void TurnBy(Vector2 shiftNdc)
    {
        // Turning is ignored during an orbit drag, so the two never fight over the camera.
        if (shiftNdc == Vector2.Zero || _orbitDrag is not null)
            return;

        if (Viewpoint != VisualiserViewpoint.Orbit)
            EnterOrbit();

        // Yaw is scaled by the ortho scale as well, while pitch is not.
        var shift = shiftNdc * PanPerNotch;
        var (yaw, pitch) = OrbitCamera.OrbitAngles(
            EditorCamera.YawDegrees - shift.X * _orthoScale,
            EditorCamera.PitchDegrees - shift.Y);
        var turned = EditorCamera with { YawDegrees = yaw, PitchDegrees = pitch };
        if (turned == EditorCamera)
            return;

        EditorCamera = turned;
        _orbitAngles = (yaw, pitch);
        // A single turn is saved to the settings straight away, since no drag end will follow it.
        Settings.VisualiserOrbitAngles = _orbitAngles;
        _animating = false;
        Publish(false);
    }

    /// <summary>
    /// Zoom level, in percent, for the status bar.
    /// </summary>
    public int ZoomPercent { get => _zoomPercent; private set => this.RaiseAndSetIfChanged(ref _zoomPercent, value); }

    /// <summary>
    /// Zoom about the view's centre, <paramref name="notches"/> steps. Used by
    /// the buttons and menu entries.
    /// </summary>
    public void ZoomStep(int notches)
        => Zoom(notches, Vector2.Zero, _orthoScale);

    /// <summary>
    /// Fit every fixture in the view, ending any orbit drag.
    /// </summary>
    public void Fit()
    {
        // The orbit limit is cleared before the drag ends and the view is fitted.
        _orbitLimit = null;
        EndOrbit();
        FitView();
    }

    /// <summary>
    /// Move the editor camera to the shot that fits every placed fixture.
    /// </summary>
    private void FitView()
    {
        _animating = false;
        var fitted = FitCamera();
        // The fitted camera is kept, and it is passed as both targets of the retarget.
        _fitCamera = fitted;
        RetargetCamera(fitted, fitted);
    }

    /// <summary>
    /// Whether fixture labels are drawn in the visualiser.
    /// </summary>
    public bool IsLabelsShown
    {
        get => Settings.VisualiserLabelsShown;
        set
        {
            if (Settings.VisualiserLabelsShown == value)
                return;

            Settings.VisualiserLabelsShown = value;
            this.RaisePropertyChanged();
            Publish(false);
        }
    }

    /// <summary>
    /// Whether snapping is on while editing the visualiser layout.
    /// </summary>
    public bool IsSnapOn
    {
        get => Settings.VisualiserSnap;
        set
        {
            if (Settings.VisualiserSnap == value)
                return;

            Settings.VisualiserSnap = value;
            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Whether the stage grid is drawn. Switching it restyles the current
    /// scene in place.
    /// </summary>
    public bool IsGridShown
    {
        get => Settings.VisualiserGridShown;
        set
        {
            if (Settings.VisualiserGridShown == value)
                return;

            Settings.VisualiserGridShown = value;
            this.RaisePropertyChanged();

            // Before the first scene there is nothing to restyle.
            if (_baseScene is not { } committed)
                return;

            // The grid look is applied by rebuilding the committed scene with the new look.
            _baseScene = committed with { Look = LookNow };
            Publish(true);
        }
    }

    /// <summary>
    /// The look the stage is drawn with: the grid look while the grid is
    /// shown, else the plain visualiser look.
    /// </summary>
    private StageLook LookNow
        => Settings.VisualiserGridShown ? GridLook : StageLook.Visualiser;

    /// <summary>
    /// Build the picker row's fixture for one rig, with its cell in the frame
    /// mapper, if any.
    /// </summary>
    private StageFixture Fixture(int index, MovingHeadRig rig, StageScene? scene)
    {
        var state = FlownState(index, scene);
        // Without a frame mapper the fixture gets column and row zero.
        var (column, row) = _mapper?.CellsOf(index) ?? default;
        return new StageFixture(rig, state, rig.Pose(state), _clamped[index], false, column, row, _cornersChanged[index]);
    }

    /// <summary>
    /// A fixture's flown state from a scene; the default state without a scene
    /// or past the end of its fixtures.
    /// </summary>
    private static MovingHeadState FlownState(int index, StageScene? scene)
        => scene is not null && (uint)index < (uint)scene.Fixtures.Length
            ? scene.Fixtures[index].State
            : default;

    /// <summary>
    /// The picker rows: every rig at the state of the current flown scene, or
    /// at rest before any frame.
    /// </summary>
    private StageFixture[] PlacedFixtures()
    {
        var scene = CurrentFlownScene();
        var fixtures = new StageFixture[_rigs.Length];
        for (var i = 0; i < fixtures.Length; i++)
        {
            var state = FlownState(i, scene);
            fixtures[i] = new StageFixture(_rigs[i], state, _rigs[i].Pose(state), false, false, 0, 0, false);
        }

        return fixtures;
    }

    /// <summary>
    /// The current frame's scene, or null while there is no frame or it was
    /// drawn from an older layout than the one applied.
    /// </summary>
    private StageScene? CurrentFlownScene()
        => _current?.InputsVersion < _appliedLayoutVersion ? null : _current?.Scene;

    /// <summary>The viewpoint the visualiser is shown from.</summary>
    public VisualiserViewpoint Viewpoint => _viewpoint;

    public bool IsFrontView => Viewpoint == VisualiserViewpoint.Front;

    public bool IsTopView => Viewpoint == VisualiserViewpoint.Top;

    public bool IsSideView => Viewpoint == VisualiserViewpoint.Side;

    public bool IsOrbitView => Viewpoint == VisualiserViewpoint.Orbit;

    /// <summary>
    /// Yaw and pitch of the current view: the fixed angles of a plan
    /// viewpoint, or the orbit's own.
    /// </summary>
    public (float, float) ViewAngles
        => _viewpoint != VisualiserViewpoint.Orbit ? OrbitCamera.AnglesOf(_viewpoint) : _orbitAngles;

    /// <summary>
    /// Start an orbit drag at <paramref name="pointerNdc"/>, switching to the
    /// orbit viewpoint first when another one is shown.
    /// </summary>
    public bool BeginOrbit(Vector2 pointerNdc)
    {
        if (_viewpoint != VisualiserViewpoint.Orbit)
            EnterOrbit();

        // The drag keeps the camera it started with. Each move turns from that camera, so pointer
        // deltas are not added up step by step.
        _orbitDrag = (EditorCamera, pointerNdc);
        return true;
    }

    /// <summary>
    /// Switch to the orbit viewpoint from the current camera's angles, after
    /// cancelling any move or block drag in progress.
    /// </summary>
    private void EnterOrbit()
    {
        CancelMove();
        CancelBlockDrag();
        // Entering orbit clears the orbit limit. The current camera angles become the orbit's
        // starting angles.
        _orbitLimit = null;
        _orbitAngles = OrbitCamera.OrbitAngles(EditorCamera.YawDegrees, EditorCamera.PitchDegrees);
        _viewpoint = VisualiserViewpoint.Orbit;
        Settings.VisualiserViewpoint = VisualiserViewpoint.Orbit;
        Settings.VisualiserOrbitAngles = _orbitAngles;
        this.RaisePropertyChanged(nameof(Viewpoint));
        this.RaisePropertyChanged(nameof(IsFrontView));
        this.RaisePropertyChanged(nameof(IsTopView));
        this.RaisePropertyChanged(nameof(IsSideView));
        this.RaisePropertyChanged(nameof(IsOrbitView));
    }

    /// <summary>
    /// Continue an orbit drag to <paramref name="pointerNdc"/>, turning from
    /// the camera the drag started with. No-op without a drag.
    /// </summary>
    public void OrbitTo(Vector2 pointerNdc)
    {
        if (_orbitDrag is not { } drag)
            return;

        var (start, startPointer) = drag;
        // This is the whole pointer travel since the drag began, not the change since the last
        // move.
        var shift = (pointerNdc - startPointer) * PanPerNotch;
        var (yaw, pitch) = OrbitCamera.OrbitAngles(
            start.YawDegrees - shift.X * _orthoScale,
            start.PitchDegrees - shift.Y);
        var turned = start with { YawDegrees = yaw, PitchDegrees = pitch };
        if (turned == EditorCamera)
            return;

        EditorCamera = turned;
        // During a drag the angles are held only in memory. EndOrbit writes them to the settings.
        _orbitAngles = (yaw, pitch);
        _animating = false;
        Publish(false);
    }

    /// <summary>
    /// End an orbit drag and save the angles it reached.
    /// </summary>
    public void EndOrbit()
    {
        if (_orbitDrag is null)
            return;

        _orbitDrag = null;
        Settings.VisualiserOrbitAngles = _orbitAngles;
    }

    /// <summary>
    /// Show the visualiser from <paramref name="view"/> and fit the fixtures.
    /// </summary>
    public void ShowView(VisualiserViewpoint view)
    {
        // Undefined enum values and the viewpoint already shown are both ignored.
        if (!Enum.IsDefined(view) || view == Viewpoint)
            return;

        _viewpoint = view;
        Settings.VisualiserViewpoint = view;
        this.RaisePropertyChanged(nameof(Viewpoint));
        this.RaisePropertyChanged(nameof(IsFrontView));
        this.RaisePropertyChanged(nameof(IsTopView));
        this.RaisePropertyChanged(nameof(IsSideView));
        this.RaisePropertyChanged(nameof(IsOrbitView));
        ResetView();
    }

    /// <summary>
    /// Whether the visualiser is drawn in perspective rather than orthographic.
    /// </summary>
    public bool IsPerspective
    {
        get => Settings.VisualiserPerspective;
        set
        {
            if (Settings.VisualiserPerspective == value)
                return;

            Settings.VisualiserPerspective = value;
            this.RaisePropertyChanged();
            ResetView();
        }
    }

    /// <summary>
    /// Drop every move and drag in progress and fit the fixtures again.
    /// </summary>
    private void ResetView()
    {
        CancelMove();
        CancelBlockDrag();
        _orbitLimit = null;
        EndOrbit();
        FitView();
    }
}

/// <summary>
/// Carrying tiles to drop into the layout, and places for new and copied
/// fixtures.
/// </summary>
public sealed partial class VisualiserViewModel
{
    /// <summary>
    /// The point, in metres, that a tile of a given kind would take if dropped
    /// now under the aim ray (origin, direction); null where none fits.
    /// </summary>
    public Vector3? TileDropPoint(BlockKind kind, Vector3 origin, Vector3 direction)
        => VisualiserBlockEditor.TileDropPoint(kind, origin, direction, AimViewpoint, DropPlane(), _dragOffset);

    public void CarryTile(BlockKind kind, Vector3 origin, Vector3 direction)
    {
        var tile = TileDropPoint(kind, origin, direction) is { } point
            ? VisualiserBlockEditor.PieceAt(kind, point)
            : null;
        SetCarriedTile(tile);
    }

    /// <summary>
    /// Stop carrying a tile without placing it.
    /// </summary>
    public void EndTileCarry() => SetCarriedTile(null);

    /// <summary>
    /// Add the carried tile to the layout and stop carrying it.
    /// </summary>
    public Task DropCarriedTileAsync()
    {
        var carried = _carriedTile;
        // The ghost is cleared before the add starts, and a null carry adds nothing.
        SetCarriedTile(null);
        return carried is null ? Task.CompletedTask : BlockEditor.AddAsync(carried);
    }

    /// <summary>
    /// Take on a carried tile, or let go with null, and show it as the ghost
    /// block in the current scene.
    /// </summary>
    private void SetCarriedTile(RailPiece? tile)
    {
        // Setting the same tile again skips the republish.
        if (tile == _carriedTile)
            return;

        _carriedTile = tile;

        // Before the first scene the tile is only stored. The ghost appears when a scene exists.
        if (_baseScene is null)
            return;

        _baseScene = _baseScene with { Set = _baseScene.Set with { Ghost = GhostOf(tile) } };
        Publish(true);
    }

    /// <summary>
    /// The tile as one ghost block: its truss, deck or floor; null without any.
    /// </summary>
    private static GhostBlock? GhostOf(RailPiece? tile)
        => tile is null
            ? null
            : tile.Truss is { } truss ? GhostBlock.Of(LayoutBlocks.ToBlock(truss))
            : tile.Deck is { } deck ? GhostBlock.Of(LayoutBlocks.ToBlock(deck))
            : tile.Floor is { } floor ? GhostBlock.Of(LayoutBlocks.ToBlock(floor))
            : (GhostBlock?)null;

    /// <summary>
    /// Where a floating rig stands: its mount's point, else below its hang
    /// point by the top of its hanging; null for a rig that does not float.
    /// </summary>
    internal Vector3? FloatingPointOf(int index)
    {
        if ((uint)index >= (uint)_placements.Length || !_placements[index].Floating)
            return null;

        var placement = _placements[index];
        // A rig with no mount stands below its hang point by the top of its hanging.
        return placement.Mount?.Point ?? placement.HangPoint - new Vector3(0f, _hangings[index].Top, 0f);
    }

    /// <summary>
    /// Whether new placements may be laid out: the visualiser is shown and the
    /// layout is editable.
    /// </summary>
    private bool CanPlace => Settings.ShowVisualiser && !_isReadOnly;

    /// <summary>
    /// Places for newly added fixtures: side by side along the view's right
    /// direction, centred on the drop point under the view's centre, each slid
    /// clear of the bodies already there.
    /// </summary>
    public ImmutableArray<FixturePlacement> PlacesForNew(IReadOnlyList<FixtureRecord> fixtures)
    {
        ArgumentNullException.ThrowIfNull(fixtures);
        // A read-only layout or an empty list returns no places before any stage is built.
        if (_isReadOnly || fixtures.Count == 0)
            return ImmutableArray<FixturePlacement>.Empty;

        // When the visualiser is hidden, placing only goes ahead if every non-strip fixture
        // already has a free placement. The stage is then built from the current fixtures before
        // the layout starts.
        if (!CanPlace)
        {
            if (!AllFixturesPlacedFree())
                return ImmutableArray<FixturePlacement>.Empty;

            BuildStage(_fixtureStore.Current);
        }

        // Sorting by universe, address and id makes the layout depend only on the fixtures given,
        // not on the order they arrive in. The groups then keep that order from left to right
        // along the drop line.
        var groups = GroupFixtures(fixtures
                .OrderBy(f => f.Universe)
                .ThenBy(f => f.Address)
                .ThenBy(f => f.Id)
                .ToArray())
            .Where(IsPlaceable)
            .ToArray();
        if (groups.Length == 0)
            return ImmutableArray<FixturePlacement>.Empty;

        var models = groups.Select(ModelOf).ToArray();
        var widths = models.Select(m => FixtureFootprint.Of(m.Model, m.Length).Width).ToArray();
        var gaps = new float[groups.Length];
        var total = widths.Sum();
        // The gap between neighbours is a quarter of the wider one. For widths 0.4 and 0.6 the gap
        // is 0.15, so the total is 0.4 + 0.6 + 0.15 = 1.15 and the row starts at -0.575.
        for (var i = 0; i + 1 < groups.Length; i++)
        {
            gaps[i] = 0.25f * MathF.Max(widths[i], widths[i + 1]);
            total += gaps[i];
        }

        var (centre, along) = DropLine();
        var places = ImmutableArray.CreateBuilder<FixturePlacement>(groups.Length);
        var existing = Bodies(Array.Empty<int>());
        var placed = new List<Body>(groups.Length);
        var offset = -total / 2f;
        for (var i = 0; i < groups.Length; i++)
        {
            // Each group is centred in its own slot. In the example above the first centre is
            // -0.575 + 0.2 = -0.375 along the line.
            var point = centre + along * (offset + widths[i] / 2f);
            var height = HeightOf(models[i].Model);
            point.Y += height / 2f;
            if (!VisualiserViewpoints.MovesOnTheFloorsPlane(_viewpoint))
                point = OntoView(point, models[i].Model);

            // This keeps the mount point at least one model height above the floor, whichever way
            // the point was moved above.
            point.Y = MathF.Max(point.Y, height);
            var body = BodyAt(point, models[i].Model);
            // A shift of zero leaves the point as it is. After any other shift the body is
            // rebuilt, so later groups test against where this one really ends up.
            if (ClearShift(body, existing, placed, along) is { } shift && shift != 0f)
            {
                point += along * shift;
                body = BodyAt(point, models[i].Model);
            }

            // Bodies placed in this call are checked along with the existing ones, so the new
            // fixtures also keep clear of each other.
            placed.Add(body);
            // There is one placement per group, keyed by the id of the group's first fixture.
            places.Add(new FixturePlacement(groups[i][0].Id, point, 0f, FixtureMount.Free, 0f, null, null, false, 0f, (StripShape?)null, null));
            offset += widths[i] + gaps[i];
        }

        return places.MoveToImmutable();
    }

    /// <summary>
    /// Whether the layout holds placements and every fixture outside a strip
    /// is placed somewhere other than a rig.
    /// </summary>
    private bool AllFixturesPlacedFree()
    {
        var layout = _showStore.Current.VisualiserLayout;
        if (layout.IsEmpty)
            return false;

        foreach (var fixture in _fixtureStore.Current.Fixtures.Values)
        {
            if (fixture.LedStripId != Guid.Empty)
                continue;

            var placement = layout.PlacementOf(fixture.Id);
            if (placement is null || placement.Mount is FixtureMount.OnRig)
                return false;
        }

        return true;
    }

    /// <summary>
    /// The body of a model hung so its mount point sits at <paramref name="point"/>.
    /// </summary>
    private static Body BodyAt(Vector3 point, FixtureModel model)
        => BodyBoxes.Of(new MovingHeadRig(point - (model.MountPoint ?? new Vector3(0f, model.TopHeight, 0f)), model, 0f, false, 0f, null));

    /// <summary>
    /// Places for copies of rig-hung fixtures: beside the original along x,
    /// a footprint and a little apart, at the first step not already taken.
    /// Originals that have a placement of their own, or are not the first
    /// member of their rig, are skipped.
    /// </summary>
    public ImmutableArray<FixturePlacement> PlacesForCopies(IReadOnlyList<(FixtureRecord, FixtureRecord)> copies)
    {
        ArgumentNullException.ThrowIfNull(copies);
        if (!CanPlace || copies.Count == 0)
            return ImmutableArray<FixturePlacement>.Empty;

        var layout = _showStore.Current.VisualiserLayout;
        // Taken positions come from the edited layout, while the check for an existing placement
        // uses the stored show layout.
        var taken = EditedLayout().Placements.Select(p => p.Position).ToList();
        var places = ImmutableArray.CreateBuilder<FixturePlacement>();
        foreach (var (source, copy) in copies)
        {
            if (layout.PlacementOf(source.Id) is not null)
                continue;

            if (IndexOf(source.Id) is not { } index)
                continue;

            var members = MembersOf(index);
            // The unsigned compare also rejects a negative index. Only the first member of a rig
            // gets a place for its copy.
            if (members.Length == 0 || members[0] != source.Id || (uint)index >= (uint)_rigPositions.Length || IsSkipped(index))
                continue;

            // For a footprint width of 0.5 the spacing is 0.65, so step 2 puts the copy 1.3 m
            // along x from the original.
            var spacing = FixtureFootprint.Of(_rigModels[index].Hung, _hangings[index].DefaultLength).Width + 0.15f;
            var start = _rigPositions[index];
            var candidate = start;
            // The search stops at the first step with no taken position closer than the spacing.
            // If every step up to MaxCopySteps is taken, the copy still goes at the last step.
            for (var step = 1; step <= MaxCopySteps; step++)
            {
                candidate = start + Vector3.UnitX * (spacing * step);
                if (!taken.Exists(p => Vector3.Distance(p, candidate) < spacing))
                    break;
            }

            // Each chosen spot counts as taken, so copies made in the same batch never share a
            // step.
            taken.Add(candidate);
            places.Add(new FixturePlacement(copy.Id, candidate, 0f, FixtureMount.Rig, 0f, null, null, false, 0f, (StripShape?)null, null));
        }

        return places.ToImmutable();
    }

    /// <summary>
    /// The line new fixtures are laid along: the truss drop point under the
    /// view's centre, and the camera's right direction flattened onto the floor.
    /// </summary>
    private (Vector3 Centre, Vector3 Along) DropLine()
    {
        var camera = EditorCamera;
        var (origin, direction) = StageGeometry.ScreenRay(camera, _orthoScale, Vector2.Zero);
        // When no truss drop point is found under the view's centre, a fixed point on the drop
        // plane is used instead.
        var centre = VisualiserBlockEditor.TileDropPoint(BlockKind.Truss, origin, direction, _viewpoint, DropPlane(), _dragOffset)
                     ?? new Vector3(DropPlane(), 2.9f, 0f);
        var right = camera.Right;
        right.Y = 0f;
        // If the flattened right direction is almost zero, the line falls back to the x axis, so
        // Normalize never divides by zero.
        var along = right.LengthSquared() > 1e-06f ? Vector3.Normalize(right) : Vector3.UnitX;
        return (centre, along);
    }

    /// <summary>
    /// A profile with its pan and/or tilt range reversed as the invert flags ask.
    /// </summary>
    private static FixtureProfile Inverted(FixtureProfile profile, VisualiserInvert invert)
    {
        if (invert != VisualiserInvert.None)
        {
            return profile with
            {
                PanRangeDegrees = invert.HasFlag(VisualiserInvert.Pan) ? -profile.PanRangeDegrees : profile.PanRangeDegrees,
                TiltRangeDegrees = invert.HasFlag(VisualiserInvert.Tilt) ? -profile.TiltRangeDegrees : profile.TiltRangeDegrees
            };
        }

        return profile;
    }

    /// <summary>
    /// The hung model, default hanging length and kind for a fixture group,
    /// by the model chosen for its fixture type.
    /// </summary>
    private (FixtureModel Model, float? Length, FixtureKind Kind) ModelOf(FixtureRecord[] group)
    {
        var typeKey = FixtureTypeKey.Of(group[0]);
        var choice = Settings.VisualiserModelChoiceOf(typeKey);
        // A strip is built from its whole group, while any other fixture is built from its first
        // record only.
        var profile = group[0].LedStripId != Guid.Empty
            ? FixtureProfileBuilder.BuildStrip(group, FixtureModelLibrary.KindOf(choice))
            : FixtureProfileBuilder.Build(group[0], _fixtureLibrary, FixtureModelLibrary.KindOf(choice));
        var models = _modelCache.ModelsFor(profile.Kind, choice, Settings.VisualiserModelSizeOf(typeKey));
        return (models.Hung, FixtureHanging.For(models, profile.Kind, profile.Cells.Length).DefaultLength, profile.Kind);
    }
}
