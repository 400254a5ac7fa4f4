/*
 * Initialize gets a pipeline from the backend's shared resources, which build it on first use for
 * each concrete scene type from the common fullscreen vertex shader and the subclass's pixel
 * shader. The scene keeps only the pipeline's handle. Render packs the scaled time and the target
 * size into a 16-byte constant block, binds the pipeline and draws. Before Initialize, and after
 * DeInitialize, Render draws nothing. Subclasses differ only in name and pixel shader path.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Uniforms;

namespace RALBENOR.Rendering.Scenes;

// A scene drawn as one fullscreen triangle by its own pixel shader, fed the scene time and the target size. The shader
// set is shared per scene type and backend, as the other scenes share theirs.
public abstract class FullscreenRhiScene : IRhiScene
{
    private PipelineHandle _pipeline;
    private bool _disposed;

    public abstract string Name { get; }

    public bool IsInitialized { get; private set; }

    // The pixel shader's resource stem; the loader adds the backend's extension.
    protected abstract string PixelShader { get; }

    /// <summary>
    /// Pack 1 and Size 16 fix the byte layout the shader reads: Time at offset 0, Reserved at 4,
    /// and Resolution's two floats at 8 and 12.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16)]
    private struct FullscreenConstants
    {
        public float Time;
        public float Reserved;
        public Vector2 Resolution;
    }

    public void Initialize(IRhi rhi)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsInitialized) return;

        // Because the key is GetType(), all instances of one subclass share a pipeline, while each
        // subclass builds its own with its own pixel shader.
        var shared = rhi.SharedResources.GetOrCreate(GetType(), r =>
        {
            var vs = ShaderLoader.Load(r, ShaderStage.Vertex, "Rendering/Shaders/fullscreen.vs.hlsl");
            var ps = ShaderLoader.Load(r, ShaderStage.Pixel, PixelShader);
            var pipeline = r.CreatePipeline(new PipelineDesc(vs, ps, TextureFormat.R8G8B8A8_UNORM, TextureFormat.D24_UNORM_S8_UINT, BlendMode.Opaque, default(DepthState), CullMode.None, 1));
            var sampler = r.CreateSampler(new SamplerDesc(FilterMode.Linear, FilterMode.Linear, AddressMode.Repeat, AddressMode.Repeat, AddressMode.Repeat));
            return new SceneSharedResourceSet(vs, ps, pipeline, sampler);
        });
        _pipeline = shared.Pipeline;
        IsInitialized = true;
    }

    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        if (!IsInitialized) return;

        // Each axis whose target size is zero or below falls back to the default render size on
        // its own.
        var constants = new FullscreenConstants
        {
            Time = (float)(ctx.ElapsedSeconds * RalbenorEnvironment.TimeScale),
            Resolution = new Vector2(
                ctx.TargetWidth > 0 ? ctx.TargetWidth : RalbenorConstants.DefaultRenderWidth,
                ctx.TargetHeight > 0 ? ctx.TargetHeight : RalbenorConstants.DefaultRenderHeight),
        };
        encoder.SetPipeline(_pipeline);
        // The struct is viewed in place as its 16 bytes, without being copied into an array.
        encoder.SetConstants(0, MemoryMarshal.AsBytes(new ReadOnlySpan<FullscreenConstants>(in constants)));
        encoder.Draw(RenderingConstants.FullscreenTriangleVertices, RenderingConstants.SingleInstance);
    }

    // The GPU objects belong to the shared set, so only the flag is cleared.
    public void DeInitialize(IRhi rhi) => IsInitialized = false;

    /// <summary>
    /// Sets only the flag, after which Initialize throws ObjectDisposedException.
    /// </summary>
    public void Dispose() => _disposed = true;
}

public sealed class AurorasRhiScene : FullscreenRhiScene
{
    public override string Name => "Auroras";

    protected override string PixelShader => "Rendering/Shaders/auroras.ps.hlsl";
}

public sealed class FireworksRhiScene : FullscreenRhiScene
{
    public override string Name => "Fireworks";

    protected override string PixelShader => "Rendering/Shaders/fireworks.ps.hlsl";
}

public sealed class KaleidoscopeRhiScene : FullscreenRhiScene
{
    public override string Name => "Kaleidoscope";

    protected override string PixelShader => "Rendering/Shaders/kaleidoscope.ps.hlsl";
}

public sealed class LinesRhiScene : FullscreenRhiScene
{
    public override string Name => "Lines";

    protected override string PixelShader => "Rendering/Shaders/lines.ps.hlsl";
}
