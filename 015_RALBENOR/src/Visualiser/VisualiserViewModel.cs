/*
 * Runs the live 3D stage view. It holds per-fixture arrays, camera state, the gobo cache and the
 * cursor and drag gestures, and turns its feeds on and off through IsActive. Turning it on applies
 * the current fixture state, subscribes to fixture-store changes and to layout and stage-input
 * values taken from configuration, starts the output mirror, resyncs, reframes and registers a
 * catch-up check. Turning it off cancels open gestures and disposes those feeds. The cursor is
 * placed through AimBall and dragged with BeginBallDrag, BallDragTo and EndBallDrag, and its
 * starting point comes from the beams' floor hits in the last drawn scene.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures.Gdtf;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;
using RALBENOR.Data.Time;
using RALBENOR.Dialogs;
using RALBENOR.Mutations;
using RALBENOR.Output.Network;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Profiles;
using RALBENOR.Rendering.Stage.Visualiser;
using RALBENOR.Services;
using RALBENOR.ViewModels;
using RALBENOR.Visualiser.Pipeline;
using ReactiveUI;

namespace RALBENOR.Visualiser;

/// <summary>
/// Drives the live 3D Visualiser panel.
/// </summary>
public sealed partial class VisualiserViewModel : ReactiveObject, IVisualiserAim, IShowSessionParticipant, IDisposable, IBlockEditorHost, IFixtureEditorHost, IVisualiserPlacing, IVisualiserPicks
{
    /// <summary>The floor cursor's rest point, or <see langword="null"/> when there is none.</summary>
    private Vector3? aimBall;

    /// <summary>The open cursor drag, or <see langword="null"/> while no gesture is open.</summary>
    private ViewDrag? ballDrag;

    private const float AimTolerance = 0.1f;

    private readonly IFixtureStore fixtureStore;
    private readonly IFixturePresenterCache presenters;
    private readonly IFixtureSelection selection;
    private readonly OutputFrameMirror mirror;
    private readonly FixtureModelLibrary models;
    private readonly IBackgroundWork work;

    public const string GoboLoadFailedOperation = "Gobo.LoadFailed";

    private readonly IGdtfFixtureLookup? gdtf;
    private readonly IScheduler uiScheduler;
    private readonly IDisposable sessionRegistration;
    private readonly IScreenCatchUp screenCatchUp;
    private readonly Func<bool> behindCheck;
    private readonly Func<bool> catchUpStep;
    private readonly IOutputFrameClock outputClock;
    private readonly IConfigurationStore config;
    private readonly IUndoableDispatch undoable;
    private readonly IAppSettings settings;
    /// <summary>
    /// Reset to zero when the panel is switched off.
    /// </summary>
    private int pendingFrames;
    private long lastFrameTicks;
    /// <summary>
    /// Reset when the panel is switched off; ScreenChanged only tries to render while this is set.
    /// </summary>
    private bool screenBound;
    private IDisposable? catchUpRegistration;
    private IVisualiserScreen? boundScreen;
    private IDisposable? fixtureStateSubscription;
    private IDisposable? layoutSubscription;
    private bool isActive;
    private IVisualiserScreen? screen;
    private long framesDrawn;
    private long framesSkipped;
    private long lastDrawTicks;
    private long lastPresentTicks;
    private int renderQueued;
    /// <summary>
    /// Built once in the constructor from Render, so every use passes the same delegate instance;
    /// the two actions below are built the same way.
    /// </summary>
    private readonly Action renderAction;
    private VisualiserDrawn? lastDrawn;
    private bool drawnReady;
    private readonly Action applySceneAction;
    private int sceneVersion;
    private readonly Action applySelectionAction;
    private ImmutableDictionary<Guid, RALBENOR.Data.Fixtures.FixtureRecord>? fixturesById;
    private StageScene? builtScene;
    private ImmutableArray<MovingHeadRig> rigs;
    private ImmutableArray<int> rigSlots;
    private ImmutableArray<bool> hiddenFlags;
    private ImmutableArray<bool> selectedFlags;
    private VisualiserFrameMapper? frameMapper;
    private IDisposable? stageInputsSubscription;
    private ImmutableArray<float?> hangHeights;
    private readonly StageAsShown stage;
    private FixtureMove? move;
    private BlockDrag? blockDrag;
    private BlockSet? draggedBlocks;
    private OrbitCamera orbitCamera;
    private VisualiserViewpoint viewpoint;
    private (float, float) viewAngles;
    private RailPiece? rail;
    private readonly ModelPictures? pictures;
    private OrbitCamera fittedCamera;
    private (OrbitCamera, Vector2)? orbitStart;
    private (OrbitCamera, Vector2)? panStart;
    private OrbitCamera targetCamera;
    private FramedModels framedModels;
    private float zoom;
    private float panX;
    private float panY;
    private ImmutableArray<byte[][]> goboImages;
    private bool goboLoadPending;
    private bool goboLoadFailed;
    private readonly VisualiserBlockEditor blockEditor;
    private readonly VisualiserFixtureEditor fixtureEditor;
    private readonly VisualiserFrameSource frameSource;
    private Action? sceneChanged;
    private Action? cameraChanged;
    /// <summary>
    /// 16:9 as a float.
    /// </summary>
    private const float WideAspect = 1.7777778f;
    private Action<VisualiserPick>? picked;
    private const float Epsilon = 0.001f;

    public const float SlideStep = 0.025f;

    private const int SettleDelayMilliseconds = 400;
    private const int SettleSteps = 7;
    private const float MaxTiltDegrees = 90f;
    private const int MaxGoboCache = 64;
    private const int GoboRetries = 3;

    public const float NudgeStep = 0.025f;
    public const float NudgeBigStep = 0.5f;

    private ImmutableArray<FixtureProfile> profiles = ImmutableArray<FixtureProfile>.Empty;
    private MovingHeadRig[] rigBuffer = Array.Empty<MovingHeadRig>();
    private bool[] hiddenBuffer = Array.Empty<bool>();
    private bool showBeams = true;
    private bool showLabels = true;
    private bool[] selectedBuffer = Array.Empty<bool>();
    private bool[] highlightBuffer = Array.Empty<bool>();
    private bool[] dimmedBuffer = Array.Empty<bool>();
    /// <summary>
    /// Maps a fixture id to its slot, the index used into fixtureIds, profiles, pieces and the
    /// drawn scene's fixtures.
    /// </summary>
    private Dictionary<Guid, int> idToIndex = new();
    private ImmutableArray<Guid> fixtureIds = ImmutableArray<Guid>.Empty;
    private ImmutableArray<string> fixtureNames = ImmutableArray<string>.Empty;
    private ImmutableArray<string> fixtureAddresses = ImmutableArray<string>.Empty;
    private string[] labelBuffer = Array.Empty<string>();
    private FixtureKind[] kinds = Array.Empty<FixtureKind>();
    private ImmutableArray<Guid>[] pieces = Array.Empty<ImmutableArray<Guid>>();
    private RigModels[] rigModels = Array.Empty<RigModels>();
    private FixtureHanging[] hangings = Array.Empty<FixtureHanging>();
    private bool[] onRail = Array.Empty<bool>();
    private bool[] onBlock = Array.Empty<bool>();
    private int[] railIndex = Array.Empty<int>();
    private StripArrangement.Placed?[] stripPlacements = Array.Empty<StripArrangement.Placed?>();
    private float?[] heightOverrides = Array.Empty<float?>();
    private BlockModels blockModels = BlockModels.BuiltIn;
    private RigPlacement[] placements = Array.Empty<RigPlacement>();
    private bool[] placedFlags = Array.Empty<bool>();
    private BlockMount?[] blockMounts = Array.Empty<BlockMount?>();
    private float?[] mountHeights = Array.Empty<float?>();
    private ImmutableArray<Vector3> positions = ImmutableArray<Vector3>.Empty;
    private Dictionary<Guid, ShownPlace> shownPlaces = new();
    private ImmutableArray<ScenePlace> places = ImmutableArray<ScenePlace>.Empty;
    private VisualiserLayout layout = VisualiserLayout.Empty;
    private RigTruss truss = RigTruss.None(VisualiserLayout.Empty);
    private BlockSet blocks = BlockSet.Empty;
    private MovingHeadRig[] railRigs = Array.Empty<MovingHeadRig>();
    private int[] railSlots = Array.Empty<int>();
    private bool needsFit = true;
    /// <summary>
    /// Starts at 4:3 and is the aspect passed to camera fitting, projection and screen rays.
    /// </summary>
    private float scaleAspect = 1.3333334f;
    private float pixelScale = 1f;
    /// <summary>
    /// Ordinal comparers make gobo keys match by exact characters, with no culture or case folding.
    /// </summary>
    private HashSet<string> goboRequested = new(StringComparer.Ordinal);
    private ImmutableDictionary<string, byte[][]> goboCache = ImmutableDictionary.Create<string, byte[][]>(StringComparer.Ordinal);
    private readonly HashSet<string> goboFailed = new(StringComparer.Ordinal);
    private ImmutableArray<Guid> selectedIds = ImmutableArray<Guid>.Empty;
    private int frameBudget = 100;

    /// <summary>
    /// The order matters. Settings are null-checked before the viewpoint and angles are read from
    /// them, and those values frame the first camera. The raw dispatch is wrapped before the
    /// editors receive it. Registration with the show host comes last, so the host sees a fully
    /// built instance.
    /// </summary>
    public VisualiserViewModel(
        IShowSessionHost shows,
        IFixtureStore fixtureStore,
        IFixturePresenterCache presenters,
        IFixtureSelection selection,
        OutputFrameMirror mirror,
        FixtureModelLibrary models,
        IScheduler uiScheduler,
        IScreenCatchUp screenCatchUp,
        IBackgroundWork work,
        IOutputFrameClock outputClock,
        IConfigurationStore config,
        IUndoableDispatch undoable,
        IModeService mode,
        ILocalizationViewModel localization,
        IAppSettings settings,
        IDialogManager dialogs,
        ITimingProvider timing,
        IGdtfFixtureLookup? gdtf = null,
        ModelPictures? pictures = null,
        StageAsShown? stage = null)
    {
        this.stage = stage ?? new StageAsShown();
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // A stored viewpoint outside the enum falls back to its default value.
        viewpoint = Enum.IsDefined(settings.VisualiserViewpoint) ? settings.VisualiserViewpoint : default;
        // When the settings hold no saved yaw and pitch, the pattern fails and the orbit starts
        // from the default angles.
        viewAngles = settings.VisualiserOrbitAngles is (float yaw, float pitch)
            ? OrbitCamera.OrbitAngles(yaw, pitch)
            : OrbitCamera.OrbitStartAngles;
        framedModels = FramedModels.Of(viewpoint, ViewAngles, Array.Empty<StageFixture>(), null);
        // All three cameras start as the same fit over an empty fixture set, orthographic when
        // IsPerspective is false.
        orbitCamera = targetCamera = fittedCamera = OrbitCamera.Fit(framedModels, !IsPerspective, scaleAspect, 0f, 1f, 0f, 0f);
        this.outputClock = outputClock ?? throw new ArgumentNullException(nameof(outputClock));
        this.config = config ?? throw new ArgumentNullException(nameof(config));
        // The editors below get this wrapped dispatch, which also carries CurrentTruss and
        // CurrentShow, not the raw one passed in.
        this.undoable = new VisualiserDispatch(undoable ?? throw new ArgumentNullException(nameof(undoable)), CurrentTruss, CurrentShow);
        this.screenCatchUp = screenCatchUp;
        // Stored once, so the catch-up registration in IsActive always passes these same delegate
        // instances.
        behindCheck = IsBehind;
        catchUpStep = CatchUpScreen;
        this.fixtureStore = fixtureStore;
        this.presenters = presenters;
        this.selection = selection;
        this.mirror = mirror;
        this.models = models;
        this.work = work;
        this.gdtf = gdtf;
        this.uiScheduler = uiScheduler;
        renderAction = Render;
        applySceneAction = ApplyPendingScene;
        applySelectionAction = ApplyPendingSelection;
        // Each mirrored frame queues a render through QueueRender.
        frameSource = new VisualiserFrameSource(mirror, QueueRender);
        this.presenters.SelectionChanged += OnPresenterSelectionChanged;
        blockEditor = new VisualiserBlockEditor(this, mode, this.undoable, localization, dialogs, timing);
        this.pictures = pictures;
        fixtureEditor = new VisualiserFixtureEditor(this, this.undoable, localization, settings, pictures);
        sessionRegistration = shows.Register(this);
    }

    /// <summary>
    /// Raised when the cursor is placed, moved or lifted.
    /// </summary>
    public event Action? AimBallChanged;

    public VisualiserBlockEditor BlockEditor => blockEditor;

    public VisualiserFixtureEditor FixtureEditor => fixtureEditor;

    public VisualiserFrameSource FrameSource => frameSource;

    public ShowSessionPhase Phase => ShowSessionPhase.Views;

    /// <summary>
    /// Gets whether the panel shows live output, <see langword="true"/> once a merged frame has been drawn.
    /// </summary>
    public bool ShowsTheWire => isActive && Drawn is { } drawn && drawn.MergeFrame > 0;

    public bool IsActive
    {
        get => isActive;
        set
        {
            // Returns early on a repeated value, so the subscriptions below are never created
            // twice.
            if (isActive == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref isActive, value, nameof(IsActive));
            if (value)
            {
                // The current state is applied at once, so the view does not wait for the next
                // store change.
                ApplyFixtureState(fixtureStore.Current);
                fixtureStateSubscription = fixtureStore.StateChanged
                    .ObserveOn(uiScheduler)
                    .Subscribe(ApplyFixtureState);
                // DistinctUntilChanged lets only real layout changes reach ApplyLayout;
                // configuration changes that leave the layout alone are dropped.
                layoutSubscription = config.StateChanged
                    .Select(LayoutOf)
                    .DistinctUntilChanged()
                    .ObserveOn(uiScheduler)
                    .Subscribe(ApplyLayout);
                // Stage inputs are deduplicated with their own comparer before they are applied on
                // the UI scheduler.
                stageInputsSubscription = config.StateChanged
                    .Select(StageInputsOf)
                    .DistinctUntilChanged(StageInputsComparer.Instance)
                    .ObserveOn(uiScheduler)
                    .Subscribe(ApplyStageInputs);
                mirror.Start();
                Resync();
                FixtureEditor.ConfigurePreviewWindow();
                Reframe(false);
                // ??= keeps a single catch-up registration; switching off disposes it and sets it
                // back to null.
                catchUpRegistration ??= screenCatchUp.Register(behindCheck, catchUpStep);
            }
            else
            {
                // Open gestures and the pick are cleared before the feeds stop, so nothing is left
                // pointing at fixtures that no longer update.
                CancelMove();
                CancelBlockDrag();
                SetPicked(null);
                layoutSubscription?.Dispose();
                layoutSubscription = null;
                stageInputsSubscription?.Dispose();
                stageInputsSubscription = null;
                pendingFrames = 0;
                screenBound = false;
                FrameSource.NotifyUiForEveryFrame = false;
                catchUpRegistration?.Dispose();
                catchUpRegistration = null;
                FrameSource.Unbind();
                // The mirror is stopped, and the fixture-state feed is dropped last.
                mirror.Stop();
                fixtureStateSubscription?.Dispose();
                fixtureStateSubscription = null;
            }
        }
    }

    public IVisualiserScreen? Screen
    {
        get => screen;
        set
        {
            // Volatile.Write publishes the new screen with release semantics for threads that read
            // the field.
            Volatile.Write(ref screen, value);
            // The drawn flags are cleared, so nothing drawn for the previous screen is reused.
            drawnReady = false;
            lastDrawn = null;
            if (value != null)
            {
                pictures?.EnsureAsync();
                QueueRender();
                ScreenChanged();
                return;
            }

            // A null screen clears what was shown.
            ClearScreen();
        }
    }

    public void ScreenChanged()
    {
        // A render is only tried while a screen is bound; if it fails, the screen is cleared.
        if (screenBound && !TryRender())
        {
            ClearScreen();
        }
    }

    /// <summary>
    /// The last drawn scene is preferred; the built scene stands in until something has been drawn.
    /// </summary>
    public StageScene? Scene => Drawn?.Scene ?? builtScene;

    public ImmutableArray<Guid> FixtureIds => fixtureIds;

    /// <summary>
    /// Gets the fixture ids of the piece the fixture at <paramref name="index"/> belongs to, or that fixture alone.
    /// </summary>
    public ImmutableArray<Guid> PieceOf(int index)
    {
        // The uint casts reject negative indexes as well: -1 becomes 4294967295, which is never
        // below a length. An empty piece entry falls back to the fixture alone.
        if ((uint)index < (uint)pieces.Length && pieces[index].Length > 0)
        {
            return pieces[index];
        }

        // An index outside fixtureIds gives an empty array.
        return (uint)index < (uint)fixtureIds.Length
            ? ImmutableArray.Create(fixtureIds[index])
            : ImmutableArray<Guid>.Empty;
    }

    public ImmutableArray<string> FixtureNames => fixtureNames;

    public ImmutableArray<string> FixtureAddresses => fixtureAddresses;

    public ImmutableArray<ScenePlace> Places => places;

    public BlockSet Blocks => blocks;

    public bool IsMoving => move is not null;

    /// <summary>
    /// Gets how far the open gesture has shifted along the axis the view hides, or <see langword="null"/>.
    /// </summary>
    public float? ShiftDistance
    {
        // The checks run in this order: cursor drag, a block drag that is shifting, a fixture
        // move, then any block drag, whose distance may be null.
        get
        {
            if (ballDrag is { } drag)
            {
                return drag.ShiftDistance;
            }

            if (blockDrag is { IsShifting: true } shifting)
            {
                return shifting.ShiftDistance;
            }

            if (move is { } moving)
            {
                return moving.Drag.ShiftDistance;
            }

            return blockDrag?.ShiftDistance;
        }
    }

    /// <summary>
    /// The cursor drag comes first, then the fixture move, then the block drag.
    /// </summary>
    public VisualiserViewpoint? DragView => (ballDrag ?? move?.Drag ?? blockDrag?.Drag)?.View;

    public string? ShiftLabel =>
        ShiftDistance is float distance && DragView is VisualiserViewpoint view
            ? ShiftText(view, distance, BlockEditor.Localization)
            : null;

    private static string ShiftText(VisualiserViewpoint view, float distance, ILocalizationViewModel localization)
    {
        // Rounds to one decimal, away from zero. In Top view, 1.25 gives 1.3 and picks the higher
        // key. In Side view, -0.74 gives -0.7, picks stage left and shows 0.7. A value that rounds
        // to -0 still compares >= 0, so it counts as positive.
        double rounded = Math.Round((double)distance, 1, MidpointRounding.AwayFromZero);
        bool positive = rounded >= 0d;
        string key = view switch
        {
            VisualiserViewpoint.Top => positive ? "VisualiserShiftHigher" : "VisualiserShiftLower",
            VisualiserViewpoint.Side => positive ? "VisualiserShiftStageRight" : "VisualiserShiftStageLeft",
            _ => positive ? "VisualiserShiftUpstage" : "VisualiserShiftDownstage",
        };
        // When no localized string exists, the key itself is returned; string.Format leaves it
        // unchanged because the extra argument is ignored.
        return string.Format(
            CultureInfo.CurrentCulture,
            localization.FindLocalizedStringOrReturnTheKey(key),
            Math.Abs(rounded).ToString("0.0", CultureInfo.CurrentCulture));
    }

    public OrbitCamera Camera => orbitCamera;

    public OrbitCamera? ShownCamera => dy?.Camera;

    public StageScene? ShownScene => dy?.Scene;

    /// <inheritdoc/>
    public Vector3? AimBall
    {
        get => aimBall;
        set
        {
            Vector3? previous = aimBall;
            // Setting the same value is a no-op and raises no event.
            if (previous == value)
            {
                return;
            }

            // Only placing or lifting the cursor reconfigures the preview window; moving it does
            // not.
            bool toggled = previous.HasValue != value.HasValue;
            aimBall = value;

            // A lifted cursor ends any drag of it.
            if (!value.HasValue)
            {
                ballDrag = null;
            }

            if (toggled)
            {
                FixtureEditor.ConfigurePreviewWindow();
            }

            // Raised for every real change, including a lift.
            AimBallChanged?.Invoke();
        }
    }

    /// <summary>
    /// Gets the aiming targets of <paramref name="fixtures"/> in the scene drawn last, sorted by
    /// <see cref="CompareInShowOrder"/>; none when nothing has been drawn.
    /// </summary>
    /// <param name="fixtures">
    /// The selection's fixture ids.
    /// </param>
    public IReadOnlyList<AimTarget> AimTargetsOf(IReadOnlyCollection<Guid> fixtures)
    {
        List<AimTarget> targets = new(fixtures.Count);
        // The list is empty when nothing has been drawn.
        if (Drawn is not { } drawn)
        {
            return targets;
        }

        StageScene scene = drawn.Scene;

        // Each slot is aimed once; fixtures without pan or tilt are left out.
        HashSet<int> aimed = new();
        foreach (Guid id in fixtures)
        {
            // aimed.Add keeps duplicate ids or ids sharing a slot to one target. The bounds checks
            // cover the drawn scene and profiles, whose lengths may differ from the current id
            // map.
            if (idToIndex.TryGetValue(id, out int i) && aimed.Add(i) &&
                (uint)i < (uint)scene.Fixtures.Length && (uint)i < (uint)profiles.Length)
            {
                FixtureProfile profile = profiles[i];
                // Fixtures with neither pan nor tilt cannot be aimed and are left out.
                if (profile.Pan is not null || profile.Tilt is not null)
                {
                    // The target carries the state sent for that slot in the drawn frame.
                    targets.Add(new(fixtureIds[i], scene.Fixtures[i].Rig, profile, drawn.SentState(i)));
                }
            }
        }

        targets.Sort(CompareInShowOrder);
        return targets;
    }

    /// <summary>
    /// Gets where the cursor starts for <paramref name="fixtures"/>: the mean floor hit of their beams when it lies
    /// well inside the view, else the point the screen plane gives for the view centre.
    /// </summary>
    /// <param name="fixtures">
    /// The selection's fixture ids.
    /// </param>
    public Vector3 StartingPoint(IReadOnlyCollection<Guid> fixtures)
    {
        OrbitCamera? camera = ShownCamera;

        // With no floor hits, the centroid is the stage origin.
        Vector3 centroid = CentroidOfHits(fixtures) ?? Vector3.Zero;
        Vector2 screen = default;
        // && binds tighter than ||, so a null camera returns the centroid and the fallback never
        // runs without a camera. A centroid that projects to (0.95, 0.1) fails the 0.9 test and
        // uses the screen plane instead.
        return
            camera is null ||
            StageGeometry.TryProject(camera, scaleAspect, centroid, ref screen) &&
                MathF.Abs(screen.X) <= 0.9f && MathF.Abs(screen.Y) <= 0.9f
            ? centroid

            // Off the view or without floor hits: the screen plane through the stage origin.
            : ScreenPlaneDrag.Point(camera, scaleAspect, dx, Vector3.Zero, Vector2.Zero, Vector3.Zero);
    }

    /// <summary>
    /// The mean of <paramref name="fixtures"/>'s beams' <see cref="StageGeometry.FloorHit"/> hits; <see langword="null"/> with none.
    /// </summary>
    private Vector3? CentroidOfHits(IReadOnlyCollection<Guid> fixtures)
    {
        Vector3 centroid = Vector3.Zero;
        int hits = 0;
        // Uses AimTargetsOf, so the same deduplication and pan/tilt filter apply; beams that never
        // reach the floor add nothing.
        foreach (AimTarget target in AimTargetsOf(fixtures))
        {
            MovingHeadPose pose = target.Rig.Pose(target.Current);
            if (StageGeometry.FloorHit(pose.LensPosition, pose.BeamDirection) is { } at)
            {
                centroid += at;
                hits++;
            }
        }

        // Floor hits at (0,0,2) and (2,0,4) give (1,0,3).
        return hits > 0 ? centroid / hits : null;
    }

    /// <summary>
    /// Starts a drag of the cursor at a press; any fixture move or block drag is cancelled first.
    /// </summary>
    /// <param name="pressNdc">
    /// The press within the viewport, centre zero.
    /// </param>
    public bool BeginBallDrag(Vector2 pressNdc)
    {
        // Needs both a cursor and a shown camera; otherwise it returns false without cancelling
        // anything.
        if (AimBall is not { } ball || ShownCamera is not { } camera)
        {
            return false;
        }

        // Cancelling first leaves the cursor drag as the only open gesture.
        CancelMove();
        CancelBlockDrag();

        gxrInit(camera, ball, pressNdc);
        return true;
    }

    /// <summary>
    /// The drag takes a copy of the current scaleAspect and uses the cursor point as its grip.
    /// </summary>
    private void gxrInit(OrbitCamera camera, Vector3 ball, Vector2 pressNdc) =>
        ballDrag = new(camera, scaleAspect, dx, ball, pressNdc, null);

    /// <summary>
    /// Moves the open cursor drag and gets the cursor's new point, or <see langword="null"/> with no drag open.
    /// </summary>
    public Vector3? BallDragTo(Vector2 pointerNdc, bool shift)
    {
        // The drag is moved and its point returned, but AimBall itself is not changed here.
        ViewDrag? drag = ballDrag;
        if (drag is null)
        {
            return null;
        }

        drag.MoveTo(pointerNdc, shift);
        return drag.Point;
    }

    /// <summary>
    /// Closes the open cursor drag. The cursor rests where it was placed.
    /// </summary>
    public void EndBallDrag() => ballDrag = null;

    /// <summary>
    /// Gets whether a cursor drag is open.
    /// </summary>
    public bool IsBallDragging => ballDrag is not null;

    /// <summary>
    /// A click's candidate for the cursor's placement: the stage hit it struck, else the floor, else the screen plane
    /// through the cursor.
    /// </summary>
    public Vector3? BallClickPoint(Vector2 ndc)
    {
        // Returns null until a scene and camera have been drawn.
        if (Drawn is not (StageScene scene, OrbitCamera camera))
        {
            return null;
        }

        (Vector3 origin, Vector3 direction) = StageGeometry.ScreenRay(camera, scaleAspect, ndc);
        // A floor pick uses the exact ray-floor intersection. Other hits step along the ray by the
        // hit distance: origin (0,5,0), direction (0,-1,0) and distance 3 give (0,2,0).
        if (StagePicking.Pick(scene, camera, scaleAspect, ndc) is StageHit hit && hit.Kind != StageHitKind.Nothing)
        {
            return hit.Kind == StageHitKind.Floor && StageGeometry.FloorHit(origin, direction) is { } floor
                ? floor
                : origin + (direction * hit.Distance);
        }

        // Even when picking strikes nothing, the ray may still meet the floor.
        if (StageGeometry.FloorHit(origin, direction) is { } hidden)
        {
            return hidden;
        }

        // No floor under the pointer: the point on the screen plane through the cursor.
        Vector3 grip = AimBall ?? Vector3.Zero;
        return ScreenPlaneDrag.Point(camera, scaleAspect, dx, grip, ndc, grip);
    }
}
