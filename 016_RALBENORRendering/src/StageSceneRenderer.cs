/*
 * Turns a StageScene into instanced draws. Set geometry (floor, blocks, backdrop and ghost preview
 * blocks) is written into one instance buffer, and only when the set or look object changes.
 * Fixture part instances and the cell-emission texture are rewritten on every PrepareScene call.
 * Each block or part kind has one mesh per draw batch, and one DrawCommand covers every instance
 * of that batch as a contiguous run of InstanceData in its buffer. PrepareScene merges both
 * buffers' queues into one ordered list with two cut points, which EncodeDraws must replay
 * afterwards under three pipelines. Mesh sets are cached per model object by reference until
 * ReleaseUnusedModels or Dispose frees them.
 */
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Gpu;
using RALBENOR.Rendering.Stage.Visualiser;
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Draws the stage set (floor, backdrop, truss, mounts, decks, floor panels) and the placed
/// fixture models as instanced bodies. Set geometry is laid out once per set/look change;
/// fixture instances and the per-cell emission texture are refreshed every frame.
/// </summary>
internal sealed partial class StageSceneRenderer : IDisposable
{
    private const string VertexShaderPath = "RALBENOR.Rendering.Shaders.StageBody.vert";
    private const string FragmentShaderPath = "RALBENOR.Rendering.Shaders.StageBody.frag";

    /// <summary>
    /// Vertex storage-buffer slots and the fragment texture slot that EncodeRange and BindCells
    /// bind for every draw.
    /// </summary>
    private const int MeshBinding = 1;
    private const int InstanceBinding = 2;
    private const int CellTextureSlot = 3;

    /// <summary>Width of the cell-emission texture, in cells per row.</summary>
    internal const int SceneCapacity = 256;

    public const float DefaultTint = 0.35f;

    /// <summary>
    /// Written into the w of an instance colour: the floor, and bodies written with lit set, get
    /// Lit; everything else, including every cell pixel, gets Unlit.
    /// </summary>
    private const float Lit = 1f;

    private const float Unlit = 0f;

    /// <summary>
    /// Written into Material.w of each instance: SetScale for set bodies and blocks, GhostScale for
    /// the ghost preview blocks.
    /// </summary>
    private const float SetScale = 1f;

    private const float GhostScale = 2f;

    private readonly IRhi rhi;
    private readonly PipelineHandle pipeline;
    private readonly PipelineHandle transparentPipeline;
    private readonly PipelineHandle overdrawPipeline;

    private readonly MeshVertexBuffer floor;
    private readonly MeshVertexBuffer backdrop;

    /// <summary>
    /// Skirt frames laid out by LayoutSkirts; only the first skirtCount entries of skirtFrames and
    /// skirtDecks are valid.
    /// </summary>
    private int skirtCount;
    private DeckModel? lastDeckModel;
    private int ghostSkirtCount;
    private int slotCount;
    private int drawCount;
    /// <summary>
    /// Cut points in draws: [0, overdrawEnd) is the floor, [overdrawEnd, opaqueEnd) the solid
    /// bodies, and [opaqueEnd, drawCount) the ghosts.
    /// </summary>
    private int overdrawEnd;
    private int opaqueEnd;
    private StageSet? lastSet;
    private StageLook? lastLook;
    /// <summary>
    /// Queue indices in setInstances and fixtureInstances that separate the floor, the solid bodies
    /// and the ghosts; PrepareScene uses them to cut the queues.
    /// </summary>
    private int setBlockStart;
    private int ghostBlockStart;
    private int ghostFixtureStart;
    private int fixtureInstanceCount;

    private readonly SamplerHandle cellSampler;
    private TextureHandle cellTexture;
    /// <summary>
    /// Rows currently allocated in cellTexture; cellPixels always holds SceneCapacity * cellRows
    /// entries and mirrors the texture contents.
    /// </summary>
    private int cellRows;

    /// <summary>One shared mesh set per distinct <see cref="FixtureModel"/>.</summary>
    private readonly Dictionary<FixtureModel, MeshVertexBuffer[]> groups =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// One mesh set per distinct BlockModels object, keyed by reference like groups.
    /// </summary>
    private readonly Dictionary<BlockModels, BlockMeshSet> blockBatches =
        new(ReferenceEqualityComparer.Instance);

    private BlockModels activeModels = BlockModels.BuiltIn;
    /// <summary>
    /// Scratch rows reused for every block kind in WriteBlocks: a frame and a selected flag per
    /// instance, kept the same length by GrowFrames.
    /// </summary>
    private Matrix4x4[] trussFrames = new Matrix4x4[64];
    private bool[] trussPicks = new bool[64];

    private Matrix4x4[] skirtFrames = [];
    private int[] skirtDecks = [];
    private ImmutableArray<DeckBlock> lastDecks = ImmutableArray<DeckBlock>.Empty;
    private Matrix4x4[] ghostSkirtFrames = [];
    private int[] ghostSkirtDecks = [];

    private FixtureModel[] slotModels = new FixtureModel[2];
    private int[] instanceCounts = new int[2];
    private int[] ghostCounts = new int[2];
    private readonly DrawQueue draws = new();
    private readonly InstanceBuffer setInstances = new();
    private readonly InstanceBuffer fixtureInstances = new();
    /// <summary>
    /// Per-frame work arrays and slot tables that WriteFixtures reads through slotCount, slotModels
    /// and the count and first-instance arrays.
    /// </summary>
    private FixtureModel[] prepCandidates = [];
    private bool[] prepVisible = [];
    private int prepLastSlot = -1;
    private int[] prepSlots = [];
    private int[] firstInstances = new int[2];
    private int[] ghostFirstInstances = new int[2];
    private int[] prepCounts = new int[4];
    private Vector4[] cellPixels = [];

