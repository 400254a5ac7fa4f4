/*
 * Renders a full-screen plasma effect. Each frame it binds a shared pipeline, writes a 64-byte
 * padded constant block to slot 0 and draws three vertices. Initialize must run first: it takes
 * the fullscreen vertex shader, the plasma pixel shader, the pipeline and a sampler from the RHI's
 * shared-resource cache keyed by this scene's type. Render converts the byte properties to floats,
 * packs the three colour bytes into one vector and derives time from elapsed seconds and Speed.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Scenes;

public sealed class PlasmaRhiScene : IRhiScene, IDisposable
{
    /// <summary>
    /// All of these 0–255 knobs are sent to the shader as raw floats without normalisation.
    /// </summary>
    [SceneKnob(SnapOnMorph = true)] public byte Speed { get; set; } = 84;
    public byte Zoom { get; set; } = 7;
    public byte Complexity { get; set; } = 125;
    public byte Specular { get; set; } = 29;
    public byte ColorRed { get; set; } = 29;
    public byte ColorGreen { get; set; } = 29;
    public byte ColorBlue { get; set; } = 29;

    void IRhiScene.Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx) => Render(rhi, encoder, in ctx);

    public string Name => "Plasma";

    public bool IsInitialized { get; private set; }

    private ShaderHandle _vs;
    private ShaderHandle _ps;
    private PipelineHandle _pipeline;
    private SamplerHandle _sampler;
    private bool _disposed;
    private long _renderCount;

/// <summary>
/// The padding places color at offset 32 and resolution at offset 48, so each begins on a 16-byte
/// boundary. With the two trailing pads the block fills exactly the declared 64 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 64)]
    private struct PlasmaParams
    {
        public float time;
        public float speed;
        public float zoom;
        public float complexity;
        public float specular;
        public float padding0;
        public float padding1;
        public float padding2;
        public Vector3 color;
        public float padding3;
        public Vector2 resolution;
        public float padding4;
        public float padding5;
    }

    public void Initialize(IRhi rhi)
    {
        if (rhi is null) throw new ArgumentNullException(nameof(rhi));
        if (_disposed) throw new ObjectDisposedException(nameof(PlasmaRhiScene));
        // An already initialized scene skips the cache lookup entirely.
        if (IsInitialized) return;

        // The pipeline and sampler settings match the particle scene, and only the pixel shader
        // differs.
        var shared = rhi.SharedResources.GetOrCreate(typeof(PlasmaRhiScene), static r =>
        {
            var v = ShaderLoader.Load(r, ShaderStage.Vertex, "Rendering/Shaders/fullscreen.vs.hlsl");
            var p = ShaderLoader.Load(r, ShaderStage.Pixel, "Rendering/Shaders/plasma.ps.hlsl");
            var pipe = r.CreatePipeline(new PipelineDesc(v, p, TextureFormat.R8G8B8A8_UNORM, TextureFormat.D24_UNORM_S8_UINT, BlendMode.Opaque, default(DepthState), CullMode.None, 1));
            var smp = r.CreateSampler(new SamplerDesc(FilterMode.Linear, FilterMode.Linear, AddressMode.Repeat, AddressMode.Repeat, AddressMode.Repeat));
            return new SceneSharedResourceSet(v, p, pipe, smp);
        });

        _vs = shared.Vs;
        _ps = shared.Ps;
        _pipeline = shared.Pipeline;
        _sampler = shared.Sampler;

        ClaudeDebugLog.Write($"[PLASMA] {Name}.Initialize complete: VS={_vs.Id} PS={_ps.Id} Pipeline={_pipeline.Id} Sampler={_sampler.Id} constSize={Marshal.SizeOf<PlasmaParams>()}");

        IsInitialized = true;
    }

    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        // Until Initialize succeeds, or once DeInitialize runs, no commands are encoded.
        if (!IsInitialized) return;

        // The time rate is 42 × Speed / 27 per second, so the default Speed of 84 gives about
        // 130.7 units per second, and a Speed of 0 stops the motion.
        float t = (float)(ctx.ElapsedSeconds * 3.0 * 14.0 * (Speed / 27.0));
        // Non-positive target dimensions are replaced by 1920×1080.
        float width = ctx.TargetWidth > 0 ? ctx.TargetWidth : 1920f;
        float height = ctx.TargetHeight > 0 ? ctx.TargetHeight : 1080f;
        // The padding fields are set explicitly to zero, and color carries the red, green and blue
        // bytes still in 0–255 units.
        var constants = new PlasmaParams
        {
            time = t,
            speed = Speed,
            zoom = Zoom,
            complexity = Complexity,
            specular = Specular,
            padding0 = 0f,
            padding1 = 0f,
            padding2 = 0f,
            color = new Vector3(ColorRed, ColorGreen, ColorBlue),
            padding3 = 0f,
            resolution = new Vector2(width, height),
            padding4 = 0f,
            padding5 = 0f
        };

        // This logs only on the first Render of the instance, because _renderCount keeps counting
        // through DeInitialize.
        if (Interlocked.Increment(ref _renderCount) == 1)
        {
            ClaudeDebugLog.Write($"[PLASMA] {Name}.Render#2: PipelineId={_pipeline.Id} t={t:F3} Speed={Speed} Zoom={Zoom} Complexity={Complexity} Color=({ColorRed},{ColorGreen},{ColorBlue}) Resolution=({width},{height})");
        }
        encoder.SetPipeline(_pipeline);
        // The local struct is viewed as 64 bytes in declared field order and uploaded to slot 0.
        encoder.SetConstants(0, MemoryMarshal.AsBytes(new ReadOnlySpan<PlasmaParams>(in constants)));
        encoder.Draw(3, 1);
    }

    public void DeInitialize(IRhi rhi)
    {
        if (!IsInitialized) return;
        // The handles are left in place and are fetched again on the next Initialize.
        IsInitialized = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Further Initialize calls then throw ObjectDisposedException.
        _disposed = true;
    }
}
