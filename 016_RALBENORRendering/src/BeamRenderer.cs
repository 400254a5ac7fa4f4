/*
 * Renders volumetric light beams in two stages. BuildInstances fills a CPU array of BeamInstance
 * records and uploads it to a storage buffer, alongside the strip instances. DrawBeams then draws
 * them. The instance lists are split by counts recorded between two appending passes. Entries
 * before _primaryCount, and strips before _secondaryCount, go into a half-resolution target; the
 * rest go into a second target at half or quarter resolution using the soft pipelines. Both
 * targets are added onto the caller's target. DrawBeams draws whatever the last BuildInstances
 * left, so that call must come first.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Gobos;
using RALBENOR.Rendering.Stage.Gpu;

/// <summary>
/// Draws instanced volumetric beams into reduced-resolution targets and composites them additively onto the
/// scene target.
/// </summary>
internal sealed partial class BeamRenderer : IDisposable
{
    /// <summary>
    /// Embedded shader resource names, loaded through ShaderLoader when a shared pipeline is first
    /// created.
    /// </summary>
    private const string BeamVertexResource = "RALBENOR.Rendering.Shaders.StageBeam.vert";
    private const string BeamFragmentResource = "RALBENOR.Rendering.Shaders.StageBeam.frag";
    private const string FullscreenTriangleVertexResource = "RALBENOR.Rendering.Shaders.FullscreenTriangle.vert";
    private const string BeamResolveFragmentResource = "RALBENOR.Rendering.Shaders.StageBeamUp.frag";
    private const string StripBeamVertexResource = "RALBENOR.Rendering.Shaders.StageStripBeam.vert";
    private const string StripBeamFragmentResource = "RALBENOR.Rendering.Shaders.StageStripBeam.frag";
    private const string BeamSoftVertexResource = "RALBENOR.Rendering.Shaders.StageBeamSoft.vert";
    private const string BeamSoftFragmentResource = "RALBENOR.Rendering.Shaders.StageBeamSoft.frag";
    private const string StripBeamSoftVertexResource = "RALBENOR.Rendering.Shaders.StageStripBeamSoft.vert";
    private const string StripBeamSoftFragmentResource = "RALBENOR.Rendering.Shaders.StageStripBeamSoft.frag";
    private const string BeamResolveSoftFragmentResource = "RALBENOR.Rendering.Shaders.StageBeamUpSoft.frag";

    /// <summary>
    /// Also the downscale factor of the first pass and of smaller soft passes, via DrawBeams and
    /// SelectPassKind.
    /// </summary>
    internal const int BeamSlotCount = 2;
    /// <summary>
    /// Used as the quarter-resolution factor for tall soft passes; a soft target built at this
    /// factor is composited with the soft resolve pipeline.
    /// </summary>
    internal const int ShadowSampleCount = 4;
    /// <summary>
    /// Compared against the target height in SelectPassKind, not against an instance count.
    /// </summary>
    internal const int MaxBeamInstances = 800;
    /// <summary>
    /// Serves both as the edge-softness threshold in NeedsSoftEdgePass and as the numerator of
    /// ComputeFadeDistance.
    /// </summary>
    internal const float ConeHalfAngleLimit = 7.5f;
    internal const float SoftEdgeMinimum = 0.3f;
    /// <summary>
    /// Upper clamp of the per-facet fade distance, and the default fade written into every instance
    /// before the soft pass overrides it.
    /// </summary>
    internal const float SoftEdgeMaximum = 0.3f;
    /// <summary>
    /// Vertex storage buffer slots: the mesh vertices go in slot 1 and the per-instance records in
    /// slot 2.
    /// </summary>
    private const int MeshSlot = 1;
    private const int InstanceSlot = 2;
    /// <summary>
    /// Fragment texture slots. In the composite pass, slot 1 holds the beam texture and slot 2 the
    /// scene source. In the beam passes, slot 3 holds the source, slot 4 the gobo atlas, and slot 5
    /// the strip texture.
    /// </summary>
    private const int CompositeSourceSlot = 1;
    internal const int CompositeLayerOne = 2;
    internal const int CompositeLayerTwo = 3;
    internal const int CompositeLayerThree = 4;
    internal const int CompositeLayerFour = 5;
    /// <summary>
    /// Segment count handed to StageMeshes.BeamCone when the cone mesh is built.
    /// </summary>
    private const int ConeSegments = 32;
    /// <summary>
    /// Written into an instance's gobo layer when no atlas layer applies; any negative layer makes
    /// AppendMovingHeadBeam treat the beam as gobo-less.
    /// </summary>
    private const float NoGoboLayer = -1f;
    /// <summary>
    /// The value of pi divided by 180, used to turn degree fields into radians.
    /// </summary>
    private const float DegreesToRadians = 0.017453292f;

    private readonly IRhi _rhi;
    private readonly PipelineHandle _beamPipeline;
    private readonly PipelineHandle _compositePipeline;
    private readonly PipelineHandle _stripPipeline;
    private readonly PipelineHandle _beamSoftPipeline;
    private readonly PipelineHandle _stripSoftPipeline;
    private readonly PipelineHandle _compositeSoftPipeline;
    private readonly SamplerHandle _sampler;
    private readonly MeshVertexBuffer _coneMesh;
    private readonly MeshVertexBuffer _stripMesh;
    private readonly InstanceBuffer _strips;
    private BufferHandle _instanceBuffer;
    /// <summary>
    /// _count is the number of filled entries in _instances. _primaryCount and _secondaryCount mark
    /// where the first appending pass ended in the beam and strip lists, so anything past them
    /// belongs to the soft pass.
    /// </summary>
    private int _count, _primaryCount, _secondaryCount;
    private readonly ResizableTarget _target;
    private readonly ResizableTarget _softTarget;
    private readonly bool _usesHardwareCompositeDepth;

    internal static int SelectPassKind(int height)
    {
        // Picks the soft target's downscale factor: heights below 800 give 2, all others give 4.
        // For example, height 1080 gives 4, so the soft target is (1080 + 3) / 4 = 270 rows tall.
        return height < MaxBeamInstances ? BeamSlotCount : ShadowSampleCount;
    }

    /// <summary>
    /// Grown only by EnsureCapacity, which keeps it the same length as the GPU instance buffer.
    /// </summary>
    private BeamInstance[] _instances = Array.Empty<BeamInstance>();

    public BeamRenderer(IRhi rhi, bool usesHardwareCompositeDepth = true)
    {
        _rhi = rhi;
        _usesHardwareCompositeDepth = usesHardwareCompositeDepth;

        // Each GetOrCreate call is keyed by a type, so its shaders and pipeline are built once per
        // shared resource set and reused by every renderer on that device. The lambdas are static
        // and use only the device they are given.
        SceneSharedResourceSet stage = rhi.SharedResources.GetOrCreate(
            typeof(BeamRenderer),
            static device =>
            {
                ShaderHandle beamVertexShader = ShaderLoader.Load(
                    device,
                    ShaderStage.Vertex,
                    BeamVertexResource);
                ShaderHandle beamFragmentShader = ShaderLoader.Load(
                    device,
                    ShaderStage.Fragment,
                    BeamFragmentResource);
                PipelineHandle beamPipeline = device.CreatePipeline(new PipelineDesc(
                    beamVertexShader,
                    beamFragmentShader,
                    TextureFormat.Rgba16Float,
                    TextureFormat.Undefined,
                    BlendMode.Additive,
                    DepthState.Disabled,
                    CullMode.None,
                    1));
                // The linear, clamp-to-edge sampler exists only in this first set and is reused
                // for every texture bound by this renderer.
                SamplerHandle sampler = device.CreateSampler(new SamplerDesc(
                    FilterMode.Linear,
                    FilterMode.Linear,
                    AddressMode.ClampToEdge,
                    AddressMode.ClampToEdge,
                    AddressMode.ClampToEdge));
                return new SceneSharedResourceSet(
                    beamVertexShader,
                    beamFragmentShader,
                    beamPipeline,
                    sampler);
            });
        _beamPipeline = stage.Pipeline;
        _sampler = stage.Sampler;
        // Resolve pipelines draw a fullscreen triangle with back-face culling and default depth
        // state, adding the sampled beam texture onto the target.
        _compositePipeline = rhi.SharedResources.GetOrCreate(
                typeof(BeamRenderer.FullscreenPipelineKey),
                static device =>
                {
                    ShaderHandle resolveVertexShader = ShaderLoader.Load(
                        device,
                        ShaderStage.Vertex,
                        FullscreenTriangleVertexResource);
                    ShaderHandle resolveFragmentShader = ShaderLoader.Load(
                        device,
                        ShaderStage.Fragment,
                        BeamResolveFragmentResource);
                    PipelineHandle resolvePipeline = device.CreatePipeline(new PipelineDesc(
                        resolveVertexShader,
                        resolveFragmentShader,
                        TextureFormat.Rgba16Float,
                        TextureFormat.Undefined,
                        BlendMode.Additive,
                        default,
                        CullMode.Back,
                        1));
                    return new SceneSharedResourceSet(
                        resolveVertexShader,
                        resolveFragmentShader,
                        resolvePipeline,
                        default);
                })
            .Pipeline;
        _stripPipeline = rhi.SharedResources.GetOrCreate(
                typeof(InstanceBuffer),
                static device =>
                {
                    ShaderHandle stripVertexShader = ShaderLoader.Load(
                        device,
                        ShaderStage.Vertex,
                        StripBeamVertexResource);
                    ShaderHandle stripFragmentShader = ShaderLoader.Load(
                        device,
                        ShaderStage.Fragment,
                        StripBeamFragmentResource);
                    PipelineHandle stripPipeline = device.CreatePipeline(new PipelineDesc(
                        stripVertexShader,
                        stripFragmentShader,
                        TextureFormat.Rgba16Float,
                        TextureFormat.Undefined,
                        BlendMode.Additive,
                        DepthState.Disabled,
                        CullMode.None,
                        1));
                    return new SceneSharedResourceSet(
                        stripVertexShader,
                        stripFragmentShader,
                        stripPipeline,
                        default);
                })
            .Pipeline;
        _beamSoftPipeline = rhi.SharedResources.GetOrCreate(
                typeof(BeamRenderer.BeamSoftPipelineKey),
                static device => CreateAdditivePipeline(device, BeamSoftVertexResource, BeamSoftFragmentResource))
            .Pipeline;
        _stripSoftPipeline = rhi.SharedResources.GetOrCreate(
                typeof(BeamRenderer.StripSoftPipelineKey),
                static device => CreateAdditivePipeline(device, StripBeamSoftVertexResource, StripBeamSoftFragmentResource))
            .Pipeline;
        _compositeSoftPipeline = rhi.SharedResources.GetOrCreate(
                typeof(BeamRenderer.CompositeSoftPipelineKey),
                static device =>
                {
                    ShaderHandle resolveVertexShader = ShaderLoader.Load(
                        device,
                        ShaderStage.Vertex,
                        FullscreenTriangleVertexResource);
                    ShaderHandle resolveFragmentShader = ShaderLoader.Load(
                        device,
                        ShaderStage.Fragment,
                        BeamResolveSoftFragmentResource);
                    PipelineHandle resolvePipeline = device.CreatePipeline(new PipelineDesc(
                        resolveVertexShader,
                        resolveFragmentShader,
                        TextureFormat.Rgba16Float,
                        TextureFormat.Undefined,
                        BlendMode.Additive,
                        default,
                        CullMode.Back,
                        1));
                    return new SceneSharedResourceSet(
                        resolveVertexShader,
                        resolveFragmentShader,
                        resolvePipeline,
                        default);
                })
            .Pipeline;
        _target = new ResizableTarget(rhi);
        _softTarget = new ResizableTarget(rhi);
        _coneMesh = new MeshVertexBuffer(rhi, StageMeshes.BeamCone(ConeSegments));
        _stripMesh = new MeshVertexBuffer(rhi, StageMeshes.StripHull());
        _strips = new InstanceBuffer(rhi);
        // Allocating one slot here makes the instance buffer valid from construction, so it can be
        // bound even before any beams are built.
        EnsureCapacity(1);
    }

    /// <summary>The number of beam instances built this scene.</summary>
    internal int InstanceCount => _count;
    /// <summary>The beam instances built this scene.</summary>
    internal ReadOnlySpan<BeamInstance> Instances => _instances.AsSpan(0, _count);
    /// <summary>The number of beam instances built by the first pass.</summary>
    internal int PrimaryCount => _primaryCount;
    /// <summary>The number of strip instances built by the first pass.</summary>
    internal int SecondaryCount => _secondaryCount;
    /// <summary>The storage buffer holding the beam instances.</summary>
    internal BufferHandle InstanceBuffer => _instanceBuffer;
    /// <summary>The strip instances.</summary>
    internal InstanceBuffer Buffers => _strips;

    public void BuildInstances(StageScene scene, GoboAtlas atlas = null)
    {
        // First totals the worst-case instance count: prism facets times drawn cells per fixture.
        // For example, 3 facets on a fixture whose 4 cells are drawn reserve 12 slots.
        int capacity = 0;
        foreach (StageFixture fixture in scene.Fixtures)
        {
            MovingHeadState head = fixture.State;
            BeamLook beam = head.Beam;
            capacity += PrismFacets(in beam) * (StageRenderer.DrawsCells(scene, in fixture) ? fixture.CellCount : 1);
        }

        EnsureCapacity(capacity);
        // Resets both lists, then appends twice. The counts captured between the passes let
        // DrawBeams send the first pass to the regular pipelines and the second to the soft ones.
        _count = 0;
        _strips.Reset();
        AppendBeams(scene, atlas, false);
        _primaryCount = _count;
        _secondaryCount = _strips.Count;
        AppendBeams(scene, atlas, true);
        // An empty list skips the storage upload, but strips are always uploaded.
        if (_count > 0)
        {
            _rhi.UploadStorageBuffer(_instanceBuffer, MemoryMarshal.AsBytes(_instances.AsSpan(0, _count)));
        }

        _strips.Upload();
    }

    internal static bool NeedsSoftEdgePass(in BeamLook beam, float overlapCoverage)
    {
        // True only when overlap coverage is negative, there is a single facet, the beam is not
        // split, its edge softness is at least 7.5, and its half angle scaled by the iris (capped
        // at 1) reaches the threshold.
        if (overlapCoverage < 0f
            && PrismFacets(in beam) == 1
            && !beam.IsSplit
            && beam.EdgeSoftness >= ConeHalfAngleLimit)
        {
            return StageRenderer.LightHalfAngleDegrees(in beam) * MathF.Min(beam.IrisScale, 1f)
                   >= NumericConstants.avb(183);
        }

        return false;
    }

    internal static float ComputeFadeDistance(float difference, float endScale)
    {
        // A non-positive or NaN end scale returns the maximum fade. Otherwise the result is 7.5 /
        // endScale minus difference, clamped to [0, 0.3]. For example, endScale 10 and difference
        // 0.5 give 0.25, while endScale 5 and difference 0 give 1.5, which clamps to 0.3.
        if (!(endScale > 0f))
        {
            return SoftEdgeMaximum;
        }

        return Math.Clamp(ConeHalfAngleLimit / endScale - difference, 0f, SoftEdgeMaximum);
    }

    private static float GoboLayer(GoboAtlas atlas, int fixtureIndex, in BeamLook beam)
    {
        // Returns the atlas layer as a float, or -1 when there is no atlas, no gobo wheel, or the
        // atlas reports no layer for this fixture and slot.
        if (atlas == null || beam.GoboWheel < 0)
        {
            return NoGoboLayer;
        }

        int layer = atlas.LayerOf(fixtureIndex, beam.GoboWheel, beam.GoboSlot);
        if (layer >= 0)
        {
            return layer;
        }

        return NoGoboLayer;
    }

    private static int PrismFacets(in BeamLook beam)
    {
        // A facet count of zero or below still yields one beam.
        return Math.Max(beam.PrismFacets, 1);
    }

    private void AppendMovingHeadBeam(
        in StageFixture fixture,
        float goboLayer,
        Vector3 origin,
        float originOffset,
        Vector3 beamColor,
        Vector3 floorColor,
        bool split,
        bool soft)
    {
        MovingHeadState head = fixture.State;
        BeamLook beam = head.Beam;
        int facets = PrismFacets(in beam);
        (float coneCosine, float edgeCosine) = StageRenderer.ComputeBeamCones(in beam);
        // sqrt(1 - c²) / c equals the tangent of the cone half angle. For c = 0.8 that is 0.6 /
        // 0.8 = 0.75, which is then scaled by the reciprocal constant and the iris scale.
        float coneSlope = MathF.Sqrt(1f - coneCosine * coneCosine) / coneCosine * ReciprocalConeCosine * beam.IrisScale;
        Vector4 shape = new(coneCosine, edgeCosine, SoftEdgeMaximum, beam.IrisScale);
        bool hasGobo = goboLayer >= 0f;
        float spinRadians = beam.GoboRotationDegrees * DegreesToRadians;
        float characterScale = StageRenderer.BeamCharacterScale(beam.Character);
        // Z and W are overwritten just below whatever IrisParameters returned. W holds the default
        // fade, which the soft pass later replaces per facet.
        Vector4 irisParameters = hasGobo
            ? IrisParameters(beam.GoboShake, coneCosine)
            : Vector4.Zero;
        irisParameters.Z = MathF.Max(beam.HalfAngleDegrees, NumericConstants.avb(9)) * DegreesToRadians;
        irisParameters.W = SoftEdgeMaximum;
        // Unlike coneSlope, this caps the iris scale at 1 and omits the reciprocal constant; it
        // feeds ComputeFadeDistance.
        float irisSlope = MathF.Sqrt(1f - coneCosine * coneCosine) / coneCosine * MathF.Min(beam.IrisScale, 1f);

        Vector3 axis = fixture.Pose.BeamDirection;
        // The prism axis is only needed for splits, multiple facets or gobo spin. Otherwise it
        // stays zero, which also makes wanderPlane zero.
        Vector3 prismAxis = split || facets > 1 || hasGobo
            ? MovingHeadPrismAxis(in fixture)
            : Vector3.Zero;
        (float spreadSin, float spreadCos) = MathF.SinCos(
            MathF.Max(beam.HalfAngleDegrees, 0f) * DegreesToRadians);
        Vector3 wanderPlane = Vector3.Cross(axis, prismAxis);
        // Writes one instance per facet without bounds checks, relying on the capacity reserved in
        // BuildInstances.
        for (int facet = 0; facet < facets; facet++)
        {
            Vector3 boresight = axis;
            // Each facet is tilted by the beam's half angle away from the axis, at a twist of
            // PrismRotationDegrees + facet * 360 / facets. For 3 facets at rotation 0, the twists
            // are 0, 120 and 240 degrees.
            if (facets > 1)
            {
                (float twistSin, float twistCos) = MathF.SinCos(
                    (beam.PrismRotationDegrees + facet * 360f / facets) * DegreesToRadians);
                boresight = Vector3.Normalize(axis * spreadCos +
                                              (prismAxis * twistCos + wanderPlane * twistSin) * spreadSin);
            }

            (Vector3 edge, float distance) = StageRenderer.BeamEdgeFromRay(
                origin, originOffset, boresight, coneCosine);
            Vector4 softness = irisParameters;
            if (soft)
            {
                softness.W = ComputeFadeDistance(distance, irisSlope);
            }

            // With a gobo, the spin is measured relative to the prism axis's angle around the
            // facet's own boresight, so the pattern turns with the facet.
            float goboSpin = hasGobo
                ? spinRadians + FacingAngleAboutBoresight(boresight, prismAxis)
                : spinRadians;

            // The split flag is packed into the W of the beam color as 1 or 0, and the facing
            // angle into the W of the floor color, only for split beams.
            _instances[_count++] = new BeamInstance(
                new Vector4(edge, distance),
                new Vector4(boresight, coneSlope),
                new Vector4(beamColor, split ? 1f : 0f),
                new Vector4(floorColor, split ? FacingAngleAboutBoresight(boresight, prismAxis) : 0f),
                shape,
                new Vector4(goboLayer, goboSpin, beam.GoboBlur, characterScale),
                softness);
        }
    }

    private static Vector3 MovingHeadPrismAxis(in StageFixture fixture)
    {
        Vector3 boresight = fixture.Pose.BeamDirection;
        // Takes the head's local +Z in world space and removes its component along the boresight,
        // assuming a unit boresight. If almost nothing remains because the two are nearly
        // parallel, the side vector of BeamAtlas is used instead.
        Vector3 headFacing = Vector3.TransformNormal(Vector3.UnitZ, fixture.Pose.Head);
        Vector3 rejected = headFacing - boresight * Vector3.Dot(headFacing, boresight);
        return rejected.LengthSquared() > NumericConstants.avb(141)
            ? Vector3.Normalize(rejected)
            : BeamAtlas(boresight).side;
    }

    private static Vector4 IrisParameters(Vector2 goboShake, float coneCosine)
    {
        // No shake gives all zeros. Otherwise each component is tan(shake) divided by the cone's
        // tangent. For example, a 5 degree shake with coneCosine 0.8 gives about 0.0875 / 0.75 ≈
        // 0.117.
        if (goboShake == Vector2.Zero)
        {
            return Vector4.Zero;
        }

        float beamLength = MathF.Sqrt(1f - coneCosine * coneCosine)
            / coneCosine;
        return new Vector4(
            MathF.Tan(goboShake.X * DegreesToRadians) / beamLength,
            MathF.Tan(goboShake.Y * DegreesToRadians) / beamLength,
            0f,
            0f);
    }

    /// <summary>The prism axis's angle about the boresight in the (side, cross) frame.</summary>
    private static float FacingAngleAboutBoresight(Vector3 boresight, Vector3 prismAxis)
    {
        // Projects the prism axis onto the plane perpendicular to the boresight, then measures its
        // angle with atan2, which lies in (-pi, pi].
        Vector3 rejected = prismAxis - boresight * Vector3.Dot(prismAxis, boresight);
        (Vector3 side, Vector3 crossDirection) = BeamAtlas(boresight);
        return MathF.Atan2(Vector3.Dot(rejected, crossDirection), Vector3.Dot(rejected, side));
    }

    /// <summary>An orthonormal (side, cross) pair spanning the plane perpendicular to the beam.</summary>
    private static (Vector3 side, Vector3 cross) BeamAtlas(Vector3 boresight)
    {
        // The reference axis is switched whenever the boresight's Y is not small, so the cross
        // product never comes from nearly parallel vectors and never collapses to zero.
        Vector3 reference = MathF.Abs(boresight.Y) < NumericConstants.avb(184)
            ? Vector3.UnitY
            : Vector3.UnitX;
        Vector3 side = Vector3.Normalize(Vector3.Cross(boresight, reference));
        return (side, Vector3.Cross(boresight, side));
    }

    public void DrawBeams(
        TextureHandle target,
        TextureHandle source,
        int width,
        int height,
        in BeamConstants constants,
        TextureSamplerPair? gobos)
    {
        // Returns early when neither beams nor strips exist, leaving the target untouched.
        if (_count == 0 && _strips.Count == 0)
        {
            return;
        }

        // A soft pass is needed only if the second appending pass added beams or strips.
        bool soft = _count > _primaryCount || _strips.Count > _secondaryCount;
        // The constants are copied so the k field can be set per pass without changing the
        // caller's value. k carries the downscale factor, 2 for the first pass.
        BeamConstants passConstants = constants;
        passConstants.k = 2u;
        _target.Resize(width, height, 2);
        RenderPass(_target, in passConstants, source, gobos, _beamPipeline, _stripPipeline,
            0, _primaryCount, 0, _secondaryCount);
        if (soft)
        {
            int factor = SelectPassKind(height);
            passConstants.k = (uint)factor;
            _softTarget.Resize(width, height, factor);
            RenderPass(_softTarget, in passConstants, source, gobos, _beamSoftPipeline, _stripSoftPipeline,
                _primaryCount, _count - _primaryCount, _secondaryCount, _strips.Count - _secondaryCount);
        }

        // Loads rather than clears the caller's target, so the scene stays and the additive
        // composite pipelines add the beams on top.
        RenderPassDesc desc = new RenderPassDesc(
            new RenderPassColorAttachment(target, LoadAction.Load, StoreAction.Store, 0f, 0f, 0f, 1f, default),
            default,
            LoadAction.Clear,
            StoreAction.DontCare,
            1f,
            0,
            default,
            DepthResolveFilter.None);
        using ICommandEncoder encoder = _rhi.BeginRenderPass(in desc);
        encoder.SetViewport(0f, 0f, width, height);
        Composite(encoder, _compositePipeline, _target.Texture, source);
        if (soft)
        {
            // A soft target built at factor 4 uses the soft resolve pipeline; one built at factor
            // 2 reuses the regular resolve.
            Composite(encoder,
                _softTarget.Layers == ShadowSampleCount ? _compositeSoftPipeline : _compositePipeline,
                _softTarget.Texture, source);
        }

        encoder.End();
    }

    private void RenderPass(
        ResizableTarget target,
        in BeamConstants constants,
        TextureHandle source,
        TextureSamplerPair? gobos,
        PipelineHandle beamPipeline,
        PipelineHandle stripPipeline,
        int firstBeam,
        int beamCount,
        int firstStrip,
        int stripCount)
    {
        // Clears the offscreen target to transparent black so that additive beams accumulate from
        // zero.
        RenderPassDesc desc = new RenderPassDesc(
            new RenderPassColorAttachment(target.Texture, LoadAction.Clear, StoreAction.Store, 0f, 0f, 0f, 0f, default),
            default,
            LoadAction.Clear,
            StoreAction.DontCare,
            1f,
            0,
            default,
            DepthResolveFilter.None);
        using ICommandEncoder encoder = _rhi.BeginRenderPass(in desc);
        encoder.SetViewport(0f, 0f, target.Width, target.Height);
        // If this range has no beams, the strip pipeline is bound up front; otherwise it is
        // switched in below, before the strips draw.
        encoder.SetPipeline(beamCount > 0 ? beamPipeline : stripPipeline);
        encoder.SetConstants(0, MemoryMarshal.AsBytes(new ReadOnlySpan<BeamConstants>(in constants)));
        encoder.SetFragmentTexture(CompositeLayerTwo, source, _sampler);
        if (beamCount > 0)
        {
            encoder.SetVertexStorageBuffer(MeshSlot, _coneMesh.Buffer);
            encoder.SetVertexStorageBuffer(InstanceSlot, _instanceBuffer);
            if (gobos.HasValue)
            {
                TextureSamplerPair gobo = gobos.GetValueOrDefault();
                encoder.SetFragmentTexture(CompositeLayerThree, gobo.Texture, gobo.Sampler);
            }

            // The first-instance argument lets the soft pass read the tail of the same instance
            // buffer that the first pass read from the start.
            encoder.Draw(_coneMesh.VertexCount, (uint)beamCount, (uint)firstBeam);
        }

        if (stripCount > 0)
        {
            encoder.SetPipeline(stripPipeline);
            // The source is bound again after the pipeline switch, together with the strip mesh,
            // the strip instances and the strip texture.
            encoder.SetFragmentTexture(CompositeLayerTwo, source, _sampler);
            encoder.SetVertexStorageBuffer(MeshSlot, _stripMesh.Buffer);
            encoder.SetVertexStorageBuffer(InstanceSlot, _strips.StorageBuffer);
            encoder.SetFragmentTexture(CompositeLayerFour, _strips.Texture, _sampler);
            encoder.Draw(_stripMesh.VertexCount, (uint)stripCount, (uint)firstStrip);
        }

        encoder.End();
    }

    private void Composite(ICommandEncoder encoder, PipelineHandle pipeline, TextureHandle beams, TextureHandle source)
    {
        encoder.SetPipeline(pipeline);
        encoder.SetFragmentTexture(CompositeSourceSlot, beams, _sampler);
        encoder.SetFragmentTexture(CompositeLayerOne, source, _sampler);
        // Three vertices and one instance make the fullscreen triangle that the resolve vertex
        // shader expects.
        encoder.Draw(3u, 1u);
    }

    public void Dispose()
    {
        _coneMesh.Dispose();
        _stripMesh.Dispose();
        _strips.Dispose();
        // The handle is reset to default after destruction so a second Dispose skips it.
        if (_instanceBuffer.IsValid)
        {
            _rhi.Destroy(_instanceBuffer);
            _instanceBuffer = default;
        }

        _target.Dispose();
        _softTarget.Dispose();
    }

    private static SceneSharedResourceSet CreateAdditivePipeline(IRhi rhi, string vertexResource, string fragmentResource)
    {
        ShaderHandle vertexShader = ShaderLoader.Load(rhi, ShaderStage.Vertex, vertexResource);
        ShaderHandle fragmentShader = ShaderLoader.Load(rhi, ShaderStage.Fragment, fragmentResource);
        PipelineHandle pipeline = rhi.CreatePipeline(new PipelineDesc(
            vertexShader,
            fragmentShader,
            TextureFormat.Rgba16Float,
            TextureFormat.Undefined,
            BlendMode.Additive,
            DepthState.Disabled,
            CullMode.None,
            1));
        return new SceneSharedResourceSet(vertexShader, fragmentShader, pipeline, default);
    }

    /// <summary>
    /// Grows to at least double the current length. For example, length 8 and required 9 gives 16,
    /// while length 1 and required 5 gives 5. The GPU buffer is destroyed and recreated at the new
    /// size, and the existing contents are dropped.
    /// </summary>
    private void EnsureCapacity(int required)
    {
        if (required <= _instances.Length)
        {
            return;
        }

        int capacity = Math.Max(required, _instances.Length * 2);
        if (_instanceBuffer.IsValid)
        {
            _rhi.Destroy(_instanceBuffer);
        }

        _instances = new BeamInstance[capacity];
        _instanceBuffer = _rhi.CreateStorageBuffer(capacity * Unsafe.SizeOf<BeamInstance>(), StorageBufferUsage.Transient);
    }

    /// <summary>
    /// Static readonly, so it is computed once before first use.
    /// </summary>
    private static readonly float ReciprocalConeCosine = 1f / MathF.Cos(NumericConstants.avb(185));

    /// <summary>
    /// Owns one offscreen color texture, sized to the requested dimensions divided by a downscale
    /// factor.
    /// </summary>
    private sealed class ResizableTarget : IDisposable
    {
        private IRhi _rhi;

        public ResizableTarget(IRhi rhi)
        {
            _rhi = rhi;
        }

        public TextureHandle Texture { get; private set; }

        /// <summary>
        /// Holds the downscale factor the texture was last built with, not a texture layer count;
        /// the texture itself has one layer.
        /// </summary>
        public int Layers { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public void Resize(int width, int height, int factor)
        {
            // Uses ceiling division with a minimum of 1. For example, width 1921 at factor 2 gives
            // 961, and width 0 still gives 1.
            int scaledWidth = Math.Max(1, (width + factor - 1) / factor);
            int scaledHeight = Math.Max(1, (height + factor - 1) / factor);
            // The texture is reallocated only when the scaled size changes, and Layers is updated
            // only then too.
            if (Texture.IsValid && scaledWidth == Width && scaledHeight == Height)
            {
                return;
            }

            Dispose();
            Texture = _rhi.CreateTexture2D(new TextureDesc(
                scaledWidth,
                scaledHeight,
                TextureFormat.Rgba16Float,
                TextureUsage.Sampled | TextureUsage.RenderTarget,
                1,
                1,
                1));
            Width = scaledWidth;
            Height = scaledHeight;
            Layers = factor;
        }

        public void Dispose()
        {
            // Safe to call repeatedly: the handle is cleared after being destroyed.
            if (Texture.IsValid)
            {
                _rhi.Destroy(Texture);
                Texture = default;
            }
        }
    }

    /// <summary>
    /// Seven Vector4 fields uploaded as raw bytes through MemoryMarshal.AsBytes, so field order and
    /// size must match what the beam shaders read from the instance storage buffer.
    /// </summary>
    internal readonly record struct BeamInstance(
        Vector4 Position,
        Vector4 Direction,
        Vector4 Shape,
        Vector4 Color,
        Vector4 Gobo,
        Vector4 Shutter,
        Vector4 Extras);
}