    public StageSceneRenderer(IRhi rhi, int sampleCount)
    {
        this.rhi = rhi;
        // The three pipelines differ only in blend and depth state; each gets its own type key so
        // the shared cache hands back a separate pipeline per variant, while the sampler is taken
        // from the opaque entry.
        SceneSharedResourceSet sharedPipeline = GetSharedResources(
            rhi, typeof(StageSceneRenderer), sampleCount, BlendMode.Opaque, DepthConvention.ReadWrite);
        pipeline = sharedPipeline.Pipeline;
        cellSampler = sharedPipeline.Sampler;
        transparentPipeline = GetSharedResources(rhi, typeof(ReadOnlyPassKey),
            sampleCount, BlendMode.Alpha, DepthConvention.ReadOnly).Pipeline;
        overdrawPipeline = GetSharedResources(
            rhi, typeof(ReadWritePassKey), sampleCount, BlendMode.Alpha, DepthConvention.ReadWrite).Pipeline;
        // Allocates one 256-cell row, so cellTexture is valid before any scene is prepared and
        // BindCells never binds an empty handle.
        GrowCells(1);

        // Floor, backdrop, built-in spot and built-in block meshes are created up front;
        // ReleaseUnusedModels never frees the built-in entries.
        floor = new MeshVertexBuffer(rhi, StageMeshes.Floor());
        backdrop = new MeshVertexBuffer(rhi, StageMeshes.Backdrop());
        GetOrCreateFixtureMeshes(FixtureModel.BuiltInSpot);
        GetBlockMeshes(BlockModels.BuiltIn);
        // Sizes setInstances for StageSet.Egg; skirtCount is still 0 here, so skirts add nothing
        // to this count.
        GrowInstances(setInstances, SetInstanceCount(StageSet.Egg));
        GrowInstances(fixtureInstances, FixtureModel.BuiltInSpot.DrawBatches.Length);
    }

    private static SceneSharedResourceSet GetSharedResources(IRhi rhi, Type key, int sampleCount,
        BlendMode blend, DepthState depth)
        => rhi.SharedResources.GetOrCreate(key, sampleCount, device =>
        {
            ShaderHandle vertex = ShaderLoader.Load(device, ShaderStage.Vertex, VertexShaderPath);
            ShaderHandle fragment = ShaderLoader.Load(device, ShaderStage.Fragment, FragmentShaderPath);
            PipelineDesc pipelineDesc = new(vertex, fragment, TextureFormat.Rgba16Float,
                TextureFormat.Depth32Float, blend, depth, CullMode.Back, sampleCount);
            PipelineHandle created = device.CreatePipeline(in pipelineDesc);
            SamplerDesc samplerDesc = new(FilterMode.Nearest, FilterMode.Nearest,
                AddressMode.ClampToEdge, AddressMode.ClampToEdge, AddressMode.ClampToEdge);
            SamplerHandle sampler = device.CreateSampler(in samplerDesc);
            return new SceneSharedResourceSet(vertex, fragment, created, sampler);
        });

    public int DrawCount => drawCount;

    /// <summary>
    /// Refreshes the frame's fixture instances and cell emission, re-laying the set when the
    /// set or look changed, and orders the draws: floor, then opaque bodies, then ghosts.
    /// </summary>
    public void PrepareScene(StageScene scene)
    {
        StageLook look = scene.Look;
        StageSet set = scene.Set;
        activeModels = set.Models;
        // WriteFixtures and GrowInstances below read slotCount, the per-slot count and
        // first-instance arrays and fixtureInstanceCount, so those must already match this scene
        // when they run.
        CollectFixtures(scene.Fixtures);
        // Compared by reference: a new set or look object triggers a full re-layout, while the set
        // instances stay uploaded as long as both objects are the same.
        if (!ReferenceEquals(set, lastSet) || !ReferenceEquals(look, lastLook))
            DesignSet(set, look);
        GrowInstances(fixtureInstances, fixtureInstanceCount);
        // Resetting only the queue is enough because every instance slot that a queued draw
        // references is overwritten below.
        fixtureInstances.Queue.Reset();

        // Solid fixtures are written first and ghost fixtures after them into the same instance
        // array; ghostFixtureStart records the queue index where the ghosts begin.
        int start = WriteFixtures(scene, look, false, 0);
        ghostFixtureStart = fixtureInstances.Queue.Count;
        start = WriteFixtures(scene, look, true, start);
        // start is the number of instances written, so nothing is uploaded when the scene has no
        // visible fixture instances.
        if (start > 0)
            rhi.UploadStorageBuffer(fixtureInstances.Handle,
                MemoryMarshal.AsBytes(fixtureInstances.Instances.AsSpan(0, start)));

        draws.Reset();
        // Example: with the floor as the only draw before setBlockStart, overdrawEnd becomes 1,
        // and the block, backdrop and solid fixture draws that follow make up the opaque range.
        draws.AddRange(setInstances.Queue, 0, setBlockStart);
        overdrawEnd = draws.Count;
        draws.AddRange(setInstances.Queue, setBlockStart, ghostBlockStart);
        draws.AddRange(fixtureInstances.Queue, 0, ghostFixtureStart);
        opaqueEnd = draws.Count;
        // Ghost fixtures and ghost blocks go last, after opaqueEnd, so they draw over the depth
        // already written by solid bodies.
        draws.AddRange(fixtureInstances.Queue, ghostFixtureStart, fixtureInstances.Queue.Count);
        draws.AddRange(setInstances.Queue, ghostBlockStart, setInstances.Queue.Count);
        drawCount = draws.Count;
        // Runs last because its upload is independent of the draw list.
        UpdateCells(scene);
    }

