/*
 * Builds the GPU resources and draw calls for a stage: a mesh vertex buffer expanded per index, a
 * fullscreen ground-grid pass, and the landing-layer passes, together with the CPU-side layout
 * that picks which height levels those layers use. StageLayout.CollectLevels fills an ascending
 * list of at most MaxBlocks heights, and BuildBounds turns each height into a padded XY rectangle
 * stored as a Vector4. StageLandingRenderer keeps a footprint storage buffer sized for exactly
 * MaxBlocks such Vector4 rows, which UploadLayers fills. DrawLayers then draws every beam instance
 * or buffer entry once per level. Both renderers fetch their pipelines through
 * rhi.SharedResources.GetOrCreate, keyed by a type, with factory lambdas that build the shaders,
 * the pipeline and any sampler.
 */
using System;
using System.Numerics;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Stage;

/// <summary>A mesh's vertices, expanded per index, in a storage buffer.</summary>
internal sealed class MeshVertexBuffer : IDisposable
{
    private readonly IRhi rhi;
    private readonly uint vertexCount;
    private BufferHandle buffer;

    public MeshVertexBuffer(IRhi rhi, MeshData landing)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        ArgumentNullException.ThrowIfNull(landing);

        // The mesh must be drawable as a plain triangle list. An empty or default index array is
        // rejected, and so is any count that does not split into triples; for example, 7 indices
        // fail.
        if (landing.Indices.IsDefaultOrEmpty || landing.Indices.Length % 3 != 0)
        {
            throw new ArgumentException("Stage set landing mesh has invalid triangle indices.", nameof(landing));
        }

        this.rhi = rhi;

        // One record is made per index rather than per unique vertex, so the buffer can be read in
        // order without an index buffer. Six indices over four shared positions give six records.
        MeshVertex[] records = new MeshVertex[landing.Indices.Length];
        // Along is optional. When it is absent, every normal's w component becomes 0 instead of
        // reading from a missing array.
        ImmutableArray<float>? along = landing.Along.IsDefaultOrEmpty ? null : landing.Along;
        for (int i = 0; i < records.Length; i++)
        {
            int source = (int)landing.Indices[i];
            records[i] = new MeshVertex(
                new Vector4(landing.Positions[source], 1f),
                new Vector4(landing.Normals[source], along?[source] ?? 0f));
        }

        // The records are uploaded as raw bytes. Each one is two Vector4s, so each vertex takes 32
        // bytes.
        ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(records.AsSpan());
        this.Buffer = rhi.CreateStorageBuffer(bytes.Length, StorageBufferUsage.ShaderRead);
        rhi.UploadStorageBuffer(this.Buffer, bytes);
        this.vertexCount = (uint)records.Length;
    }

    public BufferHandle Buffer
    {
        get => this.buffer;
        private set => this.buffer = value;
    }

    public uint VertexCount => this.vertexCount;

    /// <summary>
    /// After the buffer is destroyed, the handle is reset to its default so the field no longer
    /// refers to the destroyed buffer.
    /// </summary>
    public void Dispose()
    {
        if (this.Buffer.IsValid)
        {
            this.rhi.Destroy(this.Buffer);
            this.Buffer = default;
        }
    }

    /// <summary>
    /// Position carries w = 1. Normal carries the mesh's Along value, or 0, in w.
    /// </summary>
    private readonly record struct MeshVertex(Vector4 Position, Vector4 Normal);
}

/// <summary>The ground grid under a StageSet. One fullscreen pass, no buffers.</summary>
internal sealed class StageGridRenderer
{
    private const string VertexShader = "RALBENOR.Rendering.Shaders.FullscreenTriangle.vert";
    private const string FragmentShader = "RALBENOR.Rendering.Shaders.StageGrid.frag";
    private const int SetBinding = 0;
    public const float LineWidth = 1f;
    public const float FadeDistance = 8f;

    private readonly PipelineHandle pipeline;

