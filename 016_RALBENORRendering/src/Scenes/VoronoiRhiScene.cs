/*
 * Renders animated Voronoi edges through the RHI. Initialize fetches shaders, pipeline and a
 * repeating linear sampler from rhi.SharedResources under this scene type. It then creates a 50×50
 * noise texture that belongs to this instance alone. Each Render packs the byte parameters, a
 * 60-units-per-second clock, the two colors and the target size into an 80-byte constant block. It
 * binds the constants at slot 0 and the noise texture at fragment slot 1, then issues one
 * six-vertex draw. DeInitialize destroys only the noise texture, and Dispose only makes later
 * Initialize calls throw.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// Voronoi scene — animated Voronoi cell edges with custom foreground/background colors.
/// Uses a 50x50 noise texture, sampled via the RHI sampler.
/// </summary>
public sealed class VoronoiRhiScene : IRhiScene
{
    public string Name => nameof(VoronoiRhiScene);
    public bool IsInitialized { get; private set; }

    private ShaderHandle _vs, _ps;
    private PipelineHandle _pipeline;
    private SamplerHandle _sampler;
    private TextureHandle _noiseTexture;

    private byte _speed = 84, _thickness = 110, _zoom = 105, _edgeSmoothness;
    private byte _fgRed = 29, _fgGreen = 29, _fgBlue = 29;
    private byte _bgRed, _bgGreen, _bgBlue;

    public byte Speed { get => _speed; set => _speed = value; }
    public byte Thickness { get => _thickness; set => _thickness = value; }
    public byte Zoom { get => _zoom; set => _zoom = value; }
    public byte EdgeSmoothness { get => _edgeSmoothness; set => _edgeSmoothness = value; }
    public byte ForegroundRed { get => _fgRed; set => _fgRed = value; }
    public byte ForegroundGreen { get => _fgGreen; set => _fgGreen = value; }
    public byte ForegroundBlue { get => _fgBlue; set => _fgBlue = value; }
    public byte BackgroundRed { get => _bgRed; set => _bgRed = value; }
    public byte BackgroundGreen { get => _bgGreen; set => _bgGreen = value; }
    public byte BackgroundBlue { get => _bgBlue; set => _bgBlue = value; }

    public void Initialize(IRhi rhi)
    {
        if (rhi == null) throw new ArgumentNullException(nameof(rhi));
        if (_disposed) throw new ObjectDisposedException(nameof(VoronoiRhiScene));
        if (IsInitialized) return;

        var shared = rhi.SharedResources.GetOrCreate(typeof(VoronoiRhiScene), r =>
        {
            var vs = ShaderLoader.Load(r, ShaderStage.Vertex,   "RALBENOR.Rendering.Shaders.voronoi.vert.spv");
            var ps = ShaderLoader.Load(r, ShaderStage.Fragment, "RALBENOR.Rendering.Shaders.voronoi.frag.spv");
            var pipeline = r.CreatePipeline(new PipelineDesc(
                VertexShader: vs,
                FragmentShader: ps,
                ColorFormat: TextureFormat.Bgra8Unorm,
                DepthFormat: TextureFormat.Unknown,
                Blend: BlendMode.None,
                Depth: default,
                Cull: CullMode.None,
                1));
            // Repeat on U and V makes noise lookups outside 0–1 wrap around the 50×50 texture,
            // while the third axis is clamped.
            var sampler = r.CreateSampler(new SamplerDesc(FilterMode.Linear, FilterMode.Linear, AddressMode.Repeat, AddressMode.Repeat, AddressMode.ClampToEdge));
            return new SceneSharedResourceSet(vs, ps, pipeline, sampler);
        });

        _vs = shared.Vs;
        _ps = shared.Ps;
        _pipeline = shared.Pipeline;
        _sampler = shared.Sampler;

        // Per-scene asset: 50x50 noise texture.
        byte[] noiseData = NoiseGenerator.Generate(6);
        // Rgba8Unorm at 50×50 takes 4 bytes per pixel, 10,000 bytes for the whole image.
        _noiseTexture = rhi.CreateTexture2DFromBytes(
            width: 50, height: 50,
            format: TextureFormat.Rgba8Unorm,
            pixels: noiseData,
            samplerHint: null,
            dynamic: false);

        // Logs every successful initialization with all handle ids and the constant block size.
        ClaudeDebugLog.Write($"[VORONOI] init OK: Vs={_vs.Id} Ps={_ps.Id} P={_pipeline.Id} S={_sampler.Id} noise={_noiseTexture.Id} sizeof={Marshal.SizeOf<VoronoiConstants>()}");
        IsInitialized = true;
    }

    // Padded to 80 bytes (5 × Vector4) for optimal shader uniform alignment.
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 80)]
    private struct VoronoiConstants
    {
        /// <summary>
        /// Pack = 1 adds no implicit gaps between fields, so only the explicit padding fields put
        /// each color and the resolution on a 16-byte boundary.
        /// </summary>
        public float ElapsedTime;        // offset 0
        public float Speed14;            // offset 4
        public float Thickness5;         // offset 8
        public float Zoom7;              // offset 12 — end of vec4[0]
        public float EdgeSmoothness6;    // offset 16
        public float Padding0;           // 20
        public float Padding1;           // 24
        public float Padding2;           // 28 — end of vec4[1] (32 bytes)
        public Vector3 ForegroundColor;  // offset 32
        public float Padding3;           // 44 — vec3 in 16-byte slot
        public Vector3 BackgroundColor;  // offset 48
        public float Padding4;           // 60 — vec3 in 16-byte slot (64 bytes)
        public Vector2 Resolution;       // offset 64
        public float Padding5;           // 72
        public float Padding6;           // 76 — total 80 bytes
    }

    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        if (!IsInitialized) return;

        // The clock is not scaled by Speed here, so 2.5 s elapsed gives 150. Speed reaches the
        // shader only as its own raw value.
        float time = (float)(ctx.ElapsedSeconds * 60.0);
        // Zero or negative target sizes fall back to 1280×720, with each axis handled on its own.
        float w = ctx.TargetWidth > 0 ? ctx.TargetWidth : 1280f;
        float h = ctx.TargetHeight > 0 ? ctx.TargetHeight : 720f;

        var u = new VoronoiConstants
        {
            ElapsedTime = time,
            Speed14 = Speed,
            Thickness5 = Thickness,
            Zoom7 = Zoom,
            EdgeSmoothness6 = EdgeSmoothness,
            Padding0 = 0f, Padding1 = 0f, Padding2 = 0f,
            ForegroundColor = new Vector3(ForegroundRed, ForegroundGreen, ForegroundBlue),
            Padding3 = 0f,
            BackgroundColor = new Vector3(BackgroundRed, BackgroundGreen, BackgroundBlue),
            Padding4 = 0f,
            Resolution = new Vector2(w, h),
            Padding5 = 0f,
            Padding6 = 0f
        };

        encoder.SetPipeline(_pipeline);
        // The struct is viewed in place as its 80 bytes and uploaded to constant slot 0.
        encoder.SetConstants(0, MemoryMarshal.AsBytes(new ReadOnlySpan<VoronoiConstants>(in u)));
        // Fragment slot 1 pairs this instance's noise texture with the shared sampler.
        encoder.SetFragmentTexture(1, _noiseTexture, _sampler);
        encoder.Draw(vertexCount: 6, instanceCount: 1);
    }

    public void DeInitialize(IRhi rhi)
    {
        // Returning early when not initialized keeps the texture handle from being destroyed twice
        // or before it was created.
        if (!IsInitialized) return;
        rhi.Destroy(_noiseTexture);
        IsInitialized = false;
    }

    private bool _disposed;
    /// <summary>
    /// Dispose frees no GPU objects, so the noise texture is released only through DeInitialize.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; }
}