    private void DesignSet(StageSet set, StageLook look)
    {
        // Meshes are fetched for set.Models even if the models object is new, so WriteBlocks
        // always finds a mesh per batch.
        BlockMeshSet meshes = GetBlockMeshes(set.Models);
        // Skirt layout must run before the counts and writes below, because SetSpans and
        // GhostSpans read skirtFrames up to skirtCount.
        LayoutSkirts(set);
        LayoutGhostSkirts(set);
        GrowInstances(setInstances, SetInstanceCount(set) + GhostInstanceCount(set));
        setInstances.Queue.Reset();

        int start = 0;
        // The floor mesh is scaled in X and Z only; for example, a FloorHalfSize of 114 gives a
        // scale of 2.
        float floorScale = set.FloorHalfSize / 57f;
        start = WriteBody(setInstances, floor, Matrix4x4.CreateScale(floorScale, 1f, floorScale),
            Vector3.Zero, true, start);
        setBlockStart = setInstances.Queue.Count;
        start = WriteSetBlocks(setInstances, set, meshes, look, start);
        // A zero backdrop colour skips the backdrop entirely, which is why SetInstanceCount's
        // extra two is an upper bound.
        if (look.BackdropColour != Vector3.Zero)
            start = WriteBody(setInstances, backdrop, Matrix4x4.Identity, look.BackdropColour, false, start);
        ghostBlockStart = setInstances.Queue.Count;
        start = WriteGhostBlocks(setInstances, set, meshes, look, start);
        // Uploads all set instances at once; they stay on the GPU until the next DesignSet call.
        rhi.UploadStorageBuffer(setInstances.Handle,
            MemoryMarshal.AsBytes(setInstances.Instances.AsSpan(0, start)));
        // Recorded last, so if anything above throws, the next PrepareScene retries the layout.
        lastSet = set;
        lastLook = look;
    }

    private void UpdateCells(StageScene scene)
    {
        bool sized = false;
        bool changed = false;
        foreach (StageFixture fixture in scene.Fixtures)
        {
            // Fixtures that do not draw cells leave their pixels untouched, and if none draws
            // cells the texture is neither resized nor uploaded.
            if (!StageRenderer.DrawsCells(scene, in fixture))
                continue;
            if (!sized)
            {
                // Rounds the total cell count up to whole rows, once per call; for example 600
                // cells need (600 + 255) / 256 = 3 rows. Every FirstCell + cell index then fits in
                // cellPixels.
                GrowCells((scene.Cells.Length + SceneCapacity - 1) / SceneCapacity);
                sized = true;
            }
            for (int cell = 0; cell < fixture.CellCount; cell++)
            {
                int index = fixture.FirstCell + cell;
                CellLight light = scene.Cells[index];
                Vector4 rgba = new(StageRenderer.CellEmission(in fixture, in light), Unlit);
                // Diffing against the CPU mirror keeps an unchanged frame from uploading the
                // texture at all.
                if (cellPixels[index] != rgba)
                {
                    cellPixels[index] = rgba;
                    changed = true;
                }
            }
        }

        if (changed)
            rhi.UploadTexture2D(cellTexture, MemoryMarshal.AsBytes(cellPixels.AsSpan()));
    }

    /// <summary>
    /// Ensures the cell-emission texture holds at least <paramref name="rows"/> rows of
    /// <see cref="SceneCapacity"/> cells.
    /// </summary>
    private void GrowCells(int rows)
    {
        // The texture only grows; a scene with fewer cells keeps the larger texture.
        if (rows <= cellRows)
            return;
        // Grows at least twofold: with 3 rows allocated, a request for 4 allocates 6, and from 1
        // row a request for 3 allocates 3.
        int capacity = Math.Max(rows, cellRows * 2);

        if (cellTexture.IsValid)
            rhi.Destroy(cellTexture);
        // Rgba32Float matches the four-float Vector4 pixels byte for byte.
        TextureDesc desc = new(SceneCapacity, capacity, TextureFormat.Rgba32Float,
            TextureUsage.Sampled, 1, 1, 1);
        cellTexture = rhi.CreateTexture2D(in desc);
        // The new pixel array is zeroed and uploaded at once, so the texture matches the mirror
        // that UpdateCells diffs against; earlier pixel values are dropped and get rewritten as
        // they are found different.
        cellPixels = new Vector4[SceneCapacity * capacity];
        cellRows = capacity;
        rhi.UploadTexture2D(cellTexture, MemoryMarshal.AsBytes(cellPixels.AsSpan()));
    }

    private int WriteFixtures(StageScene scene, StageLook look, bool ghost, int start)
    {
        for (int i = 0; i < slotCount; i++)
        {
            // The ghost pass reads the ghost tables, the solid pass reads the normal ones; a slot
            // with zero instances in that pass is skipped.
            int count = ghost ? ghostCounts[i] : instanceCounts[i];
            int first = ghost ? ghostFirstInstances[i] : firstInstances[i];
            if (count == 0)
                continue;

            FixtureModel model = slotModels[i];
            // meshes is index-aligned with model.DrawBatches, so meshes[task] is the mesh for
            // parts[task].
            MeshVertexBuffer[] meshes = GetOrCreateFixtureMeshes(model);
            ImmutableArray<FixturePart> parts = model.DrawBatches;
            for (int task = 0; task < parts.Length; task++)
            {
                FixturePart part = parts[task];
                // Only reflector parts are written as lit.
                bool lit = part.Surface == FixtureSurface.Reflector;
                // Non-emitting parts get zero emission; reflectors use their own EmissiveScale,
                // and other emitting parts are scaled by the look, for example LensEmissive 0.5
                // times EmissiveScale 2 gives 1.
                float emission = !part.Emits ? Unlit : lit ? part.EmissiveScale
                    : look.LensEmissive * part.EmissiveScale;
                start = WritePartInstances(meshes[task], scene, model, first, count, ghost,
                    part.Joint, StagePartColour(part, look), emission, lit,
                    IsGlowSurface(part.Surface), look, start);
            }
        }
        return start;
    }

