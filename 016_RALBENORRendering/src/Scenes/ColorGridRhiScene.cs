/*
 * Draws a full-target effect whose pixel shader gets nine cell colors plus gap, edge,
 * animation-mode and animation-phase values, all packed into one 160-byte constant block each
 * frame. Initialize fetches or builds the shaders, pipeline and sampler through the RHI's
 * shared-resource cache under this type's key, and keeps only the pipeline handle. Render then
 * binds that pipeline, uploads the constants and issues a six-vertex draw. Render does nothing
 * until Initialize has succeeded. The public byte properties are read fresh on every Render call,
 * so changes show up on the next frame.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using RALBENOR.Rendering;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// Every setting is a byte, so each value from 0 to 255 goes to the shader as a float without
/// scaling.
/// </summary>
public sealed class ColorGridRhiScene : IRhiScene, IDisposable
{
    private bool _isInitialized;
    private PipelineHandle _pipeline;
    private bool _disposed;
    /// <summary>
    /// Raised with an atomic increment so the diagnostic line is written only on the first rendered
    /// frame.
    /// </summary>
    private long _renderCount;

    public string Name => "Color Grid (RHI)";

    public bool IsInitialized
    {
        get => _isInitialized;
        private set => _isInitialized = value;
    }

    public byte Cell1Red { get; set; } = 255;
    public byte Cell1Green { get; set; } = 0;
    public byte Cell1Blue { get; set; } = 0;

    public byte Cell2Red { get; set; } = 255;
    public byte Cell2Green { get; set; } = 128;
    public byte Cell2Blue { get; set; } = 0;

    public byte Cell3Red { get; set; } = 255;
    public byte Cell3Green { get; set; } = 255;
    public byte Cell3Blue { get; set; } = 0;

    public byte Cell4Red { get; set; } = 0;
    public byte Cell4Green { get; set; } = 255;
    public byte Cell4Blue { get; set; } = 0;

    public byte Cell5Red { get; set; } = 0;
    public byte Cell5Green { get; set; } = 255;
    public byte Cell5Blue { get; set; } = 255;

    public byte Cell6Red { get; set; } = 0;
    public byte Cell6Green { get; set; } = 0;
    public byte Cell6Blue { get; set; } = 255;

    public byte Cell7Red { get; set; } = 128;
    public byte Cell7Green { get; set; } = 0;
    public byte Cell7Blue { get; set; } = 255;

    public byte Cell8Red { get; set; } = 255;
    public byte Cell8Green { get; set; } = 0;
    public byte Cell8Blue { get; set; } = 255;

    public byte Cell9Red { get; set; } = 255;
    public byte Cell9Green { get; set; } = 255;
    public byte Cell9Blue { get; set; } = 255;

    /// <summary>
    /// These bytes are forwarded to the shader unscaled, except AnimationSpeed, which Render remaps
    /// to a signed rate.
    /// </summary>
    public byte GridGapThickness { get; set; } = 0;
    public byte EdgeSmoothness { get; set; } = 0;
    public byte AnimationMode { get; set; } = 0;
    public byte AnimationSpeed { get; set; } = 30;

    /// <summary>
    /// Nine Vector4 colors take 144 bytes and the four trailing floats take 16 more, which gives
    /// exactly the declared 160. Reordering or adding fields changes the byte layout the pixel
    /// shader reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 160)]
    private struct ColorGridConstants
    {
        public Vector4 Cell1Color;
        public Vector4 Cell2Color;
        public Vector4 Cell3Color;
        public Vector4 Cell4Color;
        public Vector4 Cell5Color;
        public Vector4 Cell6Color;
        public Vector4 Cell7Color;
        public Vector4 Cell8Color;
        public Vector4 Cell9Color;
        public float GridGapThickness2;
        public float EdgeSmoothness4;
        public float AnimationMode2;
        public float AnimationPhase;
    }

    public void Initialize(IRhi rhi)
    {
        if (rhi is null) throw new ArgumentNullException(nameof(rhi));
        if (_disposed) throw new ObjectDisposedException(nameof(ColorGridRhiScene));
        // A repeated call is a no-op, so the cache is not queried again.
        if (IsInitialized) return;

        // The factory runs only when the cache has no entry for this type. Otherwise the existing
        // set, pipeline included, is shared by every instance of this scene.
        var res = rhi.SharedResources.GetOrCreate(typeof(ColorGridRhiScene), r =>
        {
            var vs = ShaderLoader.Load(r, ShaderStage.Vertex, "ColorGrid.vert.spv");
            var ps = ShaderLoader.Load(r, ShaderStage.Pixel, "ColorGrid.frag.spv");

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

        // Only the pipeline is kept here; the shaders and sampler stay held by the shared set.
        _pipeline = res.Pipeline;
        IsInitialized = true;
    }

    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        if (!IsInitialized) return;

        // Gives a rate of zero at 49, negative below it and 1.99 at 98. The default 30 gives
        // (30-49)/49*1.99, about -0.77, so the animation runs backwards.
        var speed = (AnimationSpeed - 49.0) / 49.0 * 1.99f;
        var progress = ctx.ElapsedSeconds * 4 * speed;
        // Subtracting Floor keeps only the fractional part, so the phase stays in [0,1) even when
        // progress is negative: -0.3 becomes 0.7.
        var animProgress = (float)(progress - Math.Floor(progress));

        // Colors are sent as raw 0-255 components with alpha fixed at 255, not normalized to 0-1.
        var constants = new ColorGridConstants
        {
            Cell1Color = new Vector4(Cell1Red, Cell1Green, Cell1Blue, 255),
            Cell2Color = new Vector4(Cell2Red, Cell2Green, Cell2Blue, 255),
            Cell3Color = new Vector4(Cell3Red, Cell3Green, Cell3Blue, 255),
            Cell4Color = new Vector4(Cell4Red, Cell4Green, Cell4Blue, 255),
            Cell5Color = new Vector4(Cell5Red, Cell5Green, Cell5Blue, 255),
            Cell6Color = new Vector4(Cell6Red, Cell6Green, Cell6Blue, 255),
            Cell7Color = new Vector4(Cell7Red, Cell7Green, Cell7Blue, 255),
            Cell8Color = new Vector4(Cell8Red, Cell8Green, Cell8Blue, 255),
            Cell9Color = new Vector4(Cell9Red, Cell9Green, Cell9Blue, 255),
            GridGapThickness2 = GridGapThickness,
            EdgeSmoothness4 = EdgeSmoothness,
            AnimationMode2 = AnimationMode,
            AnimationPhase = animProgress
        };

        if (Interlocked.Increment(ref _renderCount) == 1)
        {
            RALBENOR.Utils.ClaudeDebugLog.Write($"ColorGridRhiScene pipeline={_pipeline.Id} genericConstants={Marshal.SizeOf<ColorGridConstants>()}");
        }

        // The constants are pushed at slot 0 as the struct's raw bytes. Six vertices and one
        // instance are drawn, and no vertex buffer is bound in this method.
        encoder.SetPipeline(_pipeline);
        encoder.SetConstants(0, System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<ColorGridConstants>(in constants)));
        encoder.Draw(6, 1);
    }

    /// <summary>
    /// Only clears the flag. The pipeline is not released here, so a later Initialize picks it up
    /// from the cache again.
    /// </summary>
    public void DeInitialize(IRhi rhi)
    {
        if (!IsInitialized) return;
        IsInitialized = false;
    }

    /// <summary>
    /// Marks the instance disposed so that Initialize throws afterwards; no GPU objects are
    /// released.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
    }
}
