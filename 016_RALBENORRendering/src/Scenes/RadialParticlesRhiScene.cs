/*
 * Draws a full-screen radial particle effect with one six-vertex draw call. Each frame it fills a
 * 64-byte constant block from byte knobs and the elapsed time. Initialize gets a shader pair,
 * pipeline and sampler from the RHI's shared-resource cache, keyed on this type, so all instances
 * reuse one set. Render does nothing until Initialize has run, and DeInitialize and Dispose only
 * change flags.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Scenes;

public sealed class RadialParticlesRhiScene : IRhiScene
{
    /// <summary>
    /// Packed to exactly 64 bytes so its raw bytes can be copied straight into the constant slot.
    /// The fields hold eight floats (32 bytes), then Color plus padding (16), then Resolution plus
    /// two pads (16). Reordering or resizing any field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 64)]
    struct ParticleConstants
    {
        public float Time;
        public float Speed8;
        public float Complexity5;
        public float Force5;
        public float Smoothing2;
        public float ColorMode3;
        public float Reserved0;
        public float Reserved1;
        /// <summary>
        /// Color starts at byte 32, and Reserved2 pads it out so that Resolution begins at byte 48.
        /// </summary>
        public Vector3 Color;
        public float Reserved2;
        public Vector2 Resolution;
        public float Reserved3;
        public float Reserved4;
    }

    ShaderHandle vs, ps;
    PipelineHandle pipeline;
    SamplerHandle linear;
    
    bool disposed;

    public string Name => "Fullscreen / Radial Particles";
    public bool IsInitialized { get; private set; }

    [SceneKnob(SnapOnMorph = true)]
    public byte Speed { get; set; } = 84;

    public byte Complexity { get; set; } = 105;
    public byte Force { get; set; } = 110;
    public byte Smoothing { get; set; } = 0;
    public byte ColorMode { get; set; } = 0;
    public byte ColorRed { get; set; } = 29;
    public byte ColorGreen { get; set; } = 29;
    public byte ColorBlue { get; set; } = 29;

    public void Initialize(IRhi rhi)
    {
        if (rhi is null) throw new ArgumentNullException(nameof(rhi));
        if (disposed) throw new ObjectDisposedException(nameof(RadialParticlesRhiScene));
        // A repeated call returns here and keeps the handles from the first call.
        if (IsInitialized) return;

        // Scene-level singleton: all instances share one set of shaders, pipeline and sampler.
        var res = rhi.SharedResources.GetOrCreate(
            typeof(RadialParticlesRhiScene),
            r =>
            {
                ShaderHandle sharedVs = ShaderLoader.Load(r, ShaderStage.Vertex, "particles.vert.spv");
                ShaderHandle sharedPs = ShaderLoader.Load(r, ShaderStage.Pixel, "particles.frag.spv");
                PipelineHandle sharedPipeline = r.CreatePipeline(new PipelineDesc(
                    VertexShader: sharedVs,
                    FragmentShader: sharedPs,
                    ColorFormat: TextureFormat.Bgra8UnormSrgb,
                    DepthFormat: TextureFormat.Undefined,
                    Blend: BlendMode.None,
                    Depth: default,
                    Cull: CullMode.None));
                SamplerHandle sharedSampler = r.CreateSampler(new SamplerDesc(
                    MinFilter: FilterMode.Linear,
                    MagFilter: FilterMode.Linear,
                    AddressU: AddressMode.ClampToEdge,
                    AddressV: AddressMode.ClampToEdge,
                    AddressW: AddressMode.ClampToEdge));
                return new SceneSharedResourceSet(sharedVs, sharedPs, sharedPipeline, sharedSampler);
            });
        vs = res.Vs;
        ps = res.Ps;
        pipeline = res.Pipeline;
        linear = res.Sampler;

        ClaudeDebugLog.Write($"RadialParticles: Initialize VsId={vs.Id} PsId={ps.Id} PipeId={pipeline.Id} SampId={linear.Id} cbSize={System.Runtime.InteropServices.Marshal.SizeOf<ParticleConstants>()}");
        IsInitialized = true;
    }

    long renderCount;

    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        if (!IsInitialized) return;

        // The factor 0.03 × 32 is 0.96, scaled by Speed/27. At the default Speed of 84, Time grows
        // by about 2.99 per second, and a Speed of 0 holds it at 0.
        float timeVal = (float)(ctx.ElapsedSeconds * 0.03 * 32.0 * (Speed / 27.0));

        // Knobs and color channels are sent as raw 0–255 floats, not normalized. If either target
        // dimension is zero or negative, that dimension falls back to 1280 or 800.
        var constants = new ParticleConstants
        {
            Time = timeVal,
            Speed8 = Speed,
            Complexity5 = Complexity,
            Force5 = Force,
            Smoothing2 = Smoothing,
            ColorMode3 = ColorMode,
            Reserved0 = 0f,
            Reserved1 = 0f,
            Color = new Vector3(ColorRed, ColorGreen, ColorBlue),
            Reserved2 = 0f,
            Resolution = new Vector2(ctx.TargetWidth > 0 ? ctx.TargetWidth : 1280, ctx.TargetHeight > 0 ? ctx.TargetHeight : 800),
            Reserved3 = 0f,
            Reserved4 = 0f
        };

        // Interlocked lets only the first call log, even if Render runs on several threads.
        if (Interlocked.Increment(ref renderCount) == 1)
            ClaudeDebugLog.Write($"RadialParticles: Render pipe={pipeline.Id} t={ctx.ElapsedSeconds:F3}/{timeVal:F2} k={Speed}/{Complexity}/{Force}/{Smoothing} c={ColorMode} res={constants.Resolution.X}x{constants.Resolution.Y} cbSize={System.Runtime.InteropServices.Marshal.SizeOf<ParticleConstants>()}");

        encoder.SetPipeline(pipeline);
        // AsBytes views the single stack struct as its 64 bytes for constant slot 0, with no array
        // allocated.
        encoder.SetConstants(0, MemoryMarshal.AsBytes(new ReadOnlySpan<ParticleConstants>(in constants)));
        // Draws six vertices and one instance, with no vertex or index buffer bound in this
        // method.
        encoder.Draw(6, 1);
    }

    /// <summary>
    /// The explicit interface member just forwards to the public Render.
    /// </summary>
    void IRhiScene.Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        Render(rhi, encoder, in ctx);
    }

    public void DeInitialize(IRhi rhi)
    {
        if (!IsInitialized) return;
        // Only the flag is cleared; the cached handles stay in the fields until a later Initialize
        // assigns them again.
        IsInitialized = false;
    }

    public void Dispose()
    {
        if (disposed) return;
        // No resources are released here; the flag only makes any later Initialize throw.
        disposed = true;
    }
}
