/*
 * Draws a rotating, animated checkerboard over the full target by binding one pipeline and
 * uploading a 112-byte constant block built from the byte knob properties each frame. Initialize
 * gets the shaders, pipeline and sampler from the backend's shared resource set, keyed on this
 * scene type, so instances share them; it caches all four handles in fields. Render does nothing
 * before Initialize succeeds or after DeInitialize. Otherwise it turns elapsed time into a wrapped
 * time value and a rotation angle, sorts AnimationMode into four phases, and issues one
 * three-vertex draw. DeInitialize and Dispose only change flags.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using RALBENOR.Data.Scenes;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// Fullscreen checkerboard scene using the RHI framework with shading effects.
/// </summary>
public sealed class CheckerboardRhiScene : IRhiScene
{
    private bool _isInitialized;
    private ShaderHandle _vs;
    private ShaderHandle _ps;
    private PipelineHandle _pipeline;
    private SamplerHandle _sampler;
    private bool _disposed;
    /// <summary>
    /// Counts Render calls so that only the first call logs its inputs; Interlocked keeps the count
    /// exact across threads.
    /// </summary>
    private long _renderCount;

    /// <summary>Gets the stable scene name.</summary>
    public string Name => "Checkerboard";

    /// <summary>Gets a value indicating whether the scene has been initialized.</summary>
    public bool IsInitialized
    {
        get => _isInitialized;
        private set => _isInitialized = value;
    }

    public byte Color1Red { get; set; } = (byte)Morphing.DefaultKnobValue;

    public byte Color1Green { get; set; } = (byte)Morphing.DefaultKnobValue;

    public byte Color1Blue { get; set; } = (byte)Morphing.DefaultKnobValue;

    public byte Color2Red { get; set; }

    public byte Color2Green { get; set; }

    public byte Color2Blue { get; set; }

    public byte BackgroundRed { get; set; } = (byte)Morphing.DefaultValue;

    public byte BackgroundGreen { get; set; } = (byte)Morphing.DefaultValue;

    public byte BackgroundBlue { get; set; } = (byte)Morphing.DefaultValue;

    public byte GridSizeX { get; set; } = (byte)Morphing.DefaultValue;

    public byte GridSizeY { get; set; } = (byte)Morphing.DefaultValue;

    public byte LineThickness { get; set; }

    public byte RotationSpeed { get; set; } = (byte)Morphing.DefaultKnobValue;

    public byte Zoom { get; set; } = (byte)Morphing.DefaultValue;

    public byte CenterX { get; set; } = (byte)Morphing.DefaultKnobValue;

    public byte CenterY { get; set; } = (byte)Morphing.DefaultKnobValue;

    public byte EdgeSmoothness { get; set; } = (byte)9;

    public byte AnimationMode { get; set; }

    public byte AnimationIntensity { get; set; } = (byte)81;

    /// <summary>
    /// Initializes scene resources and GPU objects against the provided backend.
    /// </summary>
    public void Initialize(IRhi rhi)
    {
        if (rhi is null)
        {
            throw new ArgumentNullException(nameof(rhi));
        }

        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(CheckerboardRhiScene));
        }

        // Repeated Initialize calls return early and leave the cached handles as they are.
        if (IsInitialized)
        {
            return;
        }

        // use the scene's shared resources
        SceneSharedResourceSet sharedResources = rhi.SharedResources.GetOrCreate(typeof(CheckerboardRhiScene), static r =>
        {
            // create resources for the scene and cache them in your shared resources if needed
            ShaderHandle vs = ShaderLoader.Load(r, ShaderStage.Vertex, "Shaders/Builtin/FullscreenTri.vs");
            ShaderHandle ps = ShaderLoader.Load(r, ShaderStage.Pixel, "Shaders/Scenes/Checkerboard/Checkerboard.ps");

            // Built only when the shared set has no entry for this type. It targets BGRA8 color
            // with Depth24 depth, with blending and culling off.
            PipelineHandle pipeline = r.CreatePipeline(new(
                vertex: vs,
                pixel: ps,
                colorTarget: TextureFormat.BGRA8_UNorm,
                depthTarget: TextureFormat.Depth24_UNorm,
                blend: BlendMode.None,
                depth: default,
                cull: CullMode.None,
                vsConstantsBytes: 1));

            return new(vs, ps, pipeline, r.CreateSampler(new(FilterMode.Linear, FilterMode.Linear, AddressMode.Repeat, AddressMode.Repeat, AddressMode.Repeat)));
        });

        // The handles are copied out of the shared set; this instance never releases them.
        _vs = sharedResources.Vs;
        _ps = sharedResources.Ps;
        _pipeline = sharedResources.Pipeline;
        _sampler = sharedResources.Sampler;

        // Logged on every successful first Initialize. The struct size should read 112 to match
        // the seven registers the shader expects.
        ClaudeDebugLog.Write($"Checkerboard.Initialize: vs id={_vs.Id} ps id={_ps.Id} pipeline id={_pipeline.Id} sampler id={_sampler.Id} csSize={Marshal.SizeOf<CheckerboardConstants>()}");

        IsInitialized = true;
    }

    /// <summary>
    /// Encodes the scene draw commands into the provided command encoder.
    /// </summary>
    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        if (!IsInitialized)
        {
            return;
        }

        // Time wraps every 2000 s of elapsed time. For example, 2100 s gives 2100 × 0.5 = 1050,
        // and 1050 % 1000 = 50.
        float time = (float)(ctx.ElapsedSeconds * 0.5f % 1000);
        double speedScale = 0.6;
        // RotationSpeed 128 is the still point. At 255 the speed is 0.6 × (127 / 128 × 3) ≈ 1.79
        // rad/s, and at 0 it is 0.6 × (−3) = −1.8 rad/s, which turns the other way.
        double chosenSpeed = speedScale * (((double)RotationSpeed - 128.0) / 128.0 * 3.0);
        // The angle is not wrapped, so it keeps growing with elapsed time, and changing
        // RotationSpeed rescales all past rotation at once.
        float angle = (float)(ctx.ElapsedSeconds * chosenSpeed);

        // Byte ranges map to phases: 0–83 gives 0, 84–170 gives 1, 171–233 gives 2, and 234–255
        // gives 3. For example, AnimationMode 200 gives phase 2.
        int animationModeInt = AnimationMode < 84 ? 0 : AnimationMode < 171 ? 1 : AnimationMode < 234 ? 2 : 3;

        // A zero or negative target size falls back to 1280×720, so the shader never receives a
        // zero resolution.
        float width = ctx.TargetWidth > 0 ? ctx.TargetWidth : 1280f;
        float height = ctx.TargetHeight > 0 ? ctx.TargetHeight : 720f;

        // Color channels and other knobs are sent unnormalized as floats from 0 to 255, while each
        // color's alpha is written as 1.0.
        CheckerboardConstants constants = new CheckerboardConstants
        {
            Color1 = new(Color1Red, Color1Green, Color1Blue, 1.0f),
            Color2 = new(Color2Red, Color2Green, Color2Blue, 1.0f),
            BackgroundColor = new(BackgroundRed, BackgroundGreen, BackgroundBlue, 1.0f),
            GridSizeX2 = GridSizeX,
            GridSizeY2 = GridSizeY,
            LineThickness2 = LineThickness,
            Rotation = angle,
            Zoom2 = Zoom,
            Padding1 = 0f,
            Center = new(CenterX, CenterY),
            EdgeSmoothness2 = EdgeSmoothness,
            Time = time,
            AnimationPhase = animationModeInt,
            AnimationIntensity2 = AnimationIntensity,
            Resolution = new(width, height),
            Padding2 = 0f,
            Padding3 = 0f
        };

        if (Interlocked.Increment(ref _renderCount) == 1)
        {
            ClaudeDebugLog.Write(
                $"Checkerboard.Render(first): pipeline={_pipeline.Id} time={time:F3} angle={angle:F3} grid={GridSizeX}x{GridSizeY} mode={animationModeInt} res={width}x{height}");
        }

        encoder.SetPipeline(_pipeline);
        // AsBytes reinterprets the local struct as its 112 raw bytes for slot 0, so field order
        // must match the shader's register layout.
        encoder.SetConstants(slot: 0, MemoryMarshal.AsBytes(new ReadOnlySpan<CheckerboardConstants>(in constants)));
        // Three vertices and one instance, with no vertex buffer bound; the pipeline's vertex
        // shader alone covers the target.
        encoder.Draw(3, 1);
    }

    /// <summary>
    /// Releases all resources owned by the scene instance.
    /// </summary>
    public void DeInitialize(IRhi rhi)
    {
        if (!IsInitialized)
        {
            return;
        }

        // Only the flag is cleared; the shared handles stay alive for a later Initialize.
        IsInitialized = false;
    }

    /// <summary>
    /// Releases unmanaged resources and marks the object as disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // After this, Initialize throws ObjectDisposedException; no handles are released here.
        _disposed = true;
    }

    /// <summary>
    /// Pack = 1 with an explicit size of seven 16-byte registers (112 bytes). Each group of four
    /// scalars or vectors totals 16 bytes, so no register is split.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 7 * 16)]
    private struct CheckerboardConstants
    {
        public Vector4 Color1;          // dataPs[0]
        public Vector4 Color2;          // dataPs[1]
        public Vector4 BackgroundColor; // dataPs[2]
        public float GridSizeX2;        // dataPs[3].x
        public float GridSizeY2;        // dataPs[3].y
        public float LineThickness2;    // dataPs[3].z
        public float Rotation;          // dataPs[3].w
        public float Zoom2;             // dataPs[4].x
        public float Padding1;          // dataPs[4].y
        public Vector2 Center;          // dataPs[4].zw
        public float EdgeSmoothness2;   // dataPs[5].x
        public float Time;              // dataPs[5].y
        /// <summary>
        /// This field is a 32-bit integer, not a float, so the shader must read this lane as an
        /// integer.
        /// </summary>
        public int AnimationPhase;      // dataPs[5].z
        public float AnimationIntensity2;// dataPs[5].w
        public Vector2 Resolution;      // dataPs[6].xy
        public float Padding2;          // dataPs[6].z
        public float Padding3;          // dataPs[6].w
    }
}
