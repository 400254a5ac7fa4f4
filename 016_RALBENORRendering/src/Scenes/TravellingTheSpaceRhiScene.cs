/*
 * Draws the travelling-through-space effect from a shared pipeline that binds no textures.
 * Initialize takes the pipeline from the rhi's shared set stored under this type. Each Render
 * turns elapsed time into a shader clock boosted by Speed. It packs that clock with five byte
 * settings and the target size into a 32-byte constant block at slot 0 and draws a full-screen
 * triangle. A debug line is written once, on the first draw.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Uniforms;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Scenes;

public sealed class TravellingTheSpaceRhiScene : IRhiScene
{
    private byte _speed = 105; // Speed
    private byte _scale = 96; // Scale
    private byte _lineWidth = 131; // LineWidth
    private byte _flash = 132; // Flash
    private byte _colorCycle = 133; // ColorCycle
    private PipelineHandle _pipeline;
    private bool _disposed;
    /// <summary>
    /// Counts Render calls so the diagnostic line is written only on the first draw.
    /// </summary>
    private long _drawCount;

    public string Name => "TravellingTheSpace";
    public bool IsInitialized { get; private set; }
    public byte Speed { get => _speed; set => _speed = value; }
    public byte Scale { get => _scale; set => _scale = value; }
    public byte LineWidth { get => _lineWidth; set => _lineWidth = value; }
    public byte Flash { get => _flash; set => _flash = value; }
    public byte ColorCycle { get => _colorCycle; set => _colorCycle = value; }

    public void Initialize(IRhi rhi)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        if (_disposed) throw new ObjectDisposedException(nameof(TravellingTheSpaceRhiScene));
        // Initialize throws after Dispose and returns early if the scene is already initialized.
        if (IsInitialized) return;

        var shared = rhi.SharedResources.GetOrCreate(typeof(TravellingTheSpaceRhiScene), CreateSharedResources);
        _pipeline = shared.Pipeline;
        IsInitialized = true;
    }

    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        if (!IsInitialized) return;

        // Speed is added to a base of 1 rather than used as the whole multiplier. Speed 105 gives
        // 105/16 = 6.5625, so the boost is 1 + 6.5625 × StandardSpeedBoostScale. At Speed 0 the
        // clock still runs at a factor of 1.
        var speedBoost = 1.0 + Speed / 16.0 * RalbenorConstants.StandardSpeedBoostScale;
        // The boosted clock is further scaled by the environment time scale and 1.3.
        var time = (float)(ctx.ElapsedSeconds * RalbenorEnvironment.TimeScale * 1.3 * speedBoost);
        var uniforms = new TravellingConstants
        {
            Time = time,
            Speed12 = Speed,
            Scale2 = Scale,
            LineWidth2 = LineWidth,
            Flash2 = Flash,
            ColorCycle2 = ColorCycle,
            Resolution = new System.Numerics.Vector2(
                ctx.TargetWidth > 0 ? ctx.TargetWidth : RalbenorConstants.DefaultRenderWidth,
                ctx.TargetHeight > 0 ? ctx.TargetHeight : RalbenorConstants.DefaultRenderHeight),
        };

        // The atomic increment lets only one Render call see 1, even when calls run concurrently.
        if (Interlocked.Increment(ref _drawCount) == 1)
            ClaudeDebugLog.Write(
                $"travelling-the-space-draw pipelineId={_pipeline.Id} viewport={uniforms.Resolution.X}x{uniforms.Resolution.Y} uniformSize={Marshal.SizeOf<TravellingConstants>()}");

        encoder.SetPipeline(_pipeline);
        encoder.SetConstants(0, System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<TravellingConstants>(in uniforms)));
        encoder.Draw(RenderingConstants.FullscreenTriangleVertices, RenderingConstants.SingleInstance);
    }

    public void DeInitialize(IRhi rhi)
    {
        if (!IsInitialized) return;
        // Only clears the flag and leaves the shared pipeline cached for a later Initialize.
        IsInitialized = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
    }

    /// <summary>
    /// Six floats (24 bytes) plus Resolution (8 bytes) fill exactly 32 bytes, with Pack = 1 adding
    /// no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 32)]
    private struct TravellingConstants
    {
        public float Time;
        public float Speed12;
        public float Scale2;
        public float LineWidth2;
        public float Flash2;
        public float ColorCycle2;
        public System.Numerics.Vector2 Resolution;
    }

    private static SceneSharedResourceSet CreateSharedResources(IRhi rhi)
    {
        var vsHandle = ShaderLoader.Load(rhi, ShaderStage.Vertex, "Shaders/Vulkan/travelling_the_space.vert.spv");
        var psHandle = ShaderLoader.Load(rhi, ShaderStage.Fragment, "Shaders/Vulkan/travelling_the_space.frag.spv");

        // Renders to Rgba8 with no depth format, opaque blending and no face culling.
        var pipelineHandle = rhi.CreatePipeline(new PipelineDesc(vsHandle, psHandle, TextureFormat.Rgba8, TextureFormat.None, BlendMode.Opaque, default(DepthState), CullMode.None, 1));
        var samplerHandle = rhi.CreateSampler(new SamplerDesc(FilterMode.Linear, FilterMode.Linear, AddressMode.Repeat, AddressMode.Repeat, AddressMode.Repeat));
        return new SceneSharedResourceSet(vsHandle, psHandle, pipelineHandle, samplerHandle);
    }
}
