/*
 * Draws a rotating grid with a single three-vertex draw whose look comes entirely from a block of
 * per-frame constants. Initialize takes shader, pipeline and sampler handles from the device's
 * shared resource cache, keyed by this type, and keeps them in fields. Render then turns the
 * byte-valued public parameters and the frame's elapsed time into an 80-byte constant block, binds
 * the pipeline, pushes the block to slot 0 and issues the draw. Render does nothing until
 * Initialize has run, and DeInitialize makes it a no-op again. Each instance logs once at
 * initialization and once for its first rendered frame.
 */
using System;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Utils;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// Holds twelve byte parameters that callers may change between frames; Render reads each one again
/// on every call, so a change shows on the next drawn frame.
/// </summary>
public sealed class RotatingGridRhiScene : IRhiScene, IDisposable
{
    public string Name => "Rotating Grid (RHI)";

    public bool IsInitialized { get; private set; }

    // Parameters with defaults (stored as bytes)
    public byte RotationSpeed { get => _rotationSpeed; set => _rotationSpeed = value; }
    public byte LineThickness { get => _lineThickness; set => _lineThickness = value; }
    public byte Zoom { get => _zoom; set => _zoom = value; }
    public byte CenterX { get => _centerX; set => _centerX = value; }
    public byte CenterY { get => _centerY; set => _centerY = value; }
    public byte EdgeSmoothness { get => _edgeSmoothness; set => _edgeSmoothness = value; }
    public byte ForegroundRed { get => _foregroundRed; set => _foregroundRed = value; }
    public byte ForegroundGreen { get => _foregroundGreen; set => _foregroundGreen = value; }
    public byte ForegroundBlue { get => _foregroundBlue; set => _foregroundBlue = value; }
    public byte BackgroundRed { get => _backgroundRed; set => _backgroundRed = value; }
    public byte BackgroundGreen { get => _backgroundGreen; set => _backgroundGreen = value; }
    public byte BackgroundBlue { get => _backgroundBlue; set => _backgroundBlue = value; }

    /// <summary>
    /// These are the defaults. The setters accept any byte from 0 to 255 without clamping, and
    /// Render converts each one unchanged to a float, so the constants carry the raw 0–255 value.
    /// </summary>
    private byte _rotationSpeed = 97;
    private byte _lineThickness = 27;
    private byte _zoom = 26;
    private byte _centerX = 105;
    private byte _centerY = 105;
    private byte _edgeSmoothness = 9;
    private byte _foregroundRed = 29;
    private byte _foregroundGreen = 29;
    private byte _foregroundBlue = 29;
    private byte _backgroundRed = 0;
    private byte _backgroundGreen = 0;
    private byte _backgroundBlue = 0;

    /// <summary>
    /// These are copied from the shared resource set in Initialize; this class never creates or
    /// releases them on its own.
    /// </summary>
    private ShaderHandle _vsHandle;
    private ShaderHandle _psHandle;
    private PipelineHandle _pipelineHandle;
    private SamplerHandle _samplerHandle;
    private bool _disposed;
    /// <summary>
    /// Counts the Render calls that pass the initialization check. Only the first increment, to 1,
    /// writes the frame log, and the count is never reset, so re-initializing does not log again.
    /// </summary>
    private long _frameCount;

    /// <summary>
    /// Pack = 1 removes padding, and the fields add up to exactly 80 bytes: four floats (16),
    /// center (8), two floats (8), two Vector4 colors (32), resolution (8) and two floats (8). The
    /// bytes go to the encoder as they are, so this order and these offsets are the layout the
    /// shader side receives.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 80)]
    private struct GridConstants
    {
        public float time;
        public float lineThickness;
        public float zoom;
        public float scale;
        public Vector2 center;
        public float edgeSmoothness;
        public float brightness;
        public Vector4 foregroundColor;
        public Vector4 backgroundColor;
        public Vector2 resolution;
        public float offsetA;
        public float offsetB;
    }