    /// <summary>
    /// Whether a part's surface is one of the plain body surfaces rather than a lens or
    /// reflector surface.
    /// </summary>
    internal static bool IsGlowSurface(FixtureSurface surface)
        => surface is not (FixtureSurface.OuterLens or FixtureSurface.InnerLens
            or FixtureSurface.LensLivery or FixtureSurface.Reflector);

    private static Matrix4x4 StagePartStorageFrame(in StageFixture fixture, FixtureJoint joint)
        => fixture.FrameOf(joint);

    private static Vector3 StagePartColour(FixturePart part, StageLook look)
        => part.Colour ?? part.Surface switch
        {
            FixtureSurface.Yoke => look.YokeColour,
            FixtureSurface.Mirror => look.HeadColour,
            FixtureSurface.Handle => look.HandleColour,
            FixtureSurface.OuterLens or FixtureSurface.InnerLens => look.LensRimColour,
            FixtureSurface.LensLivery => look.LensCoreColour,
            _ => throw new InvalidOperationException($"No body colour for a {part.Surface} part."),
        };

    /// <summary>
    /// Linear search by reference over the active slots; returns -1 when the model has no slot.
    /// </summary>
    private int FindModelSlot(FixtureModel model)
    {
        for (int slot = 0; slot < slotCount; slot++)
            if (ReferenceEquals(slotModels[slot], model))
                return slot;
        return -1;
    }

    /// <summary>
    /// Frees the meshes of block and fixture models no longer in use; the built-in models and
    /// the active block models stay.
    /// </summary>
    public void ReleaseUnusedModels()
    {
        // Runs after PrepareScene so activeModels and the slot tables describe the current scene;
        // only block mesh sets that are neither built-in nor active are disposed.
        foreach ((BlockModels models, BlockMeshSet meshes) in blockBatches)
        {
            if (!ReferenceEquals(models, BlockModels.BuiltIn) && !ReferenceEquals(models, activeModels))
            {
                meshes.Dispose();
                blockBatches.Remove(models);
            }
        }
        foreach ((FixtureModel model, MeshVertexBuffer[] meshes) in groups)
        {
            // A fixture model keeps its meshes while any active slot still refers to it, compared
            // by reference.
            if (!ReferenceEquals(model, FixtureModel.BuiltInSpot) && !IsModelInUse(model))
            {
                for (int index = 0; index < meshes.Length; index++)
                    meshes[index].Dispose();
                groups.Remove(model);
            }
        }
    }

    internal int FixtureMeshCount => groups.Count;

    /// <summary>
    /// One buffer handle per draw batch, in batch order; a model whose meshes were never created or
    /// already released yields an empty array.
    /// </summary>
    internal BufferHandle[] GetFixtureBuffers(FixtureModel model)
    {
        if (!groups.TryGetValue(model, out MeshVertexBuffer[]? meshes))
            return [];
        return Array.ConvertAll(meshes, mesh => mesh.Buffer);
    }

    private bool IsModelInUse(FixtureModel model)
    {
        for (int slot = 0; slot < slotCount; slot++)
            if (ReferenceEquals(slotModels[slot], model))
                return true;
        return false;
    }

    private MeshVertexBuffer[] GetOrCreateFixtureMeshes(FixtureModel model)
    {
        if (groups.TryGetValue(model, out MeshVertexBuffer[]? meshes))
            return meshes;
        // Creates one GPU mesh per draw batch on first use and caches it under the model
        // reference.
        meshes = new MeshVertexBuffer[model.DrawBatches.Length];
        for (int index = 0; index < meshes.Length; index++)
            meshes[index] = new MeshVertexBuffer(rhi, model.DrawBatches[index].Mesh);
        groups.Add(model, meshes);
        return meshes;
    }

    /// <summary>
    /// Records the prepared draws: the floor with depth-writing blend, the opaque bodies,
    /// then the ghosts over the written depth.
    /// </summary>
    public void EncodeDraws(ICommandEncoder encoder)
    {
        // The floor uses alpha blending with depth writes, so it both blends and occludes what is
        // drawn later.
        encoder.SetPipeline(overdrawPipeline);
        // The cell texture is bound again after each SetPipeline call, since every pass samples it
        // at the same slot.
        BindCells(encoder);
        EncodeRange(encoder, 0, overdrawEnd);
        encoder.SetPipeline(pipeline);
        BindCells(encoder);
        EncodeRange(encoder, overdrawEnd, opaqueEnd);
        // The read-only-depth pass is only set up when ghost draws exist; ghosts blend over solids
        // without writing depth.
        if (opaqueEnd < drawCount)
        {
            encoder.SetPipeline(transparentPipeline);
            BindCells(encoder);
            EncodeRange(encoder, opaqueEnd, drawCount);
        }
    }

    private void BindCells(ICommandEncoder encoder)
        => encoder.SetFragmentTexture(CellTextureSlot, cellTexture, cellSampler);

    private void EncodeRange(ICommandEncoder encoder, int start, int end)
    {
        for (int index = start; index < end; index++)
        {
            ref DrawCommand draw = ref draws.Items[index];
            // Each draw binds its own instance buffer, since set and fixture draws alternate in
            // the list; FirstInstance indexes into that buffer.
            encoder.SetVertexStorageBuffer(InstanceBinding, draw.Buffers.Handle);
            encoder.SetVertexStorageBuffer(MeshBinding, draw.Mesh.Buffer);
            encoder.Draw(draw.Mesh.VertexCount, (uint)draw.InstanceCount, (uint)draw.FirstInstance);
        }
    }

