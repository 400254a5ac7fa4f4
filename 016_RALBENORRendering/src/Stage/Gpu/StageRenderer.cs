/*
 * Renders a stage scene each frame through the backend. Render reallocates its render targets only
 * when the size changes, rebuilds the gobo atlas only when a different gobo source instance
 * arrives, and fills a per-frame constants block from the camera and look. It then records one
 * stage pass into an HDR target, multisampled and resolved when MSAA is on. When the camera matrix
 * inverts, landing layers, composite, beams and bloom draw into that HDR target, and a tonemap
 * always writes the LDR target that is returned. Static helpers derive fixture emission, cell lens
 * placement and beam cone geometry.
 */
using System;
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Stage.Gobos;
using RALBENOR.Utils.Analytics;

namespace RALBENOR.Rendering.Stage.Gpu;

/// <summary>
/// Renders a <see cref="StageScene"/> through an <see cref="IRhi"/>: one stage pass (grid, fixtures), then the
/// landing layers, beams and bloom, then a tonemap into the returned colour target.
/// </summary>
public sealed partial class StageRenderer : IDisposable
{
    /// <summary>
    /// HDR format for the payload and multisampled colour targets, and one of the two formats the
    /// sample count is clamped against.
    /// </summary>
    internal const TextureFormat

        HdrColourFormat = TextureFormat.Rgba16Float;

    internal const TextureFormat

        DepthFormat = TextureFormat.Depth32Float;

    internal const TextureFormat

        LdrColourFormat = TextureFormat.Rgba8Unorm;

    /// <summary>
    /// Only a request: the constructor lowers it to what the backend supports for both the HDR
    /// colour and the depth format.
    /// </summary>
    public const int
        DefaultMsaaSamples = 4;

    internal const int

        ConstantsSlot = 0;

    /// <summary>
    /// Used in ComputeBeamCones to keep the shoulder cosine at least 8e-5 above the edge cosine, so
    /// the two cones never coincide.
    /// </summary>
    private const float

        Epsilon = 1e-5f;

    internal const float
        HalfScale = 0.5f;

    private const float

        FarPlane = 80f;

    private const float

        DegreesToRadians = MathF.PI / 180f;

    private const int

        MaxDecks = 8;

    /// <summary>
    /// Each deck takes two Vector4 slots: placement with half extents, then rotation and drawn
    /// height.
    /// </summary>
    private const int

        DeckVectorCount = MaxDecks * 2;

    private readonly IRhi Rhi;

    private readonly StageGridRenderer Floor;

    private readonly StageSceneRenderer Stage;

    private readonly BeamRenderer? VolumetricPass;

    private readonly StageLandingRenderer? Landing;

    private readonly BloomPass Composite;

    private readonly TonemapPass ToneMap;

    private GoboAtlas? goboAtlas;

    private readonly ResourceHolder? goboFields;

    private GoboSource? goboSource;

    /// <summary>
    /// Per-frame constant block. TryConfigureCamera and UploadDecks write it, and Render hands its
    /// raw bytes to the stage and landing passes.
    /// </summary>
    private BeamConstants frameConstants;

    /// <summary>
    /// Render targets sized to targetWidth by targetHeight. The multisampled pair exists only when
    /// MsaaSamples is above 1, and default handles count as invalid.
    /// </summary>
    private TextureHandle

        payload, depth, lit, msaaColour, msaaDepth;

    private int targetWidth,
        targetHeight;

    private bool

        disposed;

    /// <summary>Whether the previous frame's camera matrix could be inverted.</summary>
    private bool

        cameraValidLastFrame = true;

    /// <param name="rhi">the backend the passes record into</param>
    /// <param name="msaaSamples">MSAA sample count; a power of two, 1 for none</param>
    public StageRenderer(IRhi rhi, int msaaSamples = DefaultMsaaSamples)
        : this(rhi, true, msaaSamples, true) { }

