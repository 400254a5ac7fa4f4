/*
 * Draws a full-screen procedural squares pattern. Initialize takes a pipeline from the rhi's
 * shared resource set. Each Render packs the fifteen byte settings, an elapsed-time clock and the
 * target size into a 96-byte constant block, binds it at slot 0 and draws a full-screen triangle.
 * Render does nothing before Initialize or after DeInitialize. The byte properties are plain
 * storage read on every frame, so a change shows on the next Render.
 */
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Uniforms;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Scenes;

public sealed class SquaresRhiScene : IRhiScene
{
    /// <summary>
    /// Each byte setting reaches the shader as a float in the range 0 to 255 with no normalisation,
    /// so 29 arrives as 29f.
    /// </summary>
    private byte _speed = 84; // Speed
    private byte _ringCount = 105; // RingCount
    private byte _ringSize = 110; // RingSize
    private byte _fade = 0; // Fade
    private byte _zoom = 105; // Zoom
    private byte _centerX = 105; // CenterX
    private byte _centerY = 105; // CenterY
    private byte _widthScale = 105; // WidthScale
    private byte _heightScale = 105; // HeightScale
    private byte _foregroundRed = 29; // ForegroundRed
    private byte _foregroundGreen = 29; // ForegroundGreen
    private byte _foregroundBlue = 29; // ForegroundBlue
    private byte _backgroundRed = 0; // BackgroundRed
    private byte _backgroundGreen = 0; // BackgroundGreen
    private byte _backgroundBlue = 0; // BackgroundBlue
    /// <summary>
    /// Taken from the shared set in Initialize and left at its default until then.
    /// </summary>
    private PipelineHandle _pipeline;
    private bool _disposed;
    /// <summary>
    /// Counts Render calls so that the diagnostic line is written only on the first draw.
    /// </summary>
    private long _drawCount;

    public string Name => "Squares";
    public bool IsInitialized { get; private set; }
    public byte Speed { get => _speed; set => _speed = value; }
    public byte RingCount { get => _ringCount; set => _ringCount = value; }
    public byte RingSize { get => _ringSize; set => _ringSize = value; }
    public byte Fade { get => _fade; set => _fade = value; }
    public byte Zoom { get => _zoom; set => _zoom = value; }
    public byte CenterX { get => _centerX; set => _centerX = value; }
    public byte CenterY { get => _centerY; set => _centerY = value; }
    public byte WidthScale { get => _widthScale; set => _widthScale = value; }
    public byte HeightScale { get => _heightScale; set => _heightScale = value; }
    public byte ForegroundRed { get => _foregroundRed; set => _foregroundRed = value; }
    public byte ForegroundGreen { get => _foregroundGreen; set => _foregroundGreen = value; }
    public byte ForegroundBlue { get => _foregroundBlue; set => _foregroundBlue = value; }
    public byte BackgroundRed { get => _backgroundRed; set => _backgroundRed = value; }
    public byte BackgroundGreen { get => _backgroundGreen; set => _backgroundGreen = value; }
    public byte BackgroundBlue { get => _backgroundBlue; set => _backgroundBlue = value; }

    public void Initialize(IRhi rhi)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        // After Dispose, Initialize throws instead of acquiring resources again. A repeat call
        // while the scene is initialized returns early, so the shared lookup runs once per
        // initialization.
        if (_disposed) throw new ObjectDisposedException(nameof(SquaresRhiScene));
        if (IsInitialized) return;

