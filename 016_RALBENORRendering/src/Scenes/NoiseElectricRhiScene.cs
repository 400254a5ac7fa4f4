/*
 * Draws an animated effect in one pass over a 256×256 single-channel noise texture. Initialize
 * takes the type-wide shaders, pipeline and sampler from the RHI's shared cache and builds this
 * instance's noise texture from a fixed seed. Render packs the byte knobs and a time-driven phase
 * into a 64-byte constant block, then draws. Render is a no-op until Initialize succeeds, and
 * Initialize throws once Dispose has run.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// The Electric scene on the new RHI, drawn over a deterministic
/// 256×256 noise texture.
/// </summary>
public sealed class NoiseElectricRhiScene : IRhiScene, IDisposable
{
    private bool _disposed;

    public string Name => "Noise Electric";
    public bool IsInitialized { get; private set; }

    // 7 API-exposed knobs as raw bytes.
    [SceneKnob(SnapOnMorph = true)]
    public byte Speed { get; set; } = 35;
    public byte Intensity { get; set; } = 5;
    public byte Zoom { get; set; } = 10;
    public byte RingSpeed { get; set; } = 35;
    public byte Red { get; set; } = 200;
    public byte Green { get; set; } = 180;
    public byte Blue { get; set; } = 10;

    public NoiseElectricRhiScene() { }

    public void Initialize(IRhi rhi)
    {
        if (rhi == null) throw new ArgumentNullException(nameof(rhi));
        if (_disposed) throw new ObjectDisposedException(nameof(NoiseElectricRhiScene));
        if (IsInitialized) return;

        // Keyed by the scene type, so every instance of this scene reuses one set of shaders,
        // pipeline and sampler. Repeat addressing wraps coordinates outside 0..1, so the noise
        // tiles.
        var shared = rhi.SharedResources.GetOrCreate(typeof(NoiseElectricRhiScene), r =>
        {
            var vs = ShaderLoader.Load(r, ShaderStage.Vertex, "Shaders.Vertex.noise_electric.dxil");
            var ps = ShaderLoader.Load(r, ShaderStage.Pixel,  "Shaders.Pixel.noise_electric.dxil");
            var pipeline = r.CreatePipeline(new PipelineDesc(vs, ps, TextureFormat.Bgra8Unorm));
            var sampler = r.CreateSampler(new SamplerDesc(
                FilterMode.Linear, FilterMode.Linear,
                AddressMode.Repeat, AddressMode.Repeat));
            return new SceneSharedResourceSet(vs, ps, pipeline, sampler);
        });

        _vs = shared.Vs; _ps = shared.Ps; _pipeline = shared.Pipeline; _sampler = shared.Sampler;

        // Deterministic 256×256 noise texture.
        byte[] noiseData = NoiseGenerator.Generate(6);
        // Seed 6 differs from the Lava scene's 122, so each scene gets its own noise, and that
        // noise is the same on every run.
        _noiseTex = rhi.CreateTexture2DFromBytes(NoiseGenerator.TextureWidth, NoiseGenerator.TextureHeight, TextureFormat.R8Unorm, noiseData);

        ClaudeDebugLog.Write($"NoiseElectricRhiScene.Initialize: vs={_vs.Id}, ps={_ps.Id}, pipeline={_pipeline.Id}, sampler={_sampler.Id}, noiseTex={_noiseTex.Id}, paramsSize={Marshal.SizeOf<ParamsCB>()}");
        IsInitialized = true;
    }

    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        if (!IsInitialized) return;

        // StockSpeedScale is a float, so Speed / 100 is not integer division. With Speed 35 at 10
        // s, phase = 10 × 0.15 × 10 × 0.35 = 5.25; Speed 0 holds the phase at 0.
        float phase = (float)(ctx.ElapsedSeconds * StockLfoRate * StockLfoScale * (Speed / StockSpeedScale));
        // Each axis falls back on its own, so a width of 0 with a height of 720 gives 960 × 720.
        float w = ctx.TargetWidth  > 0 ? ctx.TargetWidth  : TargetFallbackW;
        float h = ctx.TargetHeight > 0 ? ctx.TargetHeight : TargetFallbackH;

        // Knobs are passed unscaled: Intensity 5 becomes 5.0 and Color becomes (200, 180, 10).
        var p = new ParamsCB
        {
            Phase          = phase,
            Speed          = Speed,
            Intensity      = Intensity,
            Zoom           = Zoom,
            RingSpeed      = RingSpeed,
            _pad0          = 0,
            _pad1          = 0,
            _pad2          = 0,
            Color          = new Vector3(Red, Green, Blue),
            _pad3          = 0,
            TargetSize     = new Vector2(w, h),
            _pad4          = 0,
            _pad5          = 0,
        };

        encoder.SetPipeline(_pipeline);
        // Reinterprets the local struct as its raw bytes for slot 0, so ParamsCB's field order and
        // padding define what the shader receives.
        encoder.SetConstants(0, MemoryMarshal.AsBytes<ParamsCB>(new ReadOnlySpan<ParamsCB>(in p)));
        encoder.SetFragmentTexture(1, _noiseTex, _sampler);
        encoder.Draw(vertexCount: 6, instanceCount: 1);
    }

    void IRhiScene.Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx) => Render(rhi, encoder, in ctx);

    public void DeInitialize(IRhi rhi)
    {
        if (!IsInitialized) return;
        // Only the per-instance texture is destroyed; the cached shader, pipeline and sampler are
        // left alone, and Initialize can run again afterwards.
        rhi.Destroy(_noiseTex);
        IsInitialized = false;
    }

    public void Dispose()
    {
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
    /// Five floats and three pads fill bytes 0–31, Color starts at 32, _pad3 closes that 16-byte
    /// row, TargetSize starts at 48, and two pads reach 64.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 64)]
    private struct ParamsCB
    {
        public float Phase;
        public float Speed;
        public float Intensity;
        public float Zoom;
        public float RingSpeed;
        public float _pad0;
        public float _pad1;
        public float _pad2;
        public Vector3 Color;
        public float _pad3;
        public Vector2 TargetSize;
        public float _pad4;
        public float _pad5;
    }
}