    /// <param name="rhi">the backend the passes record into</param>
    /// <param name="drawBeams">whether the beam and landing passes are created</param>
    /// <param name="msaaSamples">MSAA sample count; a power of two, 1 for none</param>
    /// <param name="enableDisplacement">passed on to the beam renderer</param>
    internal StageRenderer(IRhi rhi, bool drawBeams, int msaaSamples = DefaultMsaaSamples, bool enableDisplacement = true)
    {
        ArgumentNullException.ThrowIfNull(rhi);

        // n & (n - 1) clears the lowest set bit, so it is zero only for powers of two: 4 gives 4 &
        // 3 = 0 and passes, 6 gives 6 & 5 = 4 and throws. 1 passes because 1 & 0 = 0.
        if (msaaSamples < 1 || ((msaaSamples & (msaaSamples - 1)) != 0))
            throw new ArgumentOutOfRangeException(nameof(msaaSamples), msaaSamples, "MSAA sample count must be at least 2 and a power of two.");

        if (!rhi.Supports3DPipelineState)
            throw new NotSupportedException($"Stage rendering requires 3D stencil pipeline state; backend {rhi.BackendKind} reports it unavailable.");

        Rhi = rhi;

        // A request of 1 skips the backend query. Otherwise, for example, a request of 8 on a
        // backend whose depth format allows 4 ends up as 4.
        MsaaSamples = msaaSamples == 1 ? 1 : Math.Min(msaaSamples, Math.Min(rhi.MaxSampleCount(HdrColourFormat), rhi.MaxSampleCount(DepthFormat)));

        Floor = new(rhi, MsaaSamples);

        Stage = new(rhi, MsaaSamples);

        // The beam and landing renderers are created together or not at all, and Render draws
        // landing layers only when both exist.
        VolumetricPass = drawBeams ? new BeamRenderer(rhi, enableDisplacement) : null;
        Landing = drawBeams ? new StageLandingRenderer(rhi) : null;

        // Fallback gobo texture and sampler for frames with no atlas, present only on backends
        // with texture arrays.
        goboFields = rhi.SupportsTextureArrays ? new ResourceHolder(rhi) : null;

        Composite = new(rhi);

        ToneMap = new(rhi);
    }

    /// <summary>The gobo atlas built from the scene's gobo source, or <c>null</c> while there is none.</summary>
    internal GoboAtlas? Gobos
        => goboAtlas;

    /// <summary>The MSAA sample count the stage pass runs with.</summary>
    public int MsaaSamples { get; }

    internal int BufferWidth
        => Stage.DrawCount;

    internal int BufferHeight
        => Stage.FixtureMeshCount;

    internal BufferHandle[] GetFixtureBuffers(FixtureModel model) => Stage.GetFixtureBuffers(model);

    /// <summary>
    /// Draws the stage and returns the tonemapped colour target. The returned target is one the renderer keeps
    /// until its next frame.
    /// </summary>
    /// <exception cref="ObjectDisposedException">the renderer is disposed</exception>
    /// <exception cref="ArgumentNullException"><paramref name="scene"/> or <paramref name="camera"/> is <c>null</c></exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="width"/> or <paramref name="height"/> is below 1</exception>
    public TextureHandle Render(
        StageScene
            scene,
        ICamera camera,
        int
            width,
        int
            height)
    {
        // The disposal check runs before argument validation, so a disposed renderer throws
        // ObjectDisposedException even for null arguments.
        ObjectDisposedException.ThrowIf(disposed, this);

            ArgumentNullException.ThrowIfNull(scene);
            ArgumentNullException.ThrowIfNull(camera);

        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        // Must run first, because every later step and the pass descriptor reference the target
        // handles.
        ResizeTargets(width, height);

        ConfigureGobos(scene);

        // Width and height are both at least 1 here, so the aspect ratio is finite and positive.
        bool cameraValid = TryConfigureCamera(scene, camera, (float)width / height);

        TrackCameraValidity(cameraValid);

        Stage.PrepareScene(scene);

        VolumetricPass?.BuildInstances(scene, goboAtlas);

        PrepareSet(scene.Set);
        // The span views the frameConstants field in place, so the passes read whatever the camera
        // and set preparation have just written.
        ReadOnlySpan<byte> constants = MemoryMarshal.AsBytes(new ReadOnlySpan<BeamConstants>(in frameConstants));
        bool msaa = MsaaSamples > 1;
        // With MSAA, the multisampled attachments are discarded once they resolve into payload and
        // depth. Without MSAA, payload and depth are rendered directly and stored.
        StoreAction scenePassResult = msaa ? StoreAction.DontCare : StoreAction.Store;
        // Depth resolves by taking sample 0 rather than filtering across samples.
        RenderPassDesc stagePass = new(
            new RenderPassColorAttachment(msaa ? msaaColour : payload, LoadAction.Clear, scenePassResult, 0f, 0f, 0f, 0f, msaa ? payload : default),
            msaa ? msaaDepth : depth,
            LoadAction.Clear,
            scenePassResult,
            0f,
            0,
            msaa ? depth : default,
            DepthResolveFilter.Sample0);
        using (ICommandEncoder stageEncoder = Rhi.BeginRenderPass(in stagePass))
        {
            stageEncoder.SetViewport(0, 0, width, height);

            // The grid needs the inverse view-projection, which is only meaningful when the camera
            // matrix inverted.
            if (cameraValid)
                Floor.Draw(stageEncoder, scene, in frameConstants.InverseViewProjection, StageGeometry.ViewDirection(camera));

            // Stage draws read the frame constants from slot 0, bound after the floor draw and
            // before the stage draws are encoded.
            stageEncoder.SetConstants(0, constants);
            Stage.EncodeDraws(stageEncoder);
            stageEncoder.End();
        }

        // With a singular camera matrix, only the cleared stage pass reaches the tonemap. Landing,
        // beams and bloom are all skipped.
        if (cameraValid)
        {
            GoboAtlas?
                atlas = goboAtlas;
            // The atlas binding is preferred. Without an atlas the fallback holder is used, and
            // the value stays null when neither exists.
            TextureSamplerPair? gobo = atlas == null ? goboFields?.Handles : atlas.Binding;
            if (Landing != null && VolumetricPass != null)
                Landing.DrawLayers(payload, depth, width, height, constants, VolumetricPass, (int)frameConstants.LightCount, gobo);
            // The order matters: landing layers, then composite, then beams over the same payload
            // and depth, and bloom last on the combined result.
            Composite.Composite(payload, width, height, scene.Look);
            VolumetricPass?.DrawBeams(payload, depth, width, height, in frameConstants, gobo);
            Composite.RunBloomChain(payload, width, height, scene.Look);
        }

        // Runs even for a singular camera, so the returned LDR target is written every frame.
        ToneMap.Tonemap(payload, lit, width, height, scene.Look.ToneShoulder);

        // Runs after all of this frame's stage draws have been encoded.
        Stage.ReleaseUnusedModels();

        return lit;
    }