    /// <summary>
    /// Releases every mesh, both instance buffers and the cell texture; the dictionaries are
    /// cleared and the texture handle reset so they are not freed twice.
    /// </summary>
    public void Dispose()
    {
        foreach (BlockMeshSet blocks in blockBatches.Values)
            blocks.Dispose();
        blockBatches.Clear();
        floor.Dispose();
        backdrop.Dispose();
        foreach (MeshVertexBuffer[] model in groups.Values)
            for (int index = 0; index < model.Length; index++)
                model[index].Dispose();
        groups.Clear();
        setInstances.Release(rhi);
        fixtureInstances.Release(rhi);

        if (cellTexture.IsValid)
        {
            rhi.Destroy(cellTexture);
            cellTexture = default;
        }
    }

    private int SetInstanceCount(StageSet set)
    {
        BlockSpans spans = SetSpans(set);
        // Adds two for the floor and backdrop bodies that DesignSet writes outside WriteBlocks.
        return CountInstances(in spans, set.Models) + 2;
    }

    private int GhostInstanceCount(StageSet set)
    {
        // A set with no ghost adds no instances.
        if (set.Ghost is not { } ghost)
            return 0;
        TrussBlock trussBlock = ghost.Truss;
        DeckBlock deckBlock = ghost.Deck;
        FloorBlock floorBlock = ghost.Floor;
        BlockSpans spans = GhostSpans(ghost.Kind, in trussBlock, in deckBlock, in floorBlock);
        return CountInstances(in spans, set.Models);
    }

    private static int CountInstances(in BlockSpans spans, BlockModels models)
    {
        (int clamps, int omegas) = CountMounts(spans.Mounts);
        int sections = 0;
        int modules = 0;
        int legs = 0;
        foreach (TrussBlock truss in spans.Trusses)
            sections += truss.SectionCount(models.Truss.SectionLength);
        foreach (DeckBlock deck in spans.Decks)
        {
            (int columns, int rows) = DeckTiling.Modules(deck, models.Deck);
            modules += columns * rows;
            // Legs and feet share the per-deck leg count, so legs is multiplied by both batch
            // counts.
            legs += DeckTiling.LegCount(deck, models.Deck);
        }
        return sections * models.Truss.SectionBatches.Length
            + clamps * models.Truss.ClampBatches.Length
            + omegas * models.Truss.OmegaBatches.Length
            + modules * models.Deck.ModuleBatches.Length
            + legs * (models.Deck.LegBatches.Length + models.Deck.FootBatches.Length)
            + spans.Matrices.Length * models.Deck.SkirtBatches.Length
            + spans.Floors.Length * models.Floor.PanelBatches.Length;
    }

    private BlockSpans SetSpans(StageSet set)
        => new(NonDefault(set.Truss).AsSpan(), NonDefault(set.Mounts).AsSpan(),
            NonDefault(set.Decks).AsSpan(), NonDefault(set.Floors).AsSpan(),
            skirtFrames.AsSpan(0, skirtCount), skirtDecks.AsSpan(0, skirtCount),
            set.SelectedBlocks.AsSpan(), SetScale);

    private BlockSpans GhostSpans(StageHitKind kind, in TrussBlock trussBlock, in DeckBlock deckBlock,
        in FloorBlock floorBlock)
        => kind switch
        {
            StageHitKind.Truss => new BlockSpans(new ReadOnlySpan<TrussBlock>(in trussBlock), default,
                default, default, default, default, default, GhostScale),
            StageHitKind.Deck => new BlockSpans(default, default, new ReadOnlySpan<DeckBlock>(in deckBlock),
                default, ghostSkirtFrames.AsSpan(0, ghostSkirtCount),
                ghostSkirtDecks.AsSpan(0, ghostSkirtCount), default, GhostScale),
            StageHitKind.Floor => new BlockSpans(default, default, default,
                new ReadOnlySpan<FloorBlock>(in floorBlock), default, default, default, GhostScale),
            _ => new BlockSpans(default, default, default, default, default, default, default, GhostScale),
        };

    private static int WriteBody(InstanceBuffer buffer, MeshVertexBuffer mesh, Matrix4x4 transform,
        Vector3 colour, bool lit, int start)
    {
        // One instance at index start with a plain frame and colour; returns the next free index.
        Enqueue(buffer, mesh, start, 1);
        buffer.Instances[start] = new InstanceData(transform, new Vector4(colour, lit ? Lit : Unlit),
            new Vector4(Vector3.Zero, SetScale), default, default);
        return start + 1;
    }

    private static (int Clamps, int Omegas) CountMounts(ReadOnlySpan<StageMount> mounts)
    {
        int clamps = 0;
        int omegas = 0;
        foreach (StageMount mount in mounts)
        {
            // Any mount that is not an omega is counted as a clamp.
            if (mount.Kind == TrussMountKind.Omega)
                omegas++;
            else
                clamps++;
        }
        return (clamps, omegas);
    }

    private static ImmutableArray<T> NonDefault<T>(ImmutableArray<T> items)
        => items.IsDefault ? ImmutableArray<T>.Empty : items;

    private int WriteSetBlocks(InstanceBuffer buffer, StageSet set, BlockMeshSet meshes, StageLook look, int start)
    {
        BlockSpans spans = SetSpans(set);
        return WriteBlocks(buffer, in spans, set.Models, meshes, look, start);
    }

