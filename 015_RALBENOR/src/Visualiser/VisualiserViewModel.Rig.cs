/*
 * Rebuilds the visualiser's per-fixture render data whenever the fixture store hands over a new
 * fixture collection, and drives rig placement, block lifting, camera fitting, beam overrides and
 * frame publishing from that data. ResolveRig sorts the patch, folds LED strip records into runs,
 * builds one profile per run and fills parallel arrays in which index i always means run i. It
 * then maps every fixture id to its run, places the runs, indexes gobo images and refreshes the
 * scene. Lift and drag code rewrites rigPlacements and renderRigs and sets rigsDirty. Publish
 * copies rigs and masks only when their dirty flags are set, then hands a stamped VisualiserInputs
 * to FrameSource.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Gobos;
using RALBENOR.Rendering.Stage.Profiles;
using RALBENOR.Rendering.Stage.Visualiser;
using RALBENOR.Visualiser.Pipeline;

namespace RALBENOR.Visualiser;

public sealed partial class VisualiserViewModel
{
    private void ResolveRig(FixtureStoreState storeState)
    {
        // Rebuilds only when the store holds a different collection instance; the same instance
        // means nothing changed. Any pending lift or drag is dropped because it holds indexes into
        // the arrays about to be replaced.
        if (!ReferenceEquals(storeState.Fixtures, fixtures))
        {
            fixtures = storeState.Fixtures;
            blockLift = null;
            blockDrag = null;
            liftTruss = null;

            // Sorting by universe, then base address, then id gives a deterministic run order, so
            // run indexes stay stable for an unchanged patch.
            FixtureRecord[] patched = [.. storeState.Fixtures.Values
                .OrderBy(f => f.Universe).ThenBy(f => f.BaseAddress).ThenBy(f => f.Id)];
            FixtureRecord[][] runs = GroupStrips(patched);
            // The first record of each run stands for the whole run in every parallel array built
            // below.
            FixtureRecord[] members = [.. runs.Select(run => run[0])];

            int fixtureCount = members.Length;
            ImmutableArray<FixtureProfile>.Builder profilesBuilder = ImmutableArray.CreateBuilder<FixtureProfile>(fixtureCount);
            ImmutableArray<ImmutableArray<WheelCapability>>.Builder gobosBuilder = ImmutableArray.CreateBuilder<ImmutableArray<WheelCapability>>(fixtureCount);
            RigModels[] rigModels = new RigModels[fixtureCount];
            FixtureHanging[] hanging = new FixtureHanging[fixtureCount];
            FixtureFootprint[] footprints = new FixtureFootprint[fixtureCount];
            string[] patchKeys = new string[fixtureCount];
            FixtureKind[] patchKinds = new FixtureKind[fixtureCount];
            bool[] emitters = new bool[fixtureCount];
            bool[] strips = new bool[fixtureCount];
            int[] pixelCounts = new int[fixtureCount];
            float?[] beamPositionerCaps = new float?[fixtureCount];
            for (int i = 0; i < fixtureCount; i++)
            {
                patchKeys[i] = FixtureTypeKey.Of(members[i]);
                FixtureModelChoice choice = renderSettings.VisualiserModelChoiceOf(patchKeys[i]);
                // A strip run builds one profile from all of its records, while any other fixture
                // builds from its definition. Both use the model kind chosen for the fixture type,
                // and the profile is then inverted if that type's invert setting asks for it.
                FixtureProfile built = InvertedProfile(
                    members[i].LedStripId != Guid.Empty
                        ? FixtureProfileBuilder.BuildStrip(runs[i], FixtureModelLibrary.KindOf(choice))
                        : FixtureProfileBuilder.Build(members[i], definitions, FixtureModelLibrary.KindOf(choice)),
                    renderSettings.VisualiserInvertOf(patchKeys[i]));
                profilesBuilder.Add(built);
                BeamOptics optics = built.Optics;
                // Holds a fixed beam angle only for profiles without zoom whose optics are not
                // glow-only. ApplyBeamOverrides accepts an override only where this value is
                // present.
                beamPositionerCaps[i] = built.Beam.Zoom is { } ? null
                    : optics.GlowOnly ? null : optics.FixedFullAngleDegrees;
                // With a manual model choice, the profile is rebuilt without the chosen kind, so
                // patchKinds keeps the kind the patch itself yields rather than the chosen one.
                patchKinds[i] = choice == FixtureModelChoice.AutoDetect
                    ? built.Kind
                    : members[i].LedStripId != Guid.Empty ? FixtureProfileBuilder.BuildStrip(runs[i]).Kind : FixtureProfileBuilder.Build(members[i], definitions).Kind;
                gobosBuilder.Add(built.Beam.GoboWheels);
                // This model set ignores the size setting and is used only for the auto-detect
                // footprint; rigModels does take the type's size into account.
                RigModels models = rigQuality.ModelsFor(built.Kind, choice);
                rigModels[i] = rigQuality.ModelsFor(built.Kind, choice, renderSettings.VisualiserModelSizeOf(patchKeys[i]));
                hanging[i] = FixtureHanging.For(rigModels[i], built.Kind, built.Cells.Length);
                emitters[i] = built.Kind == FixtureKind.LedStrip;
                // A run counts as a strip only when its kind is LedStrip and its records share a
                // strip id; such runs get a zero-width footprint.
                strips[i] = emitters[i] && members[i].LedStripId != Guid.Empty;
                // Clamped so a profile with no cells still counts one pixel: for example, 0 cells
                // gives 1.
                pixelCounts[i] = Math.Max(built.Cells.Length, 1);
                footprints[i] = strips[i]
                    ? new FixtureFootprint(0f)
                    : choice == FixtureModelChoice.AutoDetect
                        ? FixtureFootprint.Of(models.Hung, hanging[i].DefaultLength)
                        : FixtureFootprint.Of(rigQuality.ModelsFor(patchKinds[i]).Hung,
                            FixtureKindClassifier.DefaultLengthOf(patchKinds[i], built.Cells.Length));
            }
            ImmutableArray<FixtureProfile> profiles = profilesBuilder.MoveToImmutable();
            VisualiserFrameMapper newFrameMapper = new(profiles);
            patchProfiles = profiles;

            // Every record id maps to its run, including the non-first members of a strip. For
            // example, strip records A, B and C in run 2 all map to 2.
            Dictionary<Guid, int> renderMemberOf = new(patched.Length);
            for (int i = 0; i < fixtureCount; i++)
            {
                foreach (FixtureRecord record in runs[i])
                {
                    renderMemberOf[record.Id] = i;
                }
            }

            frameMapper = newFrameMapper;
            // Set to one past the current stamp, which is the stamp the next Publish will produce.
            sceneVersion = idealStamp + 1;
            // The masks are resized to the run count and masksDirty is set, so Publish copies them
            // again.
            dynamicMask = new bool[fixtureCount];
            masksDirty = true;
            rippleDirtyStrip = new bool[fixtureCount];
            goboMask = new bool[fixtureCount];
            hiddenMask = new bool[fixtureCount];
            this.renderMemberOf = renderMemberOf;
            inputMembers = [.. runs.Select(run => run[0].Id)];
            patchNames = [.. runs.Select(RunName)];
            inputsMembers = [.. runs.Select(run => run[0].Universe.ToString(System.Globalization.CultureInfo.InvariantCulture))];
            patchStripMembers = [.. runs.Select(run => run.Select(f => f.Id).ToImmutableArray())];
            patchKeysArr = patchKeys;
            patchKindsArray = patchKinds;
            patchBeamPositionerCaps = beamPositionerCaps;
            // Cleared so that the next ApplyBeamOverrides stores a fresh array whatever the values
            // are.
            beamOverrides = default;
            patchRigModels = rigModels;
            patchHanging = hanging;
            patchEmitterKinds = emitters;
            patchStrips = strips;
            patchPixelCounts = pixelCounts;
            rigState = RigStateOf(setState.Current);
            blocks = rigQuality.Blocks;

            // The previously shown places are passed in for the layout to keep; each run's new
            // place and width are then written back under its first fixture id.
            staticPlaces = AutoLayout.PlaceKeeping(inputMembers.AsSpan(), footprints, shown);
            for (int i = 0; i < fixtureCount; i++)
            {
                shown[inputMembers[i]] = new ShownPlace(staticPlaces[i], footprints[i].Width);
            }

            (ImmutableArray<ImmutableArray<ImmutableArray<string>>> fixtureGoboImages,
                IReadOnlyDictionary<string, byte[]> cacheKeyToPath) = GoboImageKey.Index(gobosBuilder.MoveToImmutable());
            // Gobo textures whose keys the new patch no longer uses are evicted from the cache.
            distinctGobos = new HashSet<string>(cacheKeyToPath.Keys, StringComparer.Ordinal);
            goboTextureCache = goboTextureCache.RemoveRange(
                goboTextureCache.Keys.Where(IsUnusedGobo).ToArray());
            GoboSource goboSource = new(fixtureGoboImages, goboTextureCache, goboImages);

            // The decoration scene is refreshed before the pool is shown, and wheel images are
            // overlaid last using the gobo source built above.
            RefreshDecorationScene();
            ShowPoolAdvanced(setState.Current.VisualiserLayout, goboSource);
            OverlayWheelImages(cacheKeyToPath, goboSource.HasGoboWheel);
        }
    }

    /// <summary>
    /// Records stay in sorted order, and a strip record joins the run opened by the first record
    /// with the same strip id, even when other fixtures sit between them. For example, [S1a, X,
    /// S1b] becomes [[S1a, S1b], [X]]. The lookup dictionary is created only once a strip record
    /// appears.
    /// </summary>
    private static FixtureRecord[][] GroupStrips(FixtureRecord[] patched)
    {
        List<List<FixtureRecord>> runs = new(patched.Length);
        Dictionary<Guid, int>? runOfStrip = null;
        foreach (FixtureRecord record in patched)
        {
            if (record.LedStripId != Guid.Empty)
            {
                runOfStrip ??= [];
                if (runOfStrip.TryGetValue(record.LedStripId, out int run))
                {
                    runs[run].Add(record);
                    continue;
                }
                runOfStrip[record.LedStripId] = runs.Count;
            }
            runs.Add([record]);
        }
        return [.. runs.Select(run => run.ToArray())];
    }

    /// <summary>
    /// A strip run drops a trailing " #" followed only by digits, so "Bar #3" becomes "Bar". Names
    /// such as "Bar #", "Bar #3a" or "#3" stay as they are, as does any name outside a strip; a
    /// null name becomes empty.
    /// </summary>
    private static string RunName(FixtureRecord[] run)
    {
        string name = run[0].Name ?? string.Empty;
        if (run[0].LedStripId == Guid.Empty)
        {
            return name;
        }
        int hash = name.LastIndexOf(" #", StringComparison.Ordinal);
        if (hash <= 0 || name.Length <= hash + 2 || name.AsSpan(hash + 2).IndexOfAnyExceptInRange('0', '9') >= 0)
        {
            return name;
        }
        return name[..hash];
    }

    /// <summary>The fixture ids of the patched run at <paramref name="index"/>; empty when the index is out of range.</summary>
    public ImmutableArray<Guid> MembersOf(int index)
    {
        return index >= 0 && index < patchStripMembers.Length ? patchStripMembers[index] : ImmutableArray<Guid>.Empty;
    }

    /// <summary>
    /// True when any of the ids belongs to the run at renderIndex; ids that are not in the patch
    /// are ignored.
    /// </summary>
    private bool MatchesAnyPatchOf(int renderIndex, IReadOnlyList<Guid> patchIds)
    {
        return patchIds.Any(patchId => renderMemberOf.TryGetValue(patchId, out int member) && member == renderIndex);
    }

    /// <summary>
    /// Acts only when the current layout differs from the saved truss, a scene exists and no layout
    /// restore is running. A block drag still in progress is abandoned together with its lift
    /// before the pool is shown again without a gobo source.
    /// </summary>
    private void TryPlaceOnRig(VisualiserLayout before)
    {
        VisualiserLayout current = setState.Current.VisualiserLayout;
        if (!ReferenceEquals(current, truss.Saved) && scene is not null && !restoringLayout)
        {
            if (blockDrag is not null)
            {
                blockDrag = null;
                liftTruss = null;
                blockLift = null;
            }
            ShowPoolAdvanced(current, null);
        }
    }

    /// <summary>
    /// The truss for <paramref name="layout"/>: fixtures placed on the rig keep their placement, fixtures
    /// without a placement hang at their automatic place.
    /// </summary>
    private RigTruss EffectiveTruss(VisualiserLayout layout)
    {
        List<FixturePlacement> resolved = [];
        for (int i = 0; i < inputMembers.Length; i++)
        {
            // An explicit placement always wins: only placements mounted on the rig are kept, and
            // placements with any other mount are skipped instead of being placed automatically.
            FixturePlacement? held = layout.PlacementOf(inputMembers[i]);
            if (held is not null)
            {
                if (held is { Mount: FixtureMount.OnRig })
                {
                    resolved.Add(held);
                }
                continue;
            }
            // Lights and runs without a computed static place get no automatic placement.
            if (IsLight(i) || i >= staticPlaces.Length) continue;
            // A patched run keeps its truss placement but moves to its static place with a Rig
            // mount; any other run gets a new placement at its static place.
            resolved.Add(IsPatched(i)
                ? OnTruss(i) with { Position = staticPlaces[i], Mount = FixtureMount.Rig }
                : new FixturePlacement(inputMembers[i], staticPlaces[i], 0f, FixtureMount.Rig));
        }
        return RigTruss.Of(layout, resolved, "box290");
    }

    /// <summary>
    /// The committed truss when the current layout is the saved one, otherwise the truss of the current layout.
    /// </summary>
    private RigTruss CommittedTruss()
    {
        VisualiserLayout current = setState.Current.VisualiserLayout;
        // Equality is checked by reference, so an equal copy of the saved layout still builds a
        // fresh truss.
        return ReferenceEquals(current, truss.Saved) ? truss : EffectiveTruss(current);
    }

    private void ApplyLiftOffset()
    {
        // Each position is offset from the placements captured in the lift rather than from the
        // current ones, so repeated calls with a new offset do not add up.
        if (blockLift is not { } lift || scene is not { } liftedScene) return;
        ImmutableArray<ScenePlace>.Builder places = scenePlaces.ToBuilder();
        for (int i = 0; i < lift.Indexes.Length; i++)
        {
            int index = lift.Indexes[i];
            RigPlacement placement = lift.Placements[i];
            RigPlacement moved = placement;
            moved.HangPoint = placement.HangPoint + lift.Offset;
            moved.Mount = placement.Mount is { } mount ? mount with { Point = mount.Point + lift.Offset } : null;
            rigPlacements[index] = moved;
            places[index] = new ScenePlace(lift.Places[i] + lift.Offset, placement.StandsOnSurface, true);
            renderRigs[index] = RigFor(index, rigPlacements[index]);
        }
        // Setting rigsDirty makes the next Publish rebuild its rig array from the moved rigs.
        rigsDirty = true;
        scenePlaces = places.MoveToImmutable();
        scene = liftedScene with { Set = BuildStageSet() };
        RefreshCrownRigs(lift);
    }

    /// <summary>
    /// A crown rig is needed only where a lifted fixture's drop placement differs from its current
    /// one: by standing, by orientation, or by a hang point at least PlaceEpsilon away.
    /// crownMembership stores the render index of each crown rig in the same order.
    /// </summary>
    private void RefreshCrownRigs(LayoutLift lift)
    {
        List<MovingHeadRig> rigs = new(lift.Indexes.Length);
        List<int> members = new(lift.Indexes.Length);
        for (int i = 0; i < lift.Indexes.Length; i++)
        {
            int index = lift.Indexes[i];
            RigPlacement target = DropPlacementOf(lift, i);
            RigPlacement current = rigPlacements[index];
            if (target.Standing == current.Standing
                && Vector3.Distance(target.HangPoint, current.HangPoint) < PlaceEpsilon
                && target.Orientation == current.Orientation)
            {
                continue;
            }
            rigs.Add(RigFor(index, target));
            members.Add(index);
        }
        crownRigs = rigs.ToArray();
        crownMembership = members.ToArray();
    }

    private OrbitCamera FitCamera(FramedModels framed)
    {
        // The camera fit is orthographic when the view is not in perspective.
        return OrbitCamera.Fit(framed, !IsPerspective, viewSize, fitPadding, fitMinDistance, fitMaxDistance, fitFieldOfView);
    }

    private OrbitCamera FramedCamera()
    {
        VisualiserViewpoint viewpoint = Viewpoint;
        (float, float) angles = ViewAngles;
        StageFixture[] stageFixtures = StageFixtures();
        StageScene? framedScene = scene;
        // framedModels is stored as a side effect; stage blocks are framed only while a scene
        // exists.
        framedModels = FramedModels.Of(viewpoint, angles, stageFixtures,
            framedScene is not null ? StageFraming.BlocksToFrame(framedScene.Set) : ImmutableArray<FixtureBounds>.Empty);
        return FitCamera(framedModels);
    }

    private void RefitCamera()
    {
        // The fitted camera is always updated, but the home and live cameras follow it only while
        // auto-framing is on.
        fittedCamera = FramedCamera();
        if (autoFrame)
        {
            homeCamera = fittedCamera;
            liveCamera = fittedCamera;
        }
    }

    private void ApplyBeamOverrides(VisualiserLayout layout)
    {
        int count = inputMembers.Length;
        float?[] overrides = new float?[count];
        foreach (FixturePlacement placement in layout.Placements)
        {
            // An override applies only when the id maps to a run, is that run's first fixture and
            // the run has a fixed beam cap. Overrides placed on later strip members are therefore
            // ignored.
            if (placement.BeamDegrees is { } degrees
                && renderMemberOf.TryGetValue(placement.FixtureId, out int member)
                && member < count
                && inputMembers[member] == placement.FixtureId
                && member < patchBeamPositionerCaps.Length
                && patchBeamPositionerCaps[member].HasValue)
            {
                overrides[member] = degrees;
            }
        }
        // The existing array is kept when the values are unchanged, and replaced when they differ
        // or none has been set yet.
        if (beamOverrides.IsDefault || !beamOverrides.AsSpan().SequenceEqual(overrides, comparer: null))
        {
            beamOverrides = ImmutableCollectionsMarshal.AsImmutableArray(overrides);
        }
    }

    /// <summary>
    /// Publishes the present scene and poses into the camera's <see cref="FrameSource" /> and returns the stamp.
    /// </summary>
    private long Publish(bool flush = false)
    {
        // Without a scene or a frame mapper nothing is published, and the last stamp is returned
        // unchanged.
        if (scene is not { } sampledScene || frameMapper is not { } sampledMapper)
        {
            return idealStamp;
        }

        long stamp = ++idealStamp;
        if (flush) flushedStamp = stamp;
        if (rigsDirty || shownRigs.IsDefault)
        {
            // Layout rigs come first and crown rigs are appended after them, so crown rig k sits
            // at renderRigs.Length + k, and shownRigMemberOf[k] gives its render index.
            MovingHeadRig[] assembled = new MovingHeadRig[renderRigs.Length + crownRigs.Length];
            renderRigs.CopyTo(assembled, 0);
            crownRigs.CopyTo(assembled, renderRigs.Length);
            shownRigs = ImmutableCollectionsMarshal.AsImmutableArray(assembled);
            shownRigMemberOf = [.. crownMembership];
            rigsDirty = false;
        }
        if (masksDirty || shownDynamicMask.IsDefault)
        {
            // The collection expressions copy the mutable masks, so later edits reach frames only
            // after masksDirty is set again.
            shownDynamicMask = [.. dynamicMask];
            shownGoboMask = [.. goboMask];
            masksDirty = false;
        }

        FrameSource.Publish(new VisualiserInputs(stamp, sampledMapper, shownRigs, shownRigMemberOf, shownDynamicMask,
            shownGoboMask, sampledScene.Look, sampledScene.Set, sampledScene.Gobos, liveCamera, effectRigs,
            beamOverrides));
        return stamp;
    }

    private StageSet BuildStageSet()
    {
        int count = rigPlacements.Length;
        List<RigPlacement> hung = new(count);
        List<RigPlacement> standing = [];
        for (int i = 0; i < count; i++)
        {
            (rigStanding[i] ? standing : hung).Add(rigPlacements[i]);
        }
        // During a lift the lift truss replaces the rig truss, and placements are split into hung
        // and standing according to rigStanding.
        return VisualiserStage.Build(liftTruss ?? rigTruss, blocks, CollectionsMarshal.AsSpan(hung), CollectionsMarshal.AsSpan(standing))
            with { SelectedBlocks = SelectedStageBlocks(), Ghost = GhostOf(ghostBlock) };
    }

    public bool IsDraggingBlock => blockDrag is not null;

    public bool BeginBlockDrag(BlockSelection block, Vector2? grabNdc = null)
    {
        ArgumentNullException.ThrowIfNull(block);

        // Any move or drag in progress is cancelled before anything is checked, so a false return
        // still leaves no move or drag running.
        CancelMove();
        CancelBlockDrag();
        VisualiserLayout layout = savedLayout;
        if (scene is null || BlockDragWorldPoint(layout, block) is not { } floorPoint) return false;
        // Blocks that build the truss, and blocks that cannot be located, cannot be dragged.
        if (BlockBuildsTruss(layout, block) || LocateBlock(block).Item2 < 0) return false;

        bool dragsSelection = BlockEditor.IsSelected(block);
        ImmutableArray<BlockSelection> moving = dragsSelection
            ? MovableSelected(layout, BlockEditor.SelectedBlocks)
            : [block];

        OrbitCamera camera = ShownCamera ?? liveCamera;
        VisualiserViewpoint viewpoint = ShownCamera is null ? Viewpoint : holdViewpoint;
        // The grab point is the given screen point or, if none is given, the projection of the
        // block's floor point.
        Vector2 ndc = grabNdc ?? StageGeometry.Project(camera, viewSize, floorPoint);
        Vector3 handPoint = ScreenPlaneDrag.Point(camera, viewSize, viewpoint, floorPoint, ndc, floorPoint);
        BlockMove candidate = ProposeMove(moving, layout, floorPoint, camera, viewpoint, handPoint, ndc, true);

        if (dragsSelection)
        {
            int held = candidate.HeldIndex;
            // When a selection is dragged, every other decorative projected placement is lifted
            // with it, except the held one; this needs a drawn scene and camera, and the drag is
            // refused without them.
            int[] climb = [.. DecorativeProjectedPlacementIndexes().Where(p => p != held)];
            if (climb.Length > 0)
            {
                if (Drawn is not (StageScene renderedScene, OrbitCamera renderedCamera)) return false;
                blockLift = LiftBlocks(renderedScene, renderedCamera, viewpoint, climb, -1, floorPoint, handPoint, ndc, held);
            }
        }
        // The drag is recorded only after the move and any lift have been computed; a lift is
        // published at once so it shows before the first drag step.
        blockDrag = candidate;
        if (blockLift is not null)
        {
            PublishLift();
        }
        return true;
    }
}