    private void UploadDecks(StageSet set)
    {
        // A default ImmutableArray counts as empty, and at most MaxDecks entries are examined.
        int count = set.Decks.IsDefault ? 0 : Math.Min(set.Decks.Length, MaxDecks);
        int written = 0;

        for (int index = 0; index < count; index++)
        {
            DeckBlock deck = set.Decks[index];
            Vector2 size = deck.DrawnSize;
            (float sin, float cos) = MathF.SinCos(float.IsFinite(deck.RotationDegrees) ? deck.RotationDegrees * MathF.PI / 180f : 0f);
            // Holds the centre and the half extents of the drawn size.
            Vector4 placement = new(deck.Centre.X, deck.Centre.Y, size.X / 2f, size.Y / 2f);

            // Skipped decks do not advance written, so accepted decks stay contiguous. For
            // example, finite, NaN-centred and finite decks fill slots 0 and 1 and give a
            // DeckCount of 2.
            if (!float.IsFinite(placement.X) || !float.IsFinite(placement.Y) || !float.IsFinite(deck.DrawnHeight))
                continue;

            // Reinterprets the Decks field as DeckVectorCount Vector4 values, so deck n occupies
            // vectors 2n and 2n+1.
            Span<Vector4> decks = SpanMarshal.ReinterpretSpan<BeamConstants.FrameLightSlot, Vector4>(ref frameConstants.Decks, DeckVectorCount);
            decks[2 * written] = placement;
            // Packs the rotation as cos and -sin, followed by the drawn height.
            decks[2 * written + 1] = new Vector4(cos, -sin, deck.DrawnHeight, 0f);
            written++;
        }

        frameConstants.DeckCount = (uint)written;
    }

    public void Dispose()
    {
        // A repeated Dispose returns here, so nothing is destroyed twice.
        if (disposed)
            return;

        disposed = true;
        ReleaseTargets();
        Stage.Dispose();
        VolumetricPass?.Dispose();
        Landing?.Dispose();
        Composite.Dispose();
        goboAtlas?.Dispose();
        goboAtlas = null;
        goboFields?.Dispose();
        goboSource = null;
    }