    private int WriteGhostBlocks(InstanceBuffer buffer, StageSet set, BlockMeshSet meshes, StageLook look, int start)
    {
        if (set.Ghost is not { } ghost)
            return start;
        TrussBlock trussBlock = ghost.Truss;
        DeckBlock deckBlock = ghost.Deck;
        FloorBlock floorBlock = ghost.Floor;
        BlockSpans spans = GhostSpans(ghost.Kind, in trussBlock, in deckBlock, in floorBlock);
        return WriteBlocks(buffer, in spans, set.Models, meshes, look, start);
    }

    /// <summary>
    /// Lays out every block of <paramref name="spans"/> - truss sections, clamp and omega
    /// mounts, deck modules, legs, feet, skirts and floor panels - one draw per mesh part.
    /// </summary>
    private int WriteBlocks(InstanceBuffer buffer, in BlockSpans spans, BlockModels models,
        BlockMeshSet meshes, StageLook look, int start)
    {
        // Every block kind below is collected into the shared scratch rows and then written by one
        // WriteBlockInstances call, giving one draw per batch for all blocks of that kind.
        float sectionLength = models.Truss.SectionLength;
        ReadOnlySpan<SelectedStageBlock> selected = spans.Selected;
        float scale = spans.Scale;
        int count = 0;

        ReadOnlySpan<TrussBlock> trusses = spans.Trusses;
        for (int block = 0; block < trusses.Length; block++)
        {
            TrussBlock truss = trusses[block];
            int sections = truss.SectionCount(sectionLength);
            // Selection is matched by block kind and block index within its span, and every
            // section of a picked truss is tinted.
            bool picked = selected.Contains(new SelectedStageBlock(StageHitKind.Truss, block));
            GrowFrames(count + sections);
            for (int section = 0; section < sections; section++)
            {
                trussPicks[count] = picked;
                trussFrames[count++] = truss.Section(section, sectionLength);
            }
        }
        start = WriteBlockInstances(buffer, meshes.Sections, models.Truss.SectionBatches, count, look, scale, start);

        // Pass 0 writes clamps and pass 1 omegas, each as one draw per batch; mounts are never
        // shown as selected.
        for (int pass = 0; pass < 2; pass++)
        {
            TrussMountKind kind = pass == 0 ? TrussMountKind.Clamp : TrussMountKind.Omega;
            count = 0;
            ReadOnlySpan<StageMount> mounts = spans.Mounts;
            // Growing to the total mount count covers either pass, since each pass keeps at most
            // that many.
            GrowFrames(mounts.Length);
            for (int index = 0; index < mounts.Length; index++)
            {
                StageMount mount = mounts[index];
                if (mount.Kind == kind)
                {
                    trussPicks[count] = false;
                    trussFrames[count++] = mount.Transform;
                }
            }
            start = WriteBlockInstances(buffer, kind == TrussMountKind.Omega ? meshes.Omegas : meshes.Clamps,
                models.Truss.Batches(kind), count, look, scale, start);
        }

        DeckModel deckModel = models.Deck;
        ReadOnlySpan<DeckBlock> decks = spans.Decks;
        count = 0;
        for (int block = 0; block < decks.Length; block++)
        {
            DeckBlock deck = decks[block];
            (int columns, int rows) = DeckTiling.Modules(deck, deckModel);
            bool picked = selected.Contains(new SelectedStageBlock(StageHitKind.Deck, block));
            GrowFrames(count + columns * rows);
            for (int module = 0; module < columns * rows; module++)
            {
                trussPicks[count] = picked;
                trussFrames[count++] = DeckTiling.Module(deck, deckModel, module);
            }
        }
        start = WriteBlockInstances(buffer, meshes.Modules, deckModel.ModuleBatches, count, look, scale, start);

        // Pass 0 writes legs and pass 1 feet with the same per-deck count and selection, so leg
        // and foot instances line up one to one.
        for (int pass = 0; pass < 2; pass++)
        {
            count = 0;
            for (int block = 0; block < decks.Length; block++)
            {
                DeckBlock deck = decks[block];
                int legs = DeckTiling.LegCount(deck, deckModel);
                bool picked = selected.Contains(new SelectedStageBlock(StageHitKind.Deck, block));
                GrowFrames(count + legs);
                for (int leg = 0; leg < legs; leg++)
                {
                    trussPicks[count] = picked;
                    trussFrames[count++] = pass == 0
                        ? DeckTiling.Leg(deck, deckModel, leg)
                        : DeckTiling.Foot(deck, deckModel, leg);
                }
            }
            start = pass == 0
                ? WriteBlockInstances(buffer, meshes.Legs, deckModel.LegBatches, count, look, scale, start)
                : WriteBlockInstances(buffer, meshes.Feet, deckModel.FootBatches, count, look, scale, start);
        }

        ReadOnlySpan<Matrix4x4> skirts = spans.Matrices;
        GrowFrames(skirts.Length);
        // Skirt frames are copied as-is; spans.Indices gives each skirt's deck index for the
        // selection check.
        skirts.CopyTo(trussFrames);
        for (int index = 0; index < skirts.Length; index++)
            trussPicks[index] = selected.Contains(new SelectedStageBlock(StageHitKind.Deck, spans.Indices[index]));
        start = WriteBlockInstances(buffer, meshes.Skirts, deckModel.SkirtBatches, skirts.Length, look, scale, start);

        FloorModel floorModel = models.Floor;
        ReadOnlySpan<FloorBlock> floors = spans.Floors;
        count = 0;
        GrowFrames(floors.Length);
        for (int block = 0; block < floors.Length; block++)
        {
            FloorBlock floorBlock = floors[block];
            Vector2 size = floorBlock.DrawnSize;
            trussPicks[count] = selected.Contains(new SelectedStageBlock(StageHitKind.Floor, block));
            // The panel mesh is scaled from PanelSize to the drawn size in X and Z, lifted by
            // Thickness, then placed by the block frame. For example, DrawnSize (4, 2) with
            // PanelSize 2 gives a scale of (2, 1, 1).
            trussFrames[count++] = Matrix4x4.CreateScale(size.X / floorModel.PanelSize, 1f, size.Y / floorModel.PanelSize)
                * Matrix4x4.CreateTranslation(0f, floorModel.Thickness, 0f) * floorBlock.Frame;
        }
        return WriteBlockInstances(buffer, meshes.Panels, floorModel.PanelBatches, count, look, scale, start);
    }

