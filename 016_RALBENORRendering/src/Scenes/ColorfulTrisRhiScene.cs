/*
 * Animates a tiled triangle pattern by sending a 32-byte constant block to a fragment shader each
 * frame. Initialize gets the pipeline from the RHI's shared-resource store under this scene type
 * and supplies a static factory that builds the shaders, pipeline and sampler. Render fills the
 * constants from the knobs, the scaled time and the target size, binds the pipeline, uploads the
 * block to slot 0 and draws. Render is a no-op until Initialize runs, and after Dispose Initialize
 * throws.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// Colourful-triangle tiling pattern.
/// </summary>
public sealed class ColorfulTrisRhiScene : IRhiScene, IDisposable
{
    /// <summary>
    /// Constants matching the cbuffer in <c>ColorfulTrisRhiScene.glsl</c>.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 32)]
    private struct ColorfulTrisConstants
    {
        /// <summary>
        /// With Pack 1 the six floats take bytes 0–23 and Viewport takes 24–31, exactly the
        /// declared Size of 32. Padding is what holds Viewport at offset 24.
        /// </summary>
        public float ElapsedTime;
        public float Speed3;
        public float Density2;
        public float Saturation2;
        public float Brightness2;
        public float Padding;
        public Vector2 Viewport;
    }

    public string Name => nameof(ColorfulTrisRhiScene);
    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Speed as a byte knob; scales the elapsed time fed to the shader.
    /// </summary>
    [SceneKnob(SnapOnMorph = true)] public byte Speed { get; set; } = 105;

    /// <summary>
    /// Colour saturation.
    /// </summary>
    public byte Saturation { get; set; } = 110;

    /// <summary>
    /// Brightness.
    /// </summary>
    public byte Brightness { get; set; } = 106;
    public byte Density { get; set; } = 105;

    private PipelineHandle pipeline;
    private bool disposed;

    /// <summary>Diag counter.</summary>
    private long renderCount;

    /// <summary>
    /// A repeat call on a live instance returns early. The disposed check comes first, so a call
    /// after Dispose throws.
    /// </summary>
    public void Initialize(IRhi rhi)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(ColorfulTrisRhiScene));
        }

        if (IsInitialized)
        {
            return;
        }

        // Shaders, pipeline and sampler are shared across instances of this scene type.
        SceneSharedResourceSet shared = rhi.SharedResources.GetOrCreate(
            typeof(ColorfulTrisRhiScene),
            static rhi =>
            {
                ShaderHandle vert = ShaderLoader.Load(rhi, ShaderStage.Vertex, "SharedShaders.ColorfulTrisRhiScene.vert.spv");
                ShaderHandle frag = ShaderLoader.Load(rhi, ShaderStage.Fragment, "SharedShaders.ColorfulTrisRhiScene.frag.spv");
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

        // Ownership stays with the shared set. Neither DeInitialize nor Dispose releases the
        // pipeline, shaders or sampler.
        this.pipeline = shared.Pipeline;
        IsInitialized = true;
    }

    /// <summary>
    /// ElapsedTime is ctx.ElapsedSeconds × 4 × Speed, with no further divisor. The default Speed of
    /// 105 gives 420 per second, so 2.5 s is sent as 1050, and Speed 0 sends 0.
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

        // A zero or negative size falls back to 414×896, checked separately for each axis.
        float w = ctx.TargetWidth > 0 ? ctx.TargetWidth : 414;
        float h = ctx.TargetHeight > 0 ? ctx.TargetHeight : 896;
        // Knob bytes go out as raw 0–255 floats. Speed is sent on its own and is also folded into
        // ElapsedTime.
        ColorfulTrisConstants constants = new()
        {
            ElapsedTime = timeSeconds,
            Speed3 = Speed,
            Density2 = Density,
            Saturation2 = Saturation,
            Brightness2 = Brightness,
            Padding = 1,
            Viewport = new Vector2(w, h),
        };

        // The interlocked counter makes the n == 1 test true for exactly one call per instance,
        // even when Render is called from several threads.
        long n = Interlocked.Increment(ref renderCount);
        if (n == 1)
        {
            ClaudeDebugLog.Write($"ColorfulTris: first Render pipelineId={pipeline.Id} resolution={w}x{h} sizeof(constants)={Marshal.SizeOf<ColorfulTrisConstants>()}");
        }

        encoder.SetPipeline(pipeline);
        // The single local struct is reinterpreted in place as its 32 bytes and uploaded to
        // constant slot 0.
        encoder.SetConstants(0, MemoryMarshal.AsBytes(new System.ReadOnlySpan<ColorfulTrisConstants>(in constants)));
        encoder.Draw(vertexCount: 19, instanceCount: 1);
    }

    /// <summary>
    /// Clears only the ready flag, which turns Render into a no-op. A later Initialize sets the
    /// pipeline again.
    /// </summary>
    public void DeInitialize(IRhi rhi)
    {
        if (!IsInitialized)
        {
            return;
        }

        IsInitialized = false;
    }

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