    private void ConfigureGobos(StageScene scene)
    {
        GoboSource? source = scene.Gobos;

        // The comparison is by reference, so a mutated source that is the same instance is not
        // re-uploaded. Backends without texture arrays never build an atlas.
        if (!Rhi.SupportsTextureArrays || ReferenceEquals(source, goboSource))
            return;

        // Recorded before the checks below, so a source lacking a wheel or generic image is not
        // retried until a different instance arrives.
        goboSource = source;

        // The atlas is created only once. Later source changes reuse it through Set.
        if (goboAtlas == null)
        {
            if (source is null || !source.HasGoboWheel || !source.HasGeneric)
                return;

            goboAtlas = new(Rhi, source.Generic);
        }

        // A null source after the atlas exists empties the atlas instead of disposing it.
        if (source is null)
            goboAtlas.Set([], ImmutableDictionary<string, byte[][]>.Empty);
        else
            goboAtlas.Set(source.SlotKeys.IsDefault ? [] : source.SlotKeys, source.Images);
    }

    /// <summary>The fixture's emission scaled by the look's <see cref="StageLook.SpotStrength"/>.</summary>
    internal static Vector3 SpotEmission(in StageFixture fixture, StageLook look)
        => Emission(in fixture) * look.SpotStrength;

    /// <summary>The fixture's colour times its intensity; zero for a ghost.</summary>
    public static Vector3 Emission(in StageFixture fixture)
        => fixture.Ghost
            ? Vector3.Zero
            : fixture.State.Colour * fixture.State.Intensity;

    /// <summary>Whether the fixture draws a beam cone in the given look.</summary>
    public static bool DrawsBeam(in StageFixture fixture, StageLook look)
    {
        BeamLook
            beam = fixture.State.Beam;

        // The negated comparison also rejects a NaN iris scale.
        if (fixture.Ghost || beam.GlowOnly || !(beam.IrisScale > 0f))
            return false;

        Vector3
            direct = SpotEmission(
                in fixture,
                look);

        if (direct.X > 0f || direct.Y > 0f || direct.Z > 0f)
            return true;

        // The split colour counts only for split beams and only when the direct emission is zero.
        Vector3 split = SplitSpotEmission(in fixture, look);

        return beam.IsSplit && (split.X > 0f || split.Y > 0f || split.Z > 0f);
    }

    /// <summary>Whether a multi-cell fixture's cells lie wholly inside the scene's cell data.</summary>
    public static bool DrawsCells(StageScene scene, in StageFixture fixture)
        => fixture.IsMultiCell
           && !scene.Cells.IsDefault
           && fixture.FirstCell >= 0
           && fixture.FirstCell + fixture.CellCount <= scene.Cells.Length;

    /// <summary>One cell's colour times its intensity; zero for a ghost.</summary>
    public static Vector3 CellEmission(in StageFixture fixture, in CellLight cell)
        => fixture.Ghost
            ? Vector3.Zero
            : cell.Colour * cell.Intensity;

    /// <summary>One cell's lens centre in world space and its radius.</summary>
    public static (Vector3 centre, float radius) CellLens(in StageFixture fixture, int cell)
    {
        FixtureModel
            model = fixture
                .Rig
                .Model;

        // Three placements follow: a per-cell vertex on a path, grouped vertices averaged per
        // cell, and otherwise even slices of the emitter span.
        if (model.CellsByVertex && model.FollowsPath)
        {
            // The uint cast makes a negative cell index fail the bounds check as well.
            if ((uint)cell < (uint)model.CellPoints.Length)
            {
                return (
                    Vector3.Transform(
                        model.CellPoints[cell],
                        fixture
                            .Pose
                            .Head),
                    fixture.Rig.LensFaceRadius);
            }
        }

        if (model.CellsByVertex
            && !model.FollowsPath)
        {
            // Lens points are dealt to cells by their centre position. With 6 points and 3 cells,
            // points 0 and 1 go to cell 0, points 2 and 3 to cell 1, and points 4 and 5 to cell 2.
            if (model.CellPoints.Length > 0 && (uint)cell < (uint)Math.Max(fixture.CellCount, 1))
            {
                int
                    aperture = model.CellPoints.Length,
                    cells = Math.Max(fixture.CellCount, 1);

                Vector3
                    sum = Vector3.Zero;

                int
                    group = 0;

                for (int lens = 0; lens < aperture; lens++)
                {
                    if ((int)((lens + .5f) * cells / aperture) == cell)
                    {
                        sum += model.CellPoints[lens];
                        ++group;
                    }
                }

                // With more cells than points a cell can be empty. With 2 points and 3 cells, cell
                // 1 gets none and falls through to the emitter span. A non-empty group's radius
                // grows with the square root of its size.
                if (group > 0)
                {
                    return (
                        Vector3.Transform(
                            sum / group,
                            fixture.Pose.Head),
                        model.CellRadius * MathF.Sqrt(group));
                }
            }
        }

        (float top, float bottom)
            span = model.EmitterSpan;

        // The span is cut into CellCount slices and the cell's coordinate is its slice centre. For
        // example, top 0, bottom 1 and 4 cells give width 0.25, so cell 1 sits at 0.375.
        float
            top = span.top,
            width = (span.bottom - top) / Math.Max(fixture.CellCount, 1),
            coord = top + (cell + .5f) * width;

        Vector3
            face = new(
                0f,
                -fixture.Rig.LensForward,
                0f);

        Vector3
            axis = model.EmitterAxis;

        // Moves the lens face point along the axis so that its projection onto a unit axis equals
        // coord.
        Vector3
            position = face + axis * (coord - Vector3.Dot(face, axis));

        float
            glowRadius = CellGlowRadius(
                in fixture);

        // The radius never exceeds the lens face radius, and half a slice width is used when the
        // glow radius is not positive.
        return (
            Vector3.Transform(
                position,
                fixture.Pose.Head),
            MathF
                .Min(
                    fixture.Rig.LensFaceRadius,
                    glowRadius > 0f
                        ? glowRadius
                        : width * .5f));
    }

