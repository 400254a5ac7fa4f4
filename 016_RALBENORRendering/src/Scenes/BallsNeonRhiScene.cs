/*
 * Draws a full-screen effect by binding one pipeline and pushing a 64-byte block of per-frame
 * constants built from the byte knob properties. Initialize fetches or builds the shaders,
 * pipeline and sampler through the backend's shared resource set, keyed on this scene type, so
 * instances of the scene share them; it keeps only the pipeline handle. Render encodes nothing
 * until Initialize has succeeded, and nothing again after DeInitialize. DeInitialize and Dispose
 * only flip flags and release no GPU objects here.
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
/// Fullscreen RHI scene that renders an orbiting plasma/"balls neon" effect.
/// </summary>
public sealed class BallsNeonRhiScene : IRhiScene
{
    private bool _isInitialized;
    private PipelineHandle _pipeline;
    private bool _disposed;
    /// <summary>
    /// Counts Render calls so that only the first call writes the debug line; Interlocked keeps the
    /// count exact if frames are encoded from more than one thread.
    /// </summary>
    private long _renderCount;

    /// <summary>Gets the stable scene name.</summary>
    public string Name => "BallsNeonEffect";

    /// <summary>Gets a value indicating whether the scene has been initialized.</summary>
    public bool IsInitialized
    {
        get => _isInitialized;
        private set => _isInitialized = value;
    }

    [SceneKnob(SnapOnMorph = true)]
    public byte Speed { get; set; } = (byte)Morphing.DefaultKnobValue;

    public byte Complexity { get; set; } = (byte)Morphing.DefaultKnobValue;

    public byte Force { get; set; } = (byte)128;

    public byte HueShift { get; set; }

    public byte GlowSize { get; set; } = (byte)Morphing.DefaultValue;

    public byte OrbitRadius { get; set; } = (byte)Morphing.DefaultKnobValue;

    public byte Gamma { get; set; } = (byte)Morphing.DefaultValue;

    public byte BackgroundDarkness { get; set; }

    public byte BackgroundRed { get; set; }

    public byte BackgroundGreen { get; set; }

    public byte BackgroundBlue { get; set; }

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
            throw new ObjectDisposedException(nameof(BallsNeonRhiScene));
        }

        // A second Initialize on a live instance is a no-op, so the shared set is not queried
        // again.
        if (IsInitialized)
        {
            return;
        }

        // use the scene's shared resources
        SceneSharedResourceSet sharedResources = rhi.SharedResources.GetOrCreate(typeof(BallsNeonRhiScene), static r =>
        {
            // create resources for the scene and cache them in your shared resources if needed
            ShaderHandle vs = ShaderLoader.Load(r, ShaderStage.Vertex, "Shaders/Builtin/FullscreenTri.vs");
            ShaderHandle ps = ShaderLoader.Load(r, ShaderStage.Pixel, "Shaders/Scenes/Balls/BallsNeon.ps");

            // The pipeline is described for a BGRA8 color target with a Depth24 depth target, with
            // blending and culling off, and it is built only when the shared set has no entry for
            // this type yet.
            PipelineHandle pipeline = r.CreatePipeline(new(
                vertex: vs,
                pixel: ps,
                colorTarget: TextureFormat.BGRA8_UNorm,
                depthTarget: TextureFormat.Depth24_UNorm,
                blend: BlendMode.None,
                depth: default,
                cull: CullMode.None,
                vsConstantsBytes: 1));

            // The set also carries a sampler using linear filtering and repeat addressing on all
            // three axes, but this scene reads only the pipeline back from it.
            return new(vs, ps, pipeline, r.CreateSampler(new(FilterMode.Linear, FilterMode.Linear, AddressMode.Repeat, AddressMode.Repeat, AddressMode.Repeat)));
        });

        _pipeline = sharedResources.Pipeline;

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

        // Speed scales the whole elapsed time linearly. At Speed 255 after 10 s, time = 10 × 0.6 ×
        // 2.0 × 1 = 12. At Speed 0, time stays 0 and the effect freezes. Changing Speed rescales
        // all past time at once, so the animation can jump.
        float time = (float)(ctx.ElapsedSeconds * 0.6 * 2.0 * (Speed / 255.0));
        // A zero or negative target size falls back to 1280×720, so the shader never receives a
        // zero resolution.
        float width = ctx.TargetWidth > 0 ? ctx.TargetWidth : 1280f;
        float height = ctx.TargetHeight > 0 ? ctx.TargetHeight : 720f;

        // Knob bytes reach the shader unnormalized, as floats from 0 to 255, and the background
        // channels do too. The fields fill exactly 64 bytes: eight floats (32), then Vector3 plus
        // pad (16), then Vector2 plus two pads (16).
        BallsNeonConstants constants = new BallsNeonConstants
        {
            Time = time,
            Complexity2 = Complexity,
            Force2 = Force,
            HueShift2 = HueShift,
            GlowSize2 = GlowSize,
            OrbitRadius2 = OrbitRadius,
            Gamma2 = Gamma,
            BackgroundDarkness2 = BackgroundDarkness,
            BackgroundColor = new Vector3(BackgroundRed, BackgroundGreen, BackgroundBlue),
            Padding1 = 0f,
            Resolution = new Vector2(width, height),
            Padding2 = 0f,
            Padding3 = 0f
        };

        if (Interlocked.Increment(ref _renderCount) == 1)
        {
            ClaudeDebugLog.Write(
                $"BallsNeonRhiScene.Render(first): pipeline={_pipeline.Id} res={width}x{height} cbBytes={Marshal.SizeOf<BallsNeonConstants>()}");
        }

        encoder.SetPipeline(_pipeline);
        // AsBytes reinterprets the single local struct as its raw bytes for slot 0, so field order
        // and the StructLayout must match the pixel shader's constant layout.
        encoder.SetConstants(0, MemoryMarshal.AsBytes(new ReadOnlySpan<BallsNeonConstants>(in constants)));
        // Three vertices and one instance, with no vertex buffer bound here; the pipeline's vertex
        // shader alone must produce the covering geometry.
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

        // Only the flag is cleared; the handles came from the shared set and stay alive, so a
        // later Initialize picks them up again.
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

        // After this, Initialize throws ObjectDisposedException; nothing else is released.
        _disposed = true;
    }

    /// <summary>
    /// Sequential with Pack = 1 and an explicit Size of 64, so the runtime inserts no gaps and the
    /// bytes line up with the shader's 16-byte registers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 64)]
    private struct BallsNeonConstants
    {
        public float Time;
        public float Complexity2;
        public float Force2;
        public float HueShift2;
        public float GlowSize2;
        public float OrbitRadius2;
        public float Gamma2;
        public float BackgroundDarkness2;

        public Vector3 BackgroundColor;
        public float Padding1;

        public Vector2 Resolution;
        public float Padding2;
        public float Padding3;
    }
}
