/*
 * Renders an animated Voronoi cell pattern by sending a 32-byte constant block to a fragment
 * shader each frame. Initialize gets the shared pipeline for this scene type from the RHI's
 * resource store, supplying a static factory that loads both shaders and builds the pipeline and
 * sampler, and keeps only the pipeline handle. Render packs the speed, thickness and gradient
 * knobs with the scaled time and target size, binds the pipeline, uploads to slot 0 and draws.
 * Render does nothing until Initialize has succeeded.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// Voronoi cell pattern.
/// </summary>
public sealed class ColorfulVoronoiRhiScene : IRhiScene, IDisposable
{
    /// <summary>
    /// Constants matching the cbuffer in <c>ColorfulVoronoiRhiScene.glsl</c>.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 32)]
    private struct ColorfulVoronoiConstants
    {
        /// <summary>
        /// The layout is packed and sequential. Five floats plus Padding fill bytes 0–23 and
        /// Viewport fills 24–31, matching Size 32, so any added field also needs the Size changed.
        /// </summary>
        public float ElapsedTime;
        public float Speed4;
        public float Thickness3;
        public float InnerGradient2;
        public float OuterGradient2;
        public float Padding;
        public Vector2 Viewport;
    }

    public string Name => nameof(ColorfulVoronoiRhiScene);
    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Speed as a byte knob; scales the elapsed time fed to the shader.
    /// </summary>
    [SceneKnob(SnapOnMorph = true)] public byte Speed { get; set; } = 84;

    /// <summary>
    /// Cell border thickness.
    /// </summary>
    public byte Thickness { get; set; } = 26;

    /// <summary>
    /// Inner colour gradient.
    /// </summary>
    public byte InnerGradient { get; set; } = 26;

    /// <summary>
    /// Outer colour gradient.
    /// </summary>
    public byte OuterGradient { get; set; } = 26;

    private PipelineHandle pipeline;
    private bool disposed;

    /// <summary>Diag counter.</summary>
    private long renderCount;

    /// <summary>
    /// Idempotent while live. The disposed check precedes the initialised check, so a call after
    /// Dispose always throws.
    /// </summary>
    public void Initialize(IRhi rhi)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(ColorfulVoronoiRhiScene));
        }

        if (IsInitialized)
        {
            return;
        }

        // Shaders, pipeline and sampler are shared across instances of this scene type.
        SceneSharedResourceSet shared = rhi.SharedResources.GetOrCreate(
            typeof(ColorfulVoronoiRhiScene),
            static rhi =>
            {
                ShaderHandle vert = ShaderLoader.Load(rhi, ShaderStage.Vertex, "SharedShaders.ColorfulVoronoiRhiScene.vert.spv");
                ShaderHandle frag = ShaderLoader.Load(rhi, ShaderStage.Fragment, "SharedShaders.ColorfulVoronoiRhiScene.frag.spv");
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

        // Only the pipeline is kept. The shaders and sampler stay in the shared set, and this
        // class never releases any of them.
        this.pipeline = shared.Pipeline;
        IsInitialized = true;
    }

    /// <summary>
    /// ElapsedTime is ctx.ElapsedSeconds × 4 × Speed. The default Speed of 84 gives 336 per second,
    /// so 0.5 s is sent as 168, and Speed 0 sends 0.
    /// </summary>
    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        if (!IsInitialized)
        {
            return;
        }

        // Resolution comes from the per-frame FrameContext; falls back to a
        // default size when the target reports none.
        float timeSeconds = (float)(ctx.ElapsedSeconds * 4.0 * (Speed / 1.0));

        // Each axis falls back to 414 or 896 on its own when the target reports zero or less.
        float w = ctx.TargetWidth > 0 ? ctx.TargetWidth : 414;
        float h = ctx.TargetHeight > 0 ? ctx.TargetHeight : 896;
        // Thickness and both gradients are sent as raw byte values cast to float, in the range
        // 0–255, with no scaling.
        ColorfulVoronoiConstants constants = new()
        {
            ElapsedTime = timeSeconds,
            Speed4 = Speed,
            Thickness3 = Thickness,
            InnerGradient2 = InnerGradient,
            OuterGradient2 = OuterGradient,
            Padding = 1,
            Viewport = new Vector2(w, h),
        };

        // Counting with Interlocked means only the first Render call on this instance writes the
        // debug line, even under concurrent calls.
        long n = Interlocked.Increment(ref renderCount);
        if (n == 1)
        {
            ClaudeDebugLog.Write($"ColorfulVoronoi: first Render pipelineId={pipeline.Id} resolution={w}x{h} sizeof(constants)={Marshal.SizeOf<ColorfulVoronoiConstants>()}");
        }

        encoder.SetPipeline(pipeline);
        // The constants are viewed in place as their 32 raw bytes, and the span is valid only for
        // this call.
        encoder.SetConstants(0, MemoryMarshal.AsBytes(new System.ReadOnlySpan<ColorfulVoronoiConstants>(in constants)));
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
    /// Only sets the disposed flag, so Initialize throws from now on. A scene that is already
    /// initialised still renders.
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