    /// <summary>The glow radius of the fixture's emitter; zero for a glow-only beam.</summary>
    public static float CellGlowRadius(in StageFixture fixture)
        => fixture.State.Beam.GlowOnly
            ? 0f
            : fixture.Rig.Model.EmitterGlowRadius(fixture.CellCount);

    /// <summary>The split beam's colour times intensity, scaled by the look's <see cref="StageLook.SpotStrength"/>.</summary>
    internal static Vector3 SplitSpotEmission(in StageFixture fixture, StageLook look)
        => fixture.State.Beam.SplitColour
           * fixture.State.Intensity
           * look.SpotStrength;

    /// <summary>
    /// The beam's radius at <paramref name="distanceFromLens"/> from the lens, or <c>false</c> when the fixture
    /// draws no beam.
    /// </summary>
    public static bool TryBeamRadius(in StageFixture fixture, StageLook look, float distanceFromLens, out float radius)
    {
        if (!DrawsBeam(in fixture, look))
        {
            radius = 0f;

            return false;
        }

        BeamLook
            beam = fixture.State.Beam;

        (float
            cosHalf,
            float _) = ComputeBeamCones(in beam);

        (Vector3 _,
            float w) = BeamEdgeAt(
            in fixture,
            cosHalf);

        // sqrt(1 - c²) / c is the tangent of the half angle, and the distance is measured from the
        // apex w behind the lens. A face radius of 0.1 at 45 degrees gives w = 0.1, so at distance
        // 1 the radius is 1.1 times IrisScale.
        radius = (w + distanceFromLens)
                 * MathF.Sqrt(1f - cosHalf * cosHalf)
                 / cosHalf
                 * beam.IrisScale;

        return true;
    }

    internal static (float cosHalf, float cosShoulder) ComputeBeamCones(in BeamLook beam)
    {
        // The half angle is floored at 0.5 degrees before FieldAngleScale is applied and capped at
        // 0.47π. The shoulder sits at half × (1 − EdgeSoftness).
        float
            half = MathF.Min(
                MathF.Max(
                    beam.HalfAngleDegrees,
                    .5f) * DegreesToRadians * beam.FieldAngleScale,
                MathF.PI * .47f),
            cosEdge = MathF.Cos(half),
            cosShoulder = MathF.Max(
                MathF.Cos(half * (1f - beam.EdgeSoftness)),
                cosEdge + Epsilon * 8f);

        return (cosEdge, cosShoulder);
    }

    /// <summary>The beam's half-angle in degrees, from <see cref="ComputeBeamCones"/>.</summary>
    public static float LightHalfAngleDegrees(in BeamLook beam)
        => MathF.Acos(ComputeBeamCones(in beam).cosHalf) / DegreesToRadians;

    /// <summary>
    /// Any character other than Soft or Wash scales to 0.
    /// </summary>
    internal static float BeamCharacterScale(BeamCharacter character)
        => character switch
        {
            BeamCharacter.Soft => 1f,
            BeamCharacter.Wash => 2f,
            _ => 0f
        };

    internal static (Vector3 at, float radius) BeamEdgeAt(in StageFixture fixture, float cosHalf)
        => BeamEdgeFromDirection(
            in fixture,
            fixture.Pose.
                BeamDirection,
            cosHalf);