    /// <summary>
    /// The pipeline is cached per type and per sampleCount, so grid renderers sharing a sample
    /// count share one pipeline. It blends with alpha and turns depth off, so the grid is
    /// composited over the colour target rather than depth-tested.
    /// </summary>
    public StageGridRenderer(IRhi rhi, int sampleCount)
    {
        this.pipeline = rhi.SharedResources.GetOrCreate(
            typeof(StageGridRenderer),
            sampleCount,
            device =>
            {
                ShaderHandle vertex = ShaderLoader.Load(device, ShaderStage.Vertex, VertexShader);
                ShaderHandle fragment = ShaderLoader.Load(device, ShaderStage.Fragment, FragmentShader);
                PipelineHandle pipeline = device.CreatePipeline(new PipelineDesc(
                    vertex,
                    fragment,
                    TextureFormat.Depth32Float,
                    TextureFormat.Rgba16Float,
                    BlendMode.Alpha,
                    DepthState.Disabled,
                    CullMode.None,
                    sampleCount));

                return new SceneSharedResourceSet(vertex, fragment, pipeline, default);
            }).Pipeline;
    }

    /// <summary>
    /// Nothing is drawn when the stage look turns the grid off. Otherwise one set of constants and
    /// a three-vertex draw cover the screen, which suggests the fragment shader works out the plane
    /// itself.
    /// </summary>
    public void Draw(ICommandEncoder encoder, StageScene stage, in Matrix4x4 viewProjection, Vector3 targetCentre)
    {
        StageLook look = stage.Look;
        if (!look.Grid)
        {
            return;
        }

        (Vector3 origin, float extent) = StageGrid.Plane(stage, targetCentre);
        // The second vector packs extent, fade distance, line width and 0.5. The grid origin goes
        // into the vector named PlaneNormal, and the grid colour is given alpha 1.
        GridConstants constants = new(
            viewProjection,
            new Vector4(extent, FadeDistance, LineWidth, 0.5f),
            new Vector4(origin, 0f),
            new Vector4(look.GridColour, 1f));

        encoder.SetPipeline(this.pipeline);
        encoder.SetConstants(0, MemoryMarshal.AsBytes(new ReadOnlySpan<GridConstants>(in constants)));
        encoder.Draw(3, 1);
    }

    internal readonly record struct GridConstants(Matrix4x4 Transform, Vector4 PlaneParams, Vector4 PlaneNormal, Vector4 Colour);
}

/// <summary>
/// The landing layers under a StageSet, drawn into their own target from the beam instances and buffers.
/// </summary>
internal sealed partial class StageLandingRenderer : IDisposable
{
    private const string FlatFragment = "RALBENOR.Rendering.Shaders.StageLanding.frag";
    private const string FlatVertex = "RALBENOR.Rendering.Shaders.StageLanding.vert";
    private const string RibbonFragment = "RALBENOR.Rendering.Shaders.StageStripLanding.frag";
    private const string RibbonVertex = "RALBENOR.Rendering.Shaders.StageStripLanding.vert";
    private const uint VerticesPerInstance = 6;
    private const int FootprintSlot = 1;

    private readonly IRhi rhi;
    private readonly PipelineHandle ribbon;
    private readonly PipelineHandle flat;
    private readonly SamplerHandle sampler;
    private readonly BufferHandle footprints;

    public StageLandingRenderer(IRhi rhi)
    {
        this.rhi = rhi;

        // The cache entry keyed by this class's type builds the Ribbon shaders and a linear,
        // clamp-to-edge sampler, and it is stored as ribbon. The entry keyed by StripLandingKey
        // builds the Flat shaders and is stored as flat. Both pipelines use premultiplied alpha,
        // no depth test and a single sample.
        SceneSharedResourceSet flatSet = rhi.SharedResources.GetOrCreate(typeof(StageLandingRenderer), static device =>
        {
            ShaderHandle vertex = ShaderLoader.Load(device, ShaderStage.Vertex, RibbonVertex);
            ShaderHandle fragment = ShaderLoader.Load(device, ShaderStage.Fragment, RibbonFragment);
            PipelineHandle pipeline = device.CreatePipeline(new PipelineDesc(vertex, fragment,
                TextureFormat.Depth32Float, default(TextureFormat), BlendMode.AlphaPremultiplied,
                DepthState.Disabled, CullMode.None, 1));
            SamplerHandle sampler = device.CreateSampler(new SamplerDesc(
                FilterMode.Linear, FilterMode.Linear, AddressMode.ClampToEdge, AddressMode.ClampToEdge, AddressMode.ClampToEdge));
            return new SceneSharedResourceSet(vertex, fragment, pipeline, sampler);
        });
        this.ribbon = flatSet.Pipeline;
        this.sampler = flatSet.Sampler;
        this.flat = rhi.SharedResources.GetOrCreate(
            typeof(StripLandingKey), static device =>
            {
                ShaderHandle vertex = ShaderLoader.Load(device, ShaderStage.Vertex, FlatVertex);
                ShaderHandle fragment = ShaderLoader.Load(device, ShaderStage.Fragment, FlatFragment);
                PipelineHandle pipeline = device.CreatePipeline(new PipelineDesc(vertex, fragment,
                    TextureFormat.Depth32Float, default(TextureFormat), BlendMode.AlphaPremultiplied,
                    DepthState.Disabled, CullMode.None, 1));
                return new SceneSharedResourceSet(vertex, fragment, pipeline, default);
            }).Pipeline;
        // Sized for MaxBlocks Vector4 rows, which is 8 × 16 = 128 bytes, matching the rows
        // StageLayout.BuildBounds can produce.
        this.footprints = rhi.CreateStorageBuffer(
            StageLayout.MaxBlocks * Marshal.SizeOf<Vector4>(),
            StorageBufferUsage.ShaderRead);
    }