    private int WriteBlockInstances(InstanceBuffer buffer, MeshVertexBuffer[] meshes,
        ImmutableArray<FixturePart> parts, int count, StageLook look, float scale, int start)
    {
        // No rows means no draw is queued at all, rather than zero-instance draws.
        if (count == 0)
            return start;

        // Instances are laid out part by part: three frames and two parts give six instances, with
        // draws starting at start and start + 3.
        for (int index = 0; index < parts.Length; index++)
        {
            Enqueue(buffer, meshes[index], start, count);
            Vector3 colour = parts[index].Colour ?? look.TrussColour;
            Vector4 normal = new(colour, Unlit);
            // A selected block blends its colour toward SelectionColour by SelectionTint; a tint
            // of 0.5 lands halfway.
            Vector4 picked = new(Vector3.Lerp(colour, look.SelectionColour, look.SelectionTint), Unlit);
            for (int instance = 0; instance < count; instance++)
                buffer.Instances[start++] = new InstanceData(trussFrames[instance],
                    trussPicks[instance] ? picked : normal, new Vector4(Vector3.Zero, scale), default, default);
        }
        return start;
    }

    /// <summary>
    /// Ensures the block frame/pick storage holds <paramref name="count"/> rows.
    /// </summary>
    private void GrowFrames(int count)
    {
        // The frame and pick arrays are always resized together so their indices stay aligned;
        // Array.Resize keeps existing rows.
        if (count <= trussFrames.Length)
            return;

        int capacity = Math.Max(count, trussFrames.Length * 2);
        Array.Resize(ref trussFrames, capacity);
        Array.Resize(ref trussPicks, capacity);
    }

    private void LayoutSkirts(StageSet set)
    {
        ImmutableArray<DeckBlock> decks = NonDefault(set.Decks);
        // ImmutableArray == compares the underlying array reference, so an unchanged deck array
        // with the same deck model keeps the cached skirts.
        if (decks == lastDecks && ReferenceEquals(set.Models.Deck, lastDeckModel))
            return;

        DeckModel deckModel = set.Models.Deck;
        int capacity = 0;
        foreach (DeckBlock deck in decks)
            capacity += DeckTiling.MaxSkirts(deck, deckModel);
        // Reallocated without copying, since every skirt is rewritten below; capacity at least
        // doubles.
        if (capacity > skirtFrames.Length)
        {
            skirtFrames = new Matrix4x4[Math.Max(capacity, skirtFrames.Length * 2)];
            skirtDecks = new int[skirtFrames.Length];
        }

        skirtCount = 0;
        for (int index = 0; index < decks.Length; index++)
        {
            // Skirts writes into the free tail and returns how many it wrote; every one of those
            // entries is tagged with the deck index that owns it.
            int written = DeckTiling.Skirts(decks.AsSpan(), index, deckModel, skirtFrames.AsSpan(skirtCount));
            skirtDecks.AsSpan(skirtCount, written).Fill(index);
            skirtCount += written;
        }
        lastDecks = decks;
        lastDeckModel = deckModel;
    }

    private void LayoutGhostSkirts(StageSet set)
    {
        ghostSkirtCount = 0;
        // Only a deck ghost has skirts; otherwise the count stays 0 and GhostSpans gets an empty
        // skirt span.
        if (set.Ghost is not { Kind: StageHitKind.Deck } ghost)
            return;

        DeckBlock deck = ghost.Deck;
        int capacity = DeckTiling.MaxSkirts(deck, set.Models.Deck);
        if (capacity > ghostSkirtFrames.Length)
        {
            ghostSkirtFrames = new Matrix4x4[Math.Max(capacity, ghostSkirtFrames.Length * 2)];
            ghostSkirtDecks = new int[ghostSkirtFrames.Length];
        }
        // The ghost deck is passed as a one-element span at index 0.
        ghostSkirtCount = DeckTiling.Skirts(new ReadOnlySpan<DeckBlock>(in deck), 0, set.Models.Deck, ghostSkirtFrames);
    }

    private BlockMeshSet GetBlockMeshes(BlockModels models)
    {
        if (!blockBatches.TryGetValue(models, out BlockMeshSet? meshes))
        {
            meshes = new BlockMeshSet(rhi, models);
            blockBatches.Add(models, meshes);
        }
        return meshes;
    }

    private static void Enqueue(InstanceBuffer buffer, MeshVertexBuffer mesh, int firstInstance, int instanceCount)
        => buffer.Queue.Add(new DrawCommand(mesh, firstInstance, instanceCount, buffer));

    private void GrowInstances(InstanceBuffer buffer, int count)
    {
        // Reallocates when the array is too small or no GPU buffer exists yet, which also covers
        // the first call.
        if (count <= buffer.Instances.Length && buffer.Handle.IsValid)
            return;

        // Capacity at least doubles and is never 0; the old GPU buffer is destroyed and the
        // instance contents are dropped, so callers rewrite every instance after growing.
        int capacity = Math.Max(Math.Max(count, buffer.Instances.Length * 2), 1);
        buffer.Release(rhi);
        buffer.Instances = new InstanceData[capacity];
        buffer.Handle = rhi.CreateStorageBuffer(capacity * Unsafe.SizeOf<InstanceData>(),
            StorageBufferUsage.Computed);
    }