    internal static (Vector3 at, float radius) BeamEdgeFromDirection(in StageFixture fixture, Vector3 direction, float cosHalf)
        => BeamEdgeFromRay(
            fixture
                .Pose
                .LensPosition,
            fixture
                .Rig
                .LensFaceRadius,
            direction,
            cosHalf);

    /// <summary>
    /// The apex behind the lens from which a cone of the given half-angle cosine passes through a lens face of the
    /// given radius, and its distance from the lens.
    /// </summary>
    internal static (Vector3 at, float radius) BeamEdgeFromRay(Vector3 lens, float faceRadius, Vector3 direction, float cosHalf)
    {
        // w = r / tan(half) places the apex so that the cone's edge passes through the rim of the
        // lens face.
        float
            w = faceRadius * cosHalf / MathF.Sqrt(1f - cosHalf * cosHalf);

        return (lens - direction * w, w);
    }

    private bool TryConfigureCamera(StageScene scene, ICamera camera, float aspect)
    {
        StageLook look = scene.Look;

        // System.Numerics uses row vectors, so view is applied before projection.
        frameConstants.ViewProjection = camera.View * camera.Projection(aspect);

        bool invertible = Matrix4x4.Invert(frameConstants.ViewProjection, out Matrix4x4 inverse);

        // The identity keeps the field defined, while the false return makes Render skip every
        // pass that uses the inverse.
        frameConstants.InverseViewProjection = invertible ? inverse : Matrix4x4.Identity;
        // The key light is normalised, and its w component stores 1 − ShadeStep.
        frameConstants.KeyLight = new Vector4(Vector3.Normalize(look.KeyLightDirection), 1f - look.ShadeStep);
        frameConstants.FloorParams = new Vector4(look.FloorReflectance, 0f, 0f, 0f);
        frameConstants.HazeParams = new Vector4(look.HazeDensity, 0f, 0f, 0f);

        return invertible;
    }

    private void TrackCameraValidity(bool cameraValid)
    {
        // The breadcrumb fires only on the transition from valid to invalid, not on every bad
        // frame.
        if (!cameraValid && cameraValidLastFrame)
            Breadcrumbs.Drop("stage-renderer", "camera matrix not invertible", null);

        cameraValidLastFrame = cameraValid;
    }

    private void ResizeTargets(int width, int height)
    {
        // Targets start with size 0 and invalid handles, so the first call, and any call after
        // ReleaseTargets, always allocates.
        if (width == targetWidth && height == targetHeight && lit.IsValid)
            return;

        ReleaseTargets();

        payload = Rhi.CreateTexture2D(new TextureDesc(width, height, HdrColourFormat, TextureUsage.RenderTarget | TextureUsage.Sampled | TextureUsage.Storage, 1, 1, 1));
        depth = Rhi.CreateTexture2D(new TextureDesc(width, height, DepthFormat, TextureUsage.DepthStencil | TextureUsage.Sampled, 1, 1, 1));
        lit = Rhi.CreateTexture2D(new TextureDesc(width, height, LdrColourFormat, TextureUsage.RenderTarget | TextureUsage.Sampled | TextureUsage.Storage, 1, 1, 1));

        if (MsaaSamples > 1)
        {
            // The multisampled targets are render-only attachments at MsaaSamples samples, which
            // the stage pass resolves into payload and depth.
            msaaColour = Rhi.CreateTexture2D(new TextureDesc(width, height, HdrColourFormat, TextureUsage.RenderTarget, 1, MsaaSamples, 1));
            msaaDepth = Rhi.CreateTexture2D(new TextureDesc(width, height, DepthFormat, TextureUsage.DepthStencil, 1, MsaaSamples, 1));
        }

        targetWidth = width;
        targetHeight = height;
    }

    private void ReleaseTargets()
    {
        DestroyTarget(ref payload);
        DestroyTarget(ref depth);
        DestroyTarget(ref lit);
        DestroyTarget(ref msaaColour);
        DestroyTarget(ref msaaDepth);
        // Zeroing the size forces the next ResizeTargets to recreate every target.
        targetWidth = 0;
        targetHeight = 0;
    }

    private void DestroyTarget(ref TextureHandle texture)
    {
        if (!texture.IsValid)
            return;

        Rhi.Destroy(texture);
        // Resetting to default marks the handle invalid, so a later release skips it.
        texture = default;
    }
}