    public void UploadLayers(ReadOnlySpan<Vector4> data) =>
        this.rhi.UploadStorageBuffer(this.footprints, MemoryMarshal.AsBytes(data));

    /// <summary>
    /// colour is the target that is cleared and drawn into. height is a texture bound at fragment
    /// slot 3, while height2 is the viewport height in pixels.
    /// </summary>
    public void DrawLayers(
        TextureHandle colour,
        TextureHandle height,
        int width,
        int height2,
        ReadOnlySpan<byte> constants,
        BeamRenderer beams,
        int blockCount,
        TextureSamplerPair? landed)
    {
        InstanceBuffer buffers = beams.Buffers;
        // Skips the pass, so the target is not cleared, when there are no levels or when neither
        // beam instances nor buffer entries exist.
        if ((beams.InstanceCount == 0 && buffers.Count == 0) || blockCount < 1)
        {
            return;
        }

        using ICommandEncoder encoder = this.rhi.BeginRenderPass(new RenderPassDesc(
            new RenderPassColorAttachment(colour, LoadAction.Clear, StoreAction.Store)));
        encoder.SetViewport(0f, 0f, width, height2);
        // The ribbon pipeline comes first when there are beam instances. The flat pipeline is used
        // at the start only when beams are absent, so constants and shared bindings are set
        // against the right pipeline.
        encoder.SetPipeline(beams.InstanceCount > 0 ? this.ribbon : this.flat);
        encoder.SetConstants(0, constants);
        encoder.SetVertexStorageBuffer(FootprintSlot, this.footprints);
        encoder.SetFragmentTexture(3, height, this.sampler);

        if (beams.InstanceCount > 0)
        {
            encoder.SetVertexStorageBuffer(2, beams.InstanceBuffer);
            if (landed.HasValue)
            {
                TextureSamplerPair landing = landed.GetValueOrDefault();
                encoder.SetFragmentTexture(4, landing.Texture, landing.Sampler);
            }

            // Each instance is a six-vertex quad, repeated once per level. For example, 3 beams
            // and 4 levels give 12 instances, or 72 vertices.
            encoder.Draw(VerticesPerInstance, (uint)beams.InstanceCount * (uint)blockCount);
        }

        if (buffers.Count > 0)
        {
            // The flat pass binds the footprint buffer and height texture again after the pipeline
            // switch. It then reuses vertex slot 2 for the buffer entries and adds their texture
            // at slot 5.
            encoder.SetPipeline(this.flat);
            encoder.SetVertexStorageBuffer(FootprintSlot, this.footprints);
            encoder.SetFragmentTexture(3, height, this.sampler);
            encoder.SetVertexStorageBuffer(2, buffers.StorageBuffer);
            encoder.SetFragmentTexture(5, buffers.Texture, this.sampler);
            encoder.Draw(VerticesPerInstance, (uint)buffers.Count * (uint)blockCount);
        }

        encoder.End();
    }

    public void Dispose() => this.rhi.Destroy(this.footprints);
}

/// <summary>The height levels of a StageSet and the bounds of what stands on each.</summary>
internal static class StageLayout
{
    public const int MaxBlocks = 8;

    internal const float HalfStep = 0.5f;

