/*
 * Renders a full-target tunnel effect through the RHI. Initialize fetches a pipeline from
 * rhi.SharedResources, using this scene type as the key. Each Render packs the byte parameters, a
 * speed-scaled clock and the target size into a 64-byte constant block, binds the pipeline and
 * issues one six-vertex draw. Render reads the byte properties fresh each time, so they can change
 * between frames. Render does nothing until Initialize has run, DeInitialize only clears that
 * flag, and Dispose only makes later Initialize calls throw.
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
/// Tunnel Disco scene — fly through a disco-color tunnel.
/// </summary>
public sealed class TunnelDiscoRhiScene : IRhiScene
{
    public string Name => nameof(TunnelDiscoRhiScene);
    public bool IsInitialized { get; private set; }

    private PipelineHandle _pipeline;

    // Parameters
    private byte _speed = 84, _intensity = 110, _complexity = 81, _colorMode = 29, _tunnelWidth = 135, _backgroundDarkness;
    private byte _colorRed = 29, _colorGreen = 29, _colorBlue = 29;

    public byte Speed { get => _speed; set => _speed = value; }
    public byte Intensity { get => _intensity; set => _intensity = value; }
    public byte Complexity { get => _complexity; set => _complexity = value; }
    public byte ColorMode { get => _colorMode; set => _colorMode = value; }
    public byte TunnelWidth { get => _tunnelWidth; set => _tunnelWidth = value; }
    public byte BackgroundDarkness { get => _backgroundDarkness; set => _backgroundDarkness = value; }
    public byte ColorRed { get => _colorRed; set => _colorRed = value; }
    public byte ColorGreen { get => _colorGreen; set => _colorGreen = value; }
    public byte ColorBlue { get => _colorBlue; set => _colorBlue = value; }

    public void Initialize(IRhi rhi)
    {
        if (rhi == null) throw new ArgumentNullException(nameof(rhi));
        if (_disposed) throw new ObjectDisposedException(nameof(TunnelDiscoRhiScene));
        if (IsInitialized) return;

        // The factory builds shaders, pipeline and sampler for the shared set, but this class
        // keeps only the pipeline handle and uses nothing else from the set.
        var shared = rhi.SharedResources.GetOrCreate(typeof(TunnelDiscoRhiScene), r =>
        {
            var vs = ShaderLoader.Load(r, ShaderStage.Vertex,   "RALBENOR.Rendering.Shaders.tunnel_disco.vert.spv");
            var ps = ShaderLoader.Load(r, ShaderStage.Fragment, "RALBENOR.Rendering.Shaders.tunnel_disco.frag.spv");
            var pipeline = r.CreatePipeline(new PipelineDesc(
                VertexShader: vs,
                FragmentShader: ps,
                ColorFormat: TextureFormat.Bgra8Unorm,
                DepthFormat: TextureFormat.Unknown,
                Blend: BlendMode.None,
                Depth: default,
                Cull: CullMode.None,
                1));
            var sampler = r.CreateSampler(new SamplerDesc(FilterMode.Linear, FilterMode.Linear, AddressMode.ClampToEdge, AddressMode.ClampToEdge, AddressMode.ClampToEdge));
            return new SceneSharedResourceSet(vs, ps, pipeline, sampler);
        });

        _pipeline = shared.Pipeline;
        IsInitialized = true;
    }

    // Padded to 64 bytes (4 × Vector4) for optimal shader uniform alignment.
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 64)]
    private struct TunnelDiscoConstants
    {
        public float  ElapsedTime;         // offset 0
        public float  Speed13;             // offset 4
        public float  Intensity4;          // offset 8
        public float  Complexity7;         // offset 12 — end of vec4[0]
        public float  ColorMode5;          // offset 16
        public float  TunnelWidth2;        // offset 20
        public float  BackgroundDarkness6; // offset 24
        public float  Padding0;            // offset 28 — pad to 32-byte alignment
        public Vector3 Color;              // offset 32 — tunnel base color
        public float  Padding1;            // offset 44 — pad vec3 to vec4
        public Vector2 Resolution;         // offset 48 — screen dimensions
        public float  Padding2;            // offset 56
        public float  Padding3;            // offset 60 — total 64 bytes
    }

    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        if (!IsInitialized) return;

        // The clock advances 400 × Speed/200 units per second, which is 2 × Speed. With the
        // default Speed of 84, one second elapsed gives 168. Speed 0 freezes the animation, and
        // 255 gives 510 per second.
        float time = (float)(ctx.ElapsedSeconds * 8.0 * 50.0 * (Speed / 200.0));
        // Width and height each fall back on their own to 1280 and 720 when the frame reports zero
        // or a negative size, so the resolution sent is never zero.
        float w = ctx.TargetWidth > 0 ? ctx.TargetWidth : 1280f;
        float h = ctx.TargetHeight > 0 ? ctx.TargetHeight : 720f;

        // Parameters, colors included, go over as raw 0–255 values converted to float, and nothing
        // is normalised here.
        var u = new TunnelDiscoConstants
        {
            ElapsedTime = time,
            Speed13 = Speed,
            Intensity4 = Intensity,
            Complexity7 = Complexity,
            ColorMode5 = ColorMode,
            TunnelWidth2 = TunnelWidth,
            BackgroundDarkness6 = BackgroundDarkness,
            Padding0 = 0f,
            Color = new Vector3(ColorRed, ColorGreen, ColorBlue),
            Padding1 = 0f,
            Resolution = new Vector2(w, h),
            Padding2 = 0f,
            Padding3 = 0f
        };

        // Interlocked.Increment returns 1 only for the first call, so the pipeline id, target size
        // and struct size are logged once even if Render runs on several threads.
        if (System.Threading.Interlocked.Increment(ref _renderCount) == 1)
        ClaudeDebugLog.Write($"[TUNNELDISCO] prime={_pipeline.Id} {w}x{h} sizeof={Marshal.SizeOf<TunnelDiscoConstants>()}");

        encoder.SetPipeline(_pipeline);
        // The single struct is viewed in place as its 64 bytes and uploaded to constant slot 0, so
        // the field order must match the shader's block layout.
        encoder.SetConstants(0, MemoryMarshal.AsBytes(new ReadOnlySpan<TunnelDiscoConstants>(in u)));
        // No vertex buffer is bound, so the six vertices get their positions from the vertex
        // shader.
        encoder.Draw(vertexCount: 6, instanceCount: 1);
    }

    // Uses Interlocked for debug counter.
    private long _renderCount;

    /// <summary>
    /// Nothing is destroyed here, and the next Initialize asks rhi.SharedResources for the pipeline
    /// again.
    /// </summary>
    public void DeInitialize(IRhi rhi)
    {
        if (!IsInitialized) return;
        IsInitialized = false;
    }

    private bool _disposed;
    public void Dispose() { if (_disposed) return; _disposed = true; }
}
