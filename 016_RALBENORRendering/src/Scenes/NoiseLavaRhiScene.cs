/*
 * Renders an animated effect with a single draw that samples a fixed-seed 256×256 one-channel
 * noise texture. The shaders, pipeline and repeat-addressed sampler come from a cache shared per
 * scene type, while the noise texture belongs to each instance and is the only resource
 * DeInitialize destroys. Each frame, Render turns elapsed time and Speed into a phase, packs it
 * with the knobs into a 48-byte constant block, binds the texture and draws six vertices.
 * Initialize is idempotent and throws once Dispose has set its flag.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// The Lava scene on the new RHI, drawn over a deterministic
/// 256×256 noise texture.
/// </summary>
public sealed class NoiseLavaRhiScene : IRhiScene, IDisposable
{
    private bool _disposed;

    public string Name => "Noise Lava";
    public bool IsInitialized { get; private set; }

    // 7 API-exposed knobs as raw bytes.
    [SceneKnob(SnapOnMorph = true)]
    public byte Speed { get; set; } = 50;
    public byte Complexity { get; set; } = 35;
    public byte Force { get; set; } = 35;
    public byte Red { get; set; } = 200;
    public byte Green { get; set; } = 180;
    public byte Blue { get; set; } = 6;
    public byte Zoom { get; set; } = 70;

    public NoiseLavaRhiScene() { }

    public void Initialize(IRhi rhi)
    {
        if (rhi == null) throw new ArgumentNullException(nameof(rhi));
        if (_disposed) throw new ObjectDisposedException(nameof(NoiseLavaRhiScene));
        // A second call returns early, so it never creates another noise texture.
        if (IsInitialized) return;

        var shared = rhi.SharedResources.GetOrCreate(typeof(NoiseLavaRhiScene), r =>
        {
            var vs = ShaderLoader.Load(r, ShaderStage.Vertex, "Shaders.Vertex.noise_lava.dxil");
            var ps = ShaderLoader.Load(r, ShaderStage.Pixel,  "Shaders.Pixel.noise_lava.dxil");
            var pipeline = r.CreatePipeline(new PipelineDesc(vs, ps, TextureFormat.Bgra8Unorm));
            var sampler = r.CreateSampler(new SamplerDesc(
                FilterMode.Linear, FilterMode.Linear,
                AddressMode.Repeat, AddressMode.Repeat));
            return new SceneSharedResourceSet(vs, ps, pipeline, sampler);
        });

        _vs = shared.Vs; _ps = shared.Ps; _pipeline = shared.Pipeline; _sampler = shared.Sampler;

        // Seed 122 gives this scene different noise from the Electric scene's seed 6, and the same
        // bytes on every run.
        byte[] noiseData = NoiseGenerator.Generate(122);
        _noiseTex = rhi.CreateTexture2DFromBytes(NoiseGenerator.TextureWidth, NoiseGenerator.TextureHeight, TextureFormat.R8Unorm, noiseData);

        ClaudeDebugLog.Write($"NoiseLavaRhiScene.Initialize: vs={_vs.Id}, ps={_ps.Id}, pipeline={_pipeline.Id}, sampler={_sampler.Id}, noiseTex={_noiseTex.Id}, paramsSize={Marshal.SizeOf<ParamsCB>()}");
        IsInitialized = true;
    }

    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        // With the default Speed of 50 at 10 s, the phase is 10 × 0.15 × 10 × 0.5 = 7.5, because
        // Speed is divided by a float.
        if (!IsInitialized) return;

        // phase = elapsedSeconds * StockLfoRate * StockLfoScale * (Speed/StockSpeedScale).
        float phase = (float)(ctx.ElapsedSeconds * StockLfoRate * StockLfoScale * (Speed / StockSpeedScale));
        // A non-positive target size on either axis is replaced by 960 or 540 on that axis alone.
        float w = ctx.TargetWidth  > 0 ? ctx.TargetWidth  : TargetFallbackW;
        float h = ctx.TargetHeight > 0 ? ctx.TargetHeight : TargetFallbackH;

        // The knobs keep their raw byte values as floats, so the default Color is (200, 180, 6).
        var p = new ParamsCB
        {
            Phase            = phase,
            Speed            = Speed,
            Complexity       = Complexity,
            Force            = Force,
            Color            = new Vector3(Red, Green, Blue),
            Zoom             = Zoom,
            TargetSize       = new Vector2(w, h),
            _pad0            = 0,
            _pad1            = 0,
        };

        encoder.SetPipeline(_pipeline);
        // Passes the struct's 48 bytes to constant slot 0 without copying them to an array.
        encoder.SetConstants(0, MemoryMarshal.AsBytes<ParamsCB>(new ReadOnlySpan<ParamsCB>(in p)));
        encoder.SetFragmentTexture(1, _noiseTex, _sampler);
        encoder.Draw(vertexCount: 6, instanceCount: 1);
    }

    void IRhiScene.Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx) => Render(rhi, encoder, in ctx);

    public void DeInitialize(IRhi rhi)
    {
        if (!IsInitialized) return;
        // The cached pipeline, shaders and sampler stay alive for other instances.
        rhi.Destroy(_noiseTex);
        IsInitialized = false;
    }

    public void Dispose()
    {
        // Dispose only sets the flag, so it does not destroy the texture.
        if (_disposed) return;
        _disposed = true;
    }

    // === Constants ===

    /// <summary>Phase factors: <c>phase = elapsedSeconds * StockLfoRate * StockLfoScale * (Speed / StockSpeedScale)</c>.</summary>
    private const float StockLfoRate = 0.15f;
    private const float StockLfoScale = 10.0f;
    private const float StockSpeedScale = 100.0f;
    private const int TargetFallbackW = 960;
    private const int TargetFallbackH = 540;

    private ShaderHandle _vs, _ps;
    private PipelineHandle _pipeline;
    private SamplerHandle _sampler;
    private TextureHandle _noiseTex;

    /// <summary>
    /// Four floats fill bytes 0–15 and Color takes 16–27. Zoom fills the last four bytes of that
    /// row, so no pad is needed there. TargetSize sits at 32, and two pads bring the size to 48.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 48)]
    private struct ParamsCB
    {
        public float Phase;
        public float Speed;
        public float Complexity;
        public float Force;
        public Vector3 Color;
        public float Zoom;
        public Vector2 TargetSize;
        public float _pad0;
        public float _pad1;
    }
}