    /// <summary>
    /// Pairs the CPU instance array with its GPU storage buffer and the draws that index into it;
    /// Release can be called repeatedly.
    /// </summary>
    private sealed class InstanceBuffer
    {
        public BufferHandle Handle;
        public InstanceData[] Instances = [];
        public readonly DrawQueue Queue = new();

        public void Release(IRhi rhi)
        {
            if (Handle.IsValid)
            {
                rhi.Destroy(Handle);
                Handle = default;
            }
        }
    }

    /// <summary>
    /// Count marks the valid prefix of Items; Reset keeps the array so frames reuse it, and Add
    /// doubles it when full.
    /// </summary>
    private sealed class DrawQueue
    {
        public int Count;
        public DrawCommand[] Items = new DrawCommand[64];

        public void Reset() => Count = 0;

        public void Add(in DrawCommand draw)
        {
            if (Count == Items.Length)
                Array.Resize(ref Items, Items.Length * 2);
            Items[Count++] = draw;
        }

        public void AddRange(DrawQueue source, int start, int end)
        {
            for (int index = start; index < end; index++)
                Add(in source.Items[index]);
        }
    }

    /// <summary>
    /// Buffers names the instance buffer whose storage buffer FirstInstance and InstanceCount refer
    /// to.
    /// </summary>
    private readonly record struct DrawCommand(
        MeshVertexBuffer Mesh, int FirstInstance, int InstanceCount, InstanceBuffer Buffers);

    /// <summary>
    /// A ref struct because it holds spans; it lets set blocks and ghost blocks share
    /// CountInstances and WriteBlocks. Matrices and Indices are parallel.
    /// </summary>
    private readonly ref struct BlockSpans
    {
        public BlockSpans(ReadOnlySpan<TrussBlock> trusses, ReadOnlySpan<StageMount> mounts,
            ReadOnlySpan<DeckBlock> decks, ReadOnlySpan<FloorBlock> floors,
            ReadOnlySpan<Matrix4x4> matrices, ReadOnlySpan<int> indices,
            ReadOnlySpan<SelectedStageBlock> selected, float scale)
        {
            Trusses = trusses;
            Mounts = mounts;
            Decks = decks;
            Floors = floors;
            Matrices = matrices;
            Indices = indices;
            Selected = selected;
            Scale = scale;
        }

        public ReadOnlySpan<TrussBlock> Trusses { get; }
        public ReadOnlySpan<StageMount> Mounts { get; }
        public ReadOnlySpan<DeckBlock> Decks { get; }
        public ReadOnlySpan<FloorBlock> Floors { get; }
        public ReadOnlySpan<Matrix4x4> Matrices { get; }
        public ReadOnlySpan<int> Indices { get; }
        public ReadOnlySpan<SelectedStageBlock> Selected { get; }
        public float Scale { get; }
    }

    /// <summary>
    /// Empty types used only as keys in the shared-resource cache, keeping the alpha pipelines
    /// apart from the opaque one.
    /// </summary>
    private sealed class ReadOnlyPassKey
    {
    }

    private sealed class ReadWritePassKey
    {
    }

    /// <summary>
    /// One mesh per draw batch for each block kind, index-aligned with the model's batch arrays so
    /// WriteBlocks can pair meshes[index] with parts[index].
    /// </summary>
    private sealed class BlockMeshSet : IDisposable
    {
        public BlockMeshSet(IRhi rhi, BlockModels models)
        {
            Sections = CreateMeshes(rhi, models.Truss.SectionBatches);
            Clamps = CreateMeshes(rhi, models.Truss.ClampBatches);
            Omegas = CreateMeshes(rhi, models.Truss.OmegaBatches);
            Modules = CreateMeshes(rhi, models.Deck.ModuleBatches);
            Legs = CreateMeshes(rhi, models.Deck.LegBatches);
            Feet = CreateMeshes(rhi, models.Deck.FootBatches);
            Skirts = CreateMeshes(rhi, models.Deck.SkirtBatches);
            Panels = CreateMeshes(rhi, models.Floor.PanelBatches);
        }

        public MeshVertexBuffer[] Sections { get; }
        public MeshVertexBuffer[] Clamps { get; }
        public MeshVertexBuffer[] Omegas { get; }
        public MeshVertexBuffer[] Modules { get; }
        public MeshVertexBuffer[] Legs { get; }
        public MeshVertexBuffer[] Feet { get; }
        public MeshVertexBuffer[] Skirts { get; }
        public MeshVertexBuffer[] Panels { get; }

        public void Dispose()
        {
            ReadOnlySpan<MeshVertexBuffer[]> sets = [Sections, Clamps, Omegas, Modules, Legs, Feet, Skirts, Panels];
            foreach (MeshVertexBuffer[] meshes in sets)
                for (int index = 0; index < meshes.Length; index++)
                    meshes[index].Dispose();
        }

        private static MeshVertexBuffer[] CreateMeshes(IRhi rhi, ImmutableArray<FixturePart> parts)
        {
            MeshVertexBuffer[] meshes = new MeshVertexBuffer[parts.Length];
            for (int index = 0; index < meshes.Length; index++)
                meshes[index] = new MeshVertexBuffer(rhi, parts[index].Mesh);
            return meshes;
        }
    }

    /// <summary>
    /// The storage buffer is sized from Unsafe.SizeOf&lt;InstanceData&gt; and filled with these
    /// structs' raw bytes, so field order and sizes are the per-instance layout. Colour.w carries
    /// the lit flag and Material.w the scale; Extra and ExtraTwo stay default in every write shown
    /// here.
    /// </summary>
    private readonly record struct InstanceData(
        Matrix4x4 Transform, Vector4 Colour, Vector4 Material, Vector4 Extra, Vector4 ExtraTwo);
}
