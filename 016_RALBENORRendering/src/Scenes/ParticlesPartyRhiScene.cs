/*
 * Draws a full-screen particle effect each frame by binding one pipeline, uploading a 48-byte
 * constant block and issuing a three-vertex draw. Initialize gets the shaders, pipeline and
 * sampler from the RHI's shared-resource cache under this scene's type, and it must complete
 * before Render does anything. On every Render call the byte-valued properties are copied as
 * floats into the constants. DeInitialize and Dispose only flip flags and release none of the
 * handles.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Scenes;

public sealed class ParticlesPartyRhiScene : IRhiScene, IDisposable
{
    /// <summary>
    /// Each of these 0–255 values reaches the shader unscaled as a float, and Speed also scales the
    /// time value built in Render.
    /// </summary>
    [SceneKnob(SnapOnMorph = true)] public byte Speed { get; set; } = 84;
    public byte ParticleCount { get; set; } = 84;
    public byte Intensity { get; set; } = 110;
    public byte Radius { get; set; } = 105;
    public byte ColorShift { get; set; }
    public byte CenterX { get; set; } = 105;
    public byte CenterY { get; set; } = 105;
    public byte FlashFrequency { get; set; }
    public byte BackgroundDarkness { get; set; }

    void IRhiScene.Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx) => Render(rhi, encoder, in ctx);

    public string Name => "Particles Party";

    public bool IsInitialized { get; private set; }

    private ShaderHandle _vs;
    private ShaderHandle _ps;
    private PipelineHandle _pipeline;
    private SamplerHandle _sampler;
    private bool _disposed;
    private long _renderCount;

/// <summary>
/// Ten floats take 40 bytes, and the two-float resolution at offset 40 brings the total to exactly
/// the declared 48, so field order fixes every byte offset that slot 0 receives.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 48)]
    private struct ParticleParams
    {
        public float time;
        public float speed;
        public float particleCount;
        public float intensity;
        public float radius;
        public float colorShift;
        public float centerX;
        public float centerY;
        public float flashFrequency;
        public float backgroundDarkness;
        public Vector2 resolution;
    }

    public void Initialize(IRhi rhi)
    {
        if (rhi is null) throw new ArgumentNullException(nameof(rhi));
        if (_disposed) throw new ObjectDisposedException(nameof(ParticlesPartyRhiScene));
        // A repeated call returns before the cache lookup, so the handles are fetched once per
        // initialization.
        if (IsInitialized) return;

        // The static factory builds the two shaders, an opaque no-cull pipeline with RGBA8 colour
        // and D24S8 depth formats, and a linear repeating sampler, and it is handed to GetOrCreate
        // with this scene's type as the key.
        var shared = rhi.SharedResources.GetOrCreate(typeof(ParticlesPartyRhiScene), static r =>
        {
            var v = ShaderLoader.Load(r, ShaderStage.Vertex, "Rendering/Shaders/fullscreen.vs.hlsl");
            var p = ShaderLoader.Load(r, ShaderStage.Pixel, "Rendering/Shaders/particles_party.ps.hlsl");
            var pipe = r.CreatePipeline(new PipelineDesc(v, p, TextureFormat.R8G8B8A8_UNORM, TextureFormat.D24_UNORM_S8_UINT, BlendMode.Opaque, default(DepthState), CullMode.None, 1));
            var smp = r.CreateSampler(new SamplerDesc(FilterMode.Linear, FilterMode.Linear, AddressMode.Repeat, AddressMode.Repeat, AddressMode.Repeat));
            return new SceneSharedResourceSet(v, p, pipe, smp);
        });

        _vs = shared.Vs;
        _ps = shared.Ps;
        _pipeline = shared.Pipeline;
        _sampler = shared.Sampler;

        ClaudeDebugLog.Write($"[PARTICLES_PARTY] {Name}.Initialize complete: VS={_vs.Id} PS={_ps.Id} Pipeline={_pipeline.Id} Sampler={_sampler.Id} constSize={Marshal.SizeOf<ParticleParams>()}");

        IsInitialized = true;
    }

    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        // Render does nothing before Initialize has run or after DeInitialize.
        if (!IsInitialized) return;

        // Time advances at 48 × Speed / 27 units per second, so the default Speed of 84 gives
        // about 149.3 per elapsed second, and a Speed of 0 freezes the animation at t = 0.
        float t = (float)(ctx.ElapsedSeconds * 3.0 * 16.0 * (Speed / 27.0));
        // A zero or negative target size falls back to 1920×1080, so the shader never gets a zero
        // resolution.
        float width = ctx.TargetWidth > 0 ? ctx.TargetWidth : 1920f;
        float height = ctx.TargetHeight > 0 ? ctx.TargetHeight : 1080f;
        var constants = new ParticleParams
        {
            time = t,
            speed = Speed,
            particleCount = ParticleCount,
            intensity = Intensity,
            radius = Radius,
            colorShift = ColorShift,
            centerX = CenterX,
            centerY = CenterY,
            flashFrequency = FlashFrequency,
            backgroundDarkness = BackgroundDarkness,
            resolution = new Vector2(width, height)
        };

        // The counter is never reset, so this diagnostic line is written only on the first Render
        // of the instance, even across re-initialization.
        if (Interlocked.Increment(ref _renderCount) == 1)
        {
            ClaudeDebugLog.Write($"[PARTICLES_PARTY] {Name}.Render#2: PipelineId={_pipeline.Id} elapsed={ctx.ElapsedSeconds:F3}s t={t:F3} Speed={Speed:F3} Particles={ParticleCount} Resolution=({width},{height}) constSize={Marshal.SizeOf<ParticleParams>()}");
        }
        encoder.SetPipeline(_pipeline);
        // The one-element span over the local is reinterpreted as its 48 raw bytes and written to
        // constants slot 0.
        encoder.SetConstants(0, MemoryMarshal.AsBytes(new ReadOnlySpan<ParticleParams>(in constants)));
        // The draw uses three vertices and one instance, and no vertex buffer is set here.
        encoder.Draw(3, 1);
    }

    public void DeInitialize(IRhi rhi)
    {
        if (!IsInitialized) return;
        // Only the flag is cleared, and a later Initialize fetches the handles from the cache
        // again.
        IsInitialized = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // After this, Initialize throws ObjectDisposedException, while Render still depends only
        // on IsInitialized.
        _disposed = true;
    }
}