        // Asks for the set stored under this scene's type and passes CreateSharedResources as the
        // factory to build it. This scene keeps only the pipeline from that set.
        var shared = rhi.SharedResources.GetOrCreate(typeof(SquaresRhiScene), CreateSharedResources);
        _pipeline = shared.Pipeline;
        IsInitialized = true;
    }

    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        if (!IsInitialized) return;

        // Speed scales the clock. Speed 84 gives 84/201 ≈ 0.418, and times 1.3 that is ≈ 0.543, so
        // at a time scale of 1, ten elapsed seconds become about 5.43. Speed 0 holds the clock at
        // 0.
        var time = (float)(ctx.ElapsedSeconds * RalbenorEnvironment.TimeScale * 1.3 * (Speed / 201f));
        // A target width or height of zero or less is replaced by the default render size for that
        // axis.
        var uniforms = new SquaresConstants
        {
            Time = time,
            Speed10 = Speed,
            RingCount2 = RingCount,
            RingSize2 = RingSize,
            Fade2 = Fade,
            Zoom6 = Zoom,
            Center = new System.Numerics.Vector2(CenterX, CenterY),
            WidthScale2 = WidthScale,
            HeightScale2 = HeightScale,
            ReservedA = 1,
            ReservedB = 1,
            Foreground = new System.Numerics.Vector3(ForegroundRed, ForegroundGreen, ForegroundBlue),
            ReservedC = 1,
            Background = new System.Numerics.Vector3(BackgroundRed, BackgroundGreen, BackgroundBlue),
            ReservedD = 1,
            Resolution = new System.Numerics.Vector2(
                ctx.TargetWidth > 0 ? ctx.TargetWidth : RalbenorConstants.DefaultRenderWidth,
                ctx.TargetHeight > 0 ? ctx.TargetHeight : RalbenorConstants.DefaultRenderHeight),
            ReservedE = 1,
            ReservedF = 1,
        };

        // Interlocked.Increment makes the counter update atomic, so even when Render calls run
        // concurrently only one of them sees 1 and writes the line.
        if (Interlocked.Increment(ref _drawCount) == 1)
            ClaudeDebugLog.Write(
                $"squares-scene-draw scene=Squares pipelineId={_pipeline.Id} viewport={uniforms.Resolution.X}x{uniforms.Resolution.Y} uniformSize={Marshal.SizeOf<SquaresConstants>()}");

        encoder.SetPipeline(_pipeline);
        // MemoryMarshal.AsBytes views the local struct, passed by reference through `in`, as its
        // 96 raw bytes for constant slot 0. Reordering the fields therefore changes what the
        // shader receives at each offset.
        encoder.SetConstants(0, System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<SquaresConstants>(in uniforms)));
        encoder.Draw(RenderingConstants.FullscreenTriangleVertices, RenderingConstants.SingleInstance);
    }

    public void DeInitialize(IRhi rhi)
    {
        // Only clears the flag. The shared pipeline is not destroyed, and a later Initialize picks
        // it up again.
        if (!IsInitialized) return;
        IsInitialized = false;
    }

    public void Dispose()
    {
        // Only marks the instance as disposed and releases no GPU resources. Initialize throws
        // from then on.
        if (_disposed) return;
        _disposed = true;
    }

    /// <summary>
    /// The fields add up to the declared size. Six floats plus Center fill 32 bytes, and the two
    /// scales and two reserved floats bring it to 48. Each Vector3 is followed by a reserved float,
    /// ending at 64 and 80. Resolution and two more floats reach 96. Pack = 1 adds no hidden
    /// padding, so Foreground starts at offset 48 and Background at 64.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 96)]
    private struct SquaresConstants
    {
        public float Time;
        public float Speed10;
        public float RingCount2;
        public float RingSize2;
        public float Fade2;
        public float Zoom6;
        public System.Numerics.Vector2 Center;
        public float WidthScale2;
        public float HeightScale2;
        public float ReservedA;
        public float ReservedB;
        public System.Numerics.Vector3 Foreground;
        public float ReservedC;
        public System.Numerics.Vector3 Background;
        public float ReservedD;
        public System.Numerics.Vector2 Resolution;
        public float ReservedE;
        public float ReservedF;
    }

    private static SceneSharedResourceSet CreateSharedResources(IRhi rhi)
    {
        var vsHandle = ShaderLoader.Load(rhi, ShaderStage.Vertex, "Shaders/Vulkan/squares.vert.spv");
        var psHandle = ShaderLoader.Load(rhi, ShaderStage.Fragment, "Shaders/Vulkan/squares.frag.spv");

        // Renders to Rgba8 with no depth format, opaque blending and no face culling.
        var pipelineHandle = rhi.CreatePipeline(new PipelineDesc(vsHandle, psHandle, TextureFormat.Rgba8, TextureFormat.None, BlendMode.Opaque, default(DepthState), CullMode.None, 1));
        var samplerHandle = rhi.CreateSampler(new SamplerDesc(FilterMode.Linear, FilterMode.Linear, AddressMode.Repeat, AddressMode.Repeat, AddressMode.Repeat));
        return new SceneSharedResourceSet(vsHandle, psHandle, pipelineHandle, samplerHandle);
    }
}
