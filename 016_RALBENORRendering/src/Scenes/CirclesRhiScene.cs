/*
 * Draws an animated ring pattern by sending one block of per-frame constants to a fragment shader
 * and issuing a small fixed draw. Initialize asks the RHI's shared-resource store, keyed by this
 * scene type, for the shader pair, pipeline and sampler, and passes it a factory that builds them;
 * the scene keeps only the pipeline handle. Render turns the byte knobs, the scaled elapsed time
 * and the target size into an 80-byte struct, binds the pipeline, uploads the struct to slot 0 and
 * draws. Render does nothing until Initialize has run.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// Concentric rings radiating from a configurable center.
/// </summary>
public sealed class CirclesRhiScene : IRhiScene, IDisposable
{

    /// <summary>
    /// Fields sit back to back in declaration order. The four floats fill bytes 0–15, Center 16–23,
    /// InnerRadius2 and EdgeSmoothness3 24–31, the two colours 32–63, Viewport 64–71 and the pads
    /// 72–79, which gives the fixed Size of 80. Reordering or retyping any field shifts every later
    /// offset in the uploaded bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 80)]
    private struct CirclesConstants
    {
        public float Thickness2;
        public float Spacing2;
        public float Speed2;
        public float ElapsedTime;
        public Vector2 Center;
        public float InnerRadius2;
        public float EdgeSmoothness3;
        public Vector4 ForegroundColor;
        public Vector4 BackgroundColor;
        public Vector2 Viewport;
        // 4-byte trailing pads to keep the C#-side struct stride
        // a multiple of 16 bytes (std140 UBO alignment).
        public float Padding1;
        public float Padding2;
    }

    public string Name => nameof(CirclesRhiScene);
    public bool IsInitialized { get; private set; }

    public byte Thickness { get; set; } = 92;
    public byte Spacing { get; set; } = 105;
    [SceneKnob(SnapOnMorph = true)] public byte Speed { get; set; } = 74;
    public byte CenterX { get; set; } = 105;
    public byte CenterY { get; set; } = 105;
    public byte InnerRadius { get; set; } = 0;
    public byte EdgeSmoothness { get; set; } = 9;
    public byte ForegroundRed { get; set; } = 29;
    public byte ForegroundGreen { get; set; } = 29;
    public byte ForegroundBlue { get; set; } = 29;
    public byte BackgroundRed { get; set; } = 0;
    public byte BackgroundGreen { get; set; } = 0;
    public byte BackgroundBlue { get; set; } = 0;

    private PipelineHandle pipeline;
    private bool disposed;

    /// <summary>Diag counter.</summary>
    private long renderCount;

    /// <summary>
    /// The disposed check runs before the already-initialised check, so calling this after Dispose
    /// throws even on an initialised instance, while a repeated call on a live instance returns
    /// early.
    /// </summary>
    public void Initialize(IRhi rhi)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(CirclesRhiScene));
        }

        if (IsInitialized)
        {
            return;
        }

        // Shaders, pipeline and sampler are shared across instances of this scene type.
        SceneSharedResourceSet shared = rhi.SharedResources.GetOrCreate(
            typeof(CirclesRhiScene),
            static rhi =>
            {
                ShaderHandle vert = ShaderLoader.Load(rhi, ShaderStage.Vertex, "SharedShaders.CirclesRhiScene.vert.spv");
                ShaderHandle frag = ShaderLoader.Load(rhi, ShaderStage.Fragment, "SharedShaders.CirclesRhiScene.frag.spv");
                PipelineHandle scenePipeline = rhi.CreatePipeline(new PipelineDesc(
                            vert,
                            frag,
                            TextureFormat.B8G8R8A8_UNORM,
                            TextureFormat.Unknown,
                            BlendMode.Alpha,
                            default,
                            CullMode.Back,
                            1));
                SamplerHandle scenePointSampler = rhi.CreateSampler(new SamplerDesc(
                            FilterMode.Linear,
                            FilterMode.Linear,
                            AddressMode.Repeat,
                            AddressMode.Repeat,
                            AddressMode.Repeat));
                return new SceneSharedResourceSet(vert, frag, scenePipeline, scenePointSampler);
            });

        this.pipeline = shared.Pipeline;
        IsInitialized = true;
    }

    /// <summary>
    /// ElapsedTime is ctx.ElapsedSeconds × 4 × (Speed / 16) / 31. At the default Speed of 74 that
    /// factor is 18.5 / 31 ≈ 0.597, so 10 s of elapsed time reaches the shader as about 5.97. Speed
    /// 0 sends 0 on every frame.
    /// </summary>
    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        if (!IsInitialized)
        {
            return;
        }

        // Resolution comes from the per-frame FrameContext; falls back to a
        // default size when the target reports none.
        float timeSeconds = (float)(ctx.ElapsedSeconds * 4.0 * (Speed / 16.0) / 31.0);

        // Each axis falls back separately when its size is zero or negative, so a 0×600 target is
        // sent as 414×600.
        float w = ctx.TargetWidth > 0 ? ctx.TargetWidth : 414;
        float h = ctx.TargetHeight > 0 ? ctx.TargetHeight : 896;
        // Knob bytes are sent as unnormalised floats. Colour channels keep their 0–255 range and
        // alpha is fixed at 255, so the default background arrives as (0, 0, 0, 255).
        CirclesConstants constants = new()
        {
            Thickness2 = Thickness,
            Spacing2 = Spacing,
            Speed2 = Speed,
            ElapsedTime = timeSeconds,
            Center = new Vector2(CenterX, CenterY),
            InnerRadius2 = InnerRadius,
            EdgeSmoothness3 = EdgeSmoothness,
            ForegroundColor = new Vector4(ForegroundRed, ForegroundGreen, ForegroundBlue, 255f),
            BackgroundColor = new Vector4(BackgroundRed, BackgroundGreen, BackgroundBlue, 255f),
            Viewport = new Vector2(w, h),
            Padding1 = 1,
            Padding2 = 1,
        };

        // The interlocked increment keeps the first-call test exact even if Render runs on several
        // threads, so the diagnostic line is written once per instance.
        long n = Interlocked.Increment(ref renderCount);
        if (n == 1)
        {
            ClaudeDebugLog.Write($"Circles: first Render pipelineId={pipeline.Id} resolution={w}x{h} sizeof(constants)={Marshal.SizeOf<CirclesConstants>()}");
        }

        encoder.SetPipeline(pipeline);
        // The local struct is viewed in place as its 80 raw bytes, with no heap copy; the span is
        // valid only for this call.
        encoder.SetConstants(0, MemoryMarshal.AsBytes(new System.ReadOnlySpan<CirclesConstants>(in constants)));
        encoder.Draw(vertexCount: 19, instanceCount: 1);
    }

    public void DeInitialize(IRhi rhi)
    {
        if (!IsInitialized)
        {
            return;
        }

        IsInitialized = false;
    }

    /// <summary>
    /// Only sets the flag, which blocks later Initialize calls. An instance that is already
    /// initialised keeps rendering.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
    }

    void IRhiScene.Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx) => Render(rhi, encoder, in ctx);
}