    /// <summary>
    /// The ground level 0 always fills row 0, and the floor thickness fills row 1 when floors exist
    /// with a positive thickness. Deck heights are then insertion-sorted after those rows, without
    /// duplicates. landing needs room for MaxBlocks values.
    /// </summary>
    public static int CollectLevels(StageSet set, Span<float> landing)
    {
        landing[0] = 0f;
        int count = 1;

        if (!set.Floors.IsDefaultOrEmpty && set.Models.Floor.Thickness > 0f)
        {
            landing[count++] = set.Models.Floor.Thickness;
        }

        if (set.Decks.IsDefaultOrEmpty)
        {
            return count;
        }

        int floorRows = count;
        foreach (DeckBlock block in set.Decks)
        {
            // Heights are rounded to hundredths, so decks at 0.996 and 1.004 both land on level
            // 1.0 and share a row.
            float depth = DeckDepth(in block);

            int position = floorRows;
            while (position < count && landing[position] < depth)
            {
                position++;
            }

            // Skips a height that is already present, or one that is higher than every level in an
            // already full list.
            if (position < count && landing[position] == depth || position == MaxBlocks)
            {
                continue;
            }

            // When the list is full, the shift drops its last, highest entry and count stays at
            // MaxBlocks. So the lowest heights win. For example, with floor 0.2 and decks 1.0 then
            // 0.5, the rows end up as 0, 0.2, 0.5, 1.0.
            for (int i = Math.Min(count, MaxBlocks - 1); i > position; i--)
            {
                landing[i] = landing[i - 1];
            }

            landing[position] = depth;
            count = Math.Min(count + 1, MaxBlocks);
        }

        return count;
    }

    /// <summary>
    /// Each row becomes (minX, minY, maxX, maxY) in the order of landing. Row 0 is the
    /// ±FloorHalfSize square, the floor row is the union of all floor blocks, and each deck row is
    /// the union of decks whose rounded height equals that level. The floorRows test must match the
    /// one in CollectLevels.
    /// </summary>
    public static void BuildBounds(StageSet set, ReadOnlySpan<float> landing, int count, Span<Vector4> footprints)
    {
        int floorRows = !set.Floors.IsDefaultOrEmpty && set.Models.Floor.Thickness > 0f ? 2 : 1;
        for (int row = 0; row < count; row++)
        {
            Vector2 min = new(float.PositiveInfinity);
            Vector2 max = new(float.NegativeInfinity);

            if (row == 0)
            {
                float half = set.FloorHalfSize;
                min = new Vector2(-half);
                max = new(half);
            }
            else if (row < floorRows)
            {
                foreach (FloorBlock block in set.Floors)
                {
                    Include(PlanGeometry.GetBounds(block.Centre, block.DrawnSize, block.RotationDegrees), ref min, ref max);
                }
            }
            else if (!set.Decks.IsDefaultOrEmpty)
            {
                foreach (DeckBlock block in set.Decks)
                {
                    if (DeckDepth(in block) == landing[row])
                    {
                        Include(PlanGeometry.GetBounds(block.Centre, block.DrawnSize, block.RotationDegrees), ref min, ref max);
                    }
                }
            }

            // Valid bounds are widened by 8 on every side, so a half size of 10 gives (-18, -18,
            // 18, 18). A row with no contributing block falls back to DiscardedLand, and row 0
            // falls back to FullBounds. In both fallbacks min is greater than max.
            footprints[row] = float.IsFinite(min.X) && float.IsFinite(max.X) && min.X <= max.X
                ? new Vector4(min.X - 8f, min.Y - 8f, max.X + 8f, max.Y + 8f)
                : row == 0
                    ? FullBounds
                    : DiscardedLand;
        }
    }

    private static float DeckDepth(in DeckBlock block) =>
        MathF.Round(block.DrawnHeight * 100f) / 100f;

    private static void Include((Vector2 Min, Vector2 Max) footprint, ref Vector2 min, ref Vector2 max)
    {
        min = Vector2.Min(min, footprint.Min);
        max = Vector2.Max(max, footprint.Max);
    }

    internal static readonly Vector4 FullBounds = new(float.MaxValue, float.MaxValue, -float.MaxValue, -float.MaxValue);
    private static readonly Vector4 DiscardedLand = new(1f, 1f, -1f, -1f);
}
