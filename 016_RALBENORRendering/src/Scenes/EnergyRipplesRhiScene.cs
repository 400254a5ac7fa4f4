/*
 * Draws an animated ripple effect by sending a 32-byte block of scaled time, knob values and
 * target resolution to a pixel shader each frame. It follows the same pattern as
 * ColorGridRhiScene. On first use, Initialize builds a pipeline from the ColorGrid vertex shader
 * and the EnergyRipples pixel shader, and stores it in the RHI's shared-resource cache under this
 * type's key. Render binds that pipeline, uploads the constants and draws six vertices, and it
 * does nothing until Initialize has run.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using RALBENOR.Rendering;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Scenes;

public sealed class EnergyRipplesRhiScene : IRhiScene, IDisposable
{
    private bool _isInitialized;
    private PipelineHandle _pipeline;
    private bool _disposed;
    /// <summary>
    /// Atomic counter so the diagnostic line is logged only on the first Render.
    /// </summary>
    private long _renderCount;

    public string Name => "Energy Ripples (RHI)";

    public bool IsInitialized
    {
        get => _isInitialized;
        private set => _isInitialized = value;
    }

    [SceneKnob(SnapOnMorph = true)]
    public byte Speed { get; set; } = 30;
    /// <summary>
    /// These knob bytes reach the shader as unscaled floats.
    /// </summary>
    public byte Complexity { get; set; } = 30;
    public byte Force { get; set; } = 65;
    public byte ColorMode { get; set; } = 0;
    public byte BackgroundDarkness { get; set; } = 0;

    /// <summary>
    /// Six floats plus one Vector2 fill exactly 32 bytes, and field order must match what the pixel
    /// shader reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 32)]
    private struct EnergyRipplesConstants
    {
        public float Time;
        public float Speed5;
        public float Complexity3;
        public float Force3;
        public float ColorMode2;
        public float BackgroundDarkness3;
        public Vector2 Resolution;
    }

    public void Initialize(IRhi rhi)
    {
        if (rhi is null) throw new ArgumentNullException(nameof(rhi));
        if (_disposed) throw new ObjectDisposedException(nameof(EnergyRipplesRhiScene));
        if (IsInitialized) return;

        // The cache key is this type, so this scene gets its own pipeline even though the vertex
        // shader file is shared with the color grid.
        var res = rhi.SharedResources.GetOrCreate(typeof(EnergyRipplesRhiScene), r =>
        {
            var vs = ShaderLoader.Load(r, ShaderStage.Vertex, "ColorGrid.vert.spv");
            var ps = ShaderLoader.Load(r, ShaderStage.Pixel, "EnergyRipples.frag.spv");

            var pipe = r.CreatePipeline(new PipelineDesc(
                VertexShader: vs,
                FragmentShader: ps,
                DepthFormat: TextureFormat.Unknown,
                ColorFormat: TextureFormat.BGRA8_UNorm,
                Blend: BlendMode.None,
                Depth: default,
                Cull: CullMode.None,
                SampleCount: 1));

            var samp = r.CreateSampler(new SamplerDesc(
        MinFilter: FilterMode.Linear,
        MagFilter: FilterMode.Linear,
        AddressU: AddressMode.Clamp,
        AddressV: AddressMode.Clamp,
        AddressW: AddressMode.Clamp));

            return new SceneSharedResourceSet(vs, ps, pipe, samp);
        });

        _pipeline = res.Pipeline;
        IsInitialized = true;
    }

    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        if (!IsInitialized) return;

        // Speed scales the clock linearly as elapsed*8*(Speed/50). The default 30 advances time by
        // 4.8 units per second, and 0 freezes it. Speed is also sent raw below.
        var time = (float)(ctx.ElapsedSeconds * 4 * 2f * (Speed / 50f));
        // A zero or negative target size falls back to 1920x1080, so the shader never receives a
        // zero dimension.
        var width = ctx.TargetWidth > 0 ? ctx.TargetWidth : 1920f;
        var height = ctx.TargetHeight > 0 ? ctx.TargetHeight : 1080f;

        var constants = new EnergyRipplesConstants
        {
            Time = time,
            Speed5 = Speed,
            Complexity3 = Complexity,
            Force3 = Force,
            ColorMode2 = ColorMode,
            BackgroundDarkness3 = BackgroundDarkness,
            Resolution = new Vector2(width, height)
        };

        if (Interlocked.Increment(ref _renderCount) == 1)
        {
            RALBENOR.Utils.ClaudeDebugLog.Write($"EnergyRipplesRhiScene pipeline={_pipeline.Id} res={width}x{height} genericConstants={Marshal.SizeOf<EnergyRipplesConstants>()}");
        }

        encoder.SetPipeline(_pipeline);
        encoder.SetConstants(0, System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<EnergyRipplesConstants>(in constants)));
        encoder.Draw(6, 1);
    }

    /// <summary>
    /// Only clears the flag, and the cached pipeline stays in the shared set.
    /// </summary>
    public void DeInitialize(IRhi rhi)
    {
        if (!IsInitialized) return;
        IsInitialized = false;
    }

    /// <summary>
    /// After this, Initialize throws; nothing on the GPU is released.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
    }
}