    /// <summary>
    /// Throws on a null device or after Dispose. If the scene is already initialized it returns at
    /// once, so repeated calls keep the handles from the first call.
    /// </summary>
    public void Initialize(IRhi rhi)
    {
        if (rhi is null) throw new ArgumentNullException(nameof(rhi));
        if (_disposed) throw new ObjectDisposedException(nameof(RotatingGridRhiScene));
        if (IsInitialized)
        {
            return;
        }

        // Load shaders via vendor-neutral loader
        var shared = rhi.SharedResources.GetOrCreate(
            typeof(RotatingGridRhiScene),
            r =>
            {
                // The factory works on the device reference r it is handed. It loads both shader
                // stages from named slang sources, then creates a pipeline and a sampler, and
                // returns all four as one set.
                var vs = ShaderLoader.Load(r, ShaderStage.Vertex, "Scenes.RotatingGridRhi.VS.slang");
                var ps = ShaderLoader.Load(r, ShaderStage.Pixel, "Scenes.RotatingGridRhi.PS.slang");

                // The pipeline is built for a B8G8R8A8_UNorm color target with no depth format, no
                // blending, no culling and one sample per pixel.
                var pipeline = r.CreatePipeline(new PipelineDesc(
                    VertexShader: vs,
                    FragmentShader: ps,
                    ColorFormat: TextureFormat.B8G8R8A8_UNorm,
                    DepthFormat: TextureFormat.Unknown,
                    Blend: BlendMode.None,
                    Depth: default,
                    Cull: CullMode.None,
                    SampleCount: 1));

                var sampler = r.CreateSampler(new SamplerDesc(
                    MinFilter: FilterMode.Linear,
                    MagFilter: FilterMode.Linear,
                    AddressU: AddressMode.Clamp,
                    AddressV: AddressMode.Clamp,
                    AddressW: AddressMode.Clamp));

                return new SceneSharedResourceSet(vs, ps, pipeline, sampler);
            });

        _vsHandle = shared.Vs;
        _psHandle = shared.Ps;
        _pipelineHandle = shared.Pipeline;
        _samplerHandle = shared.Sampler;

        // Log initialization
        ClaudeDebugLog.Write($"[RotatingGridRhiScene] Initialized: VS={_vsHandle.Id} PS={_psHandle.Id} Pipeline={_pipelineHandle.Id} Sampler={_samplerHandle.Id}\r\n[RotatingGridRhiScene] SceneConstants layout: Size={Marshal.SizeOf<GridConstants>()}, ExpectedPs=80\r\n");

        // This is set last, so if shader loading or pipeline creation throws, the scene stays
        // uninitialized and Render keeps returning early.
        IsInitialized = true;
    }

    /// <summary>
    /// Rebuilds the whole constant block on every frame from the current parameters and ctx. The
    /// block lives in a local; MemoryMarshal.AsBytes views that one struct as its 80 bytes without
    /// a separate buffer, and the view is used only for the SetConstants call.
    /// </summary>
    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        if (!IsInitialized)
        {
            return;
        }

        // Maps RotationSpeed linearly to (RotationSpeed − 50) / 50 × π²/2 rad/s. A value of 50
        // stops the grid, and lower values turn it the other way. With the default 97: 47 / 50 ×
        // 4.935 ≈ 4.64 rad/s; 0 gives about −4.93 and 255 about 20.2.
        var speedRadPerSec = (Math.PI / 2) * (RotationSpeed - 50) / 50.0 * Math.PI;
        // The angle is elapsed time multiplied by the current speed, not a running sum. Changing
        // RotationSpeed therefore jumps the angle straight to the new product; at 10 s, going from
        // 97 to 50 moves it from about 46.4 rad to 0. The angle is sent in the time field.
        var angle = (float)(ctx.ElapsedSeconds * speedRadPerSec);

        // Resolution comes from the offscreen render target.
        // Fallback ensures shader never gets 0x0 (bad UV math / NaNs).
        float resX = ctx.TargetWidth > 0 ? ctx.TargetWidth : 512;
        float resY = ctx.TargetHeight > 0 ? ctx.TargetHeight : 512;

        // Pack constants (80 bytes total)
        var constants = new GridConstants
        {
            time = angle,
            lineThickness = LineThickness,
            zoom = Zoom,
            scale = 1.0f,
            center = new Vector2(CenterX, CenterY),
            edgeSmoothness = EdgeSmoothness,
            brightness = 1.0f,
            foregroundColor = new Vector4(ForegroundRed, ForegroundGreen, ForegroundBlue, 0.0f),
            backgroundColor = new Vector4(BackgroundRed, BackgroundGreen, BackgroundBlue, 0.0f),
            resolution = new Vector2(resX, resY),
            offsetA = 1.0f,
            offsetB = 1.0f
        };

        // One-time log of first-frame values
        if (Interlocked.Increment(ref _frameCount) == 1)
        {
            ClaudeDebugLog.Write($"[RotatingGridRhiScene] Frame 1: Pipeline={_pipelineHandle.Id} angle={angle:F3} rad LineThickness={LineThickness} Zoom={Zoom} Center=({CenterX},{CenterY}) EdgeSmoothness={EdgeSmoothness} Resolution={resX},{resY}\r\n");
        }

        // Set pipeline
        encoder.SetPipeline(_pipelineHandle);

        // Push constants - pass ReadOnlySpan<byte>
        encoder.SetConstants(0, MemoryMarshal.AsBytes(new ReadOnlySpan<GridConstants>(in constants)));

        // Draw fullscreen triangle
        const uint vtxCount = 3;
        const uint instCount = 1;
        // No vertex or index buffer is bound before this draw; the pipeline and the pushed
        // constants are all it has.
        encoder.Draw(vertexCount: vtxCount, instanceCount: instCount);
    }

    /// <summary>
    /// Clears only the flag. The handles stay in their fields, Render turns into a no-op, and a
    /// later Initialize fetches the shared set again.
    /// </summary>
    public void DeInitialize(IRhi rhi)
    {
        if (!IsInitialized)
        {
            return;
        }

        IsInitialized = false;
    }

    /// <summary>
    /// Sets only the disposed flag, which makes later Initialize calls throw
    /// ObjectDisposedException; calling it again returns early.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
    }
}
