/*
 * Produces a bloom glow in three steps. Composite first thresholds a source image into the
 * half-resolution base of a texture pyramid, which it rebuilds whenever the size or level count
 * changes. RunBloomChain then halves that image level by level, blurs the smallest level along
 * each axis in two passes, and adds it back onto a color target. Every draw is one fullscreen
 * triangle pass. The pipelines and sampler come from the RHI's shared resource cache, while the
 * pyramid textures and the blur scratch texture belong to each instance.
 */
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Stage;

/// <summary>
/// Downsample/blur/upsample bloom: extracts bright pixels into a mip pyramid
/// and composites the blurred result additively over the color target.
/// Stateful: it owns the pyramid targets; the pipelines are shared.
/// </summary>
// qodana @ignore <review-rules.md#G02> reason: glow tuning mirrors numeric bounds and shader uniform names
internal sealed partial class BloomPass : IDisposable
{
    private const string FullscreenVertShader = "RALBENOR.Rendering.Shaders.FullscreenTriangle.vert";
    private const string ExtractFragShader = "RALBENOR.Rendering.Shaders.StageBloomExtract.frag";
    private const string DownFragShader = "RALBENOR.Rendering.Shaders.StageBloomDown.frag";
    private const string BlurFragShader = "RALBENOR.Rendering.Shaders.StageBloomBlur.frag";
    private const string UpFragShader = "RALBENOR.Rendering.Shaders.StageBloomUp.frag";

    /// <summary>
    /// Declared but not read anywhere in this class; the level count comes from ComputeMipCount
    /// alone.
    /// </summary>
    private const int MaxBloomMips = 12;
    private const int PositionMip = 0;
    private const int DiffusionMip = 1;

    private const float SigmaFloorPixels = 3f;
    private const float RadiusSigmaMultiplier = 4f;

    private readonly IRhi _rhi;
    private readonly PipelineHandle _scenePipeline;
    private readonly PipelineHandle _downPipeline;
    private readonly PipelineHandle _blurPipeline;
    private readonly PipelineHandle _upPipeline;
    private readonly SamplerHandle _sampler;

    private TextureHandle[] _bloomMips = [];
    private TextureHandle _bloomPing;
    private int[] _widths = [];
    private int[] _heights = [];
    private int _cachedWidth;
    private int _cachedHeight;

    public BloomPass(IRhi rhi)
    {
        _rhi = rhi;
        // Load/share the fullscreen triangle vertex shader through SharedResources.
        SceneSharedResourceSet shared = rhi.SharedResources.GetOrCreate(
            typeof(BloomPass),
            static r =>
            {
                ShaderHandle fullscreenVertex = ShaderLoader.Load(r, ShaderStage.Vertex, FullscreenVertShader);
                ShaderHandle compositeFragment = ShaderLoader.Load(r, ShaderStage.Fragment, UpFragShader);
                SamplerHandle sampler = r.CreateSampler(new SamplerDesc(
                    FilterMode.Linear,
                    FilterMode.Linear,
                    AddressMode.ClampToEdge,
                    AddressMode.ClampToEdge,
                    AddressMode.ClampToEdge));
                return new SceneSharedResourceSet(
                    fullscreenVertex,
                    compositeFragment,
                    CreatePipeline(r, fullscreenVertex, compositeFragment, BlendMode.None),
                    sampler);
            });
        _scenePipeline = shared.Pipeline;
        _sampler = shared.Sampler;

        // These pipelines reuse the shared vertex shader and get their own cache entries. Only the
        // up pipeline blends additively onto what is already in its target.
        _downPipeline = CreateFullscreenPipeline(rhi, typeof(DownPipelineKey), DownFragShader, shared.Vs);
        _blurPipeline = CreateFullscreenPipeline(rhi, typeof(BlurPipelineKey), BlurFragShader, shared.Vs);
        _upPipeline = CreateFullscreenPipeline(rhi, typeof(UpPipelineKey), UpFragShader, shared.Vs, BlendMode.Additive);
    }

    public void Composite(TextureHandle sourceTexture, int sourceWidth, int sourceHeight, StageLook look)
    {
        // Returns before sizing the pyramid, matching the same check in RunBloomChain, so neither
        // method touches the textures when bloom is off.
        if (look.BloomStrength <= 0f)
        {
            return;
        }

        int mipCount = ComputeMipCount(sourceHeight, look);
        EnsureMips(sourceWidth, sourceHeight, mipCount);
        // The threshold goes in x; the other components are unused here.
        var constants = new BloomParams { Value = new System.Numerics.Vector4(look.BloomThreshold, 0f, 0f, 0f) };
        // Clearing level 0 and writing to it with no blending makes this pass replace the previous
        // frame's contents.
        RenderPass(_scenePipeline, _bloomMips[PositionMip], LoadAction.Clear, _widths[PositionMip], _heights[PositionMip], sourceTexture, constants);
    }

    /// <summary>
    /// Reads the pyramid that Composite sized and filled and never calls EnsureMips itself, so
    /// Composite must run first with the same look and size.
    /// </summary>
    public void RunBloomChain(TextureHandle colorTexture, int width, int height, StageLook look)
    {
        float strength = look.BloomStrength;
        if (strength <= 0f)
        {
            return;
        }

        // Each level i is drawn from level i-1, passing the source level's texel size in xy.
        for (int i = 1; i < _bloomMips.Length; i++)
        {
            var downConstants = new BloomParams
            {
                Value = new System.Numerics.Vector4(
                    1f / _widths[i - 1],
                    1f / _heights[i - 1],
                    0f,
                    0f),
            };
            RenderPass(_downPipeline, _bloomMips[i], LoadAction.Clear, _widths[i], _heights[i], _bloomMips[i - 1], downConstants);
        }

        int smallestIndex = _bloomMips.Length - 1;
        int smallestWidth = _widths[smallestIndex];
        int smallestHeight = _heights[smallestIndex];
        // The blur radius scales with the level's size. For example, a height of 1080 and a
        // GlowSpread of 0.01 give a sigma of 5.4 pixels; with 5 levels, smallestIndex is 4, so the
        // sigma becomes 5.4 / 16 = 0.3375.
        float sigmaPixels = ComputeSigmaPixels(height, look) / (1 << smallestIndex);
        var horizontalConstants = new BloomParams
        {
            Value = new System.Numerics.Vector4(
                1f / smallestWidth,
                0f,
                sigmaPixels,
                1f),
        };
        // The horizontal pass writes the smallest level into the scratch texture. The vertical
        // pass below writes it back, so the result ends up in the smallest level again.
        RenderPass(_blurPipeline, _bloomPing, LoadAction.Clear, smallestWidth, smallestHeight, _bloomMips[smallestIndex], horizontalConstants);

        var verticalConstants = new BloomParams
        {
            Value = new System.Numerics.Vector4(
                0f,
                1f / smallestHeight,
                sigmaPixels,
                1f),
        };
        RenderPass(_blurPipeline, _bloomMips[smallestIndex], LoadAction.Clear, smallestWidth, smallestHeight, _bloomPing, verticalConstants);

        // The strength goes in z. The pass samples the smallest level straight onto the full-size
        // target, without stepping back up through the middle levels.
        var upConstants = new BloomParams
        {
            Value = new System.Numerics.Vector4(
                1f / smallestWidth,
                1f / smallestHeight,
                strength,
                0f),
        };
        // Load keeps the existing color so that the additive blend adds the glow on top of it.
        RenderPass(_upPipeline, colorTexture, LoadAction.Load, width, height, _bloomMips[smallestIndex], upConstants);
    }

    /// <summary>
    /// Frees only the textures this instance owns; the shared pipelines and sampler stay in the
    /// cache.
    /// </summary>
    public void Dispose() => DestroyMips();

    private static float ComputeSigmaPixels(int height, StageLook look)
    {
        return look.GlowSpread * height * 0.5f;
    }

    /// <summary>
    /// Keeps halving the sigma and the height until the sigma is at most 0.5 or the height reaches
    /// 1. With a height of 1080 and a sigma of 5.4, the sigma goes 2.7, 1.35, 0.675, 0.3375 while
    /// the height goes 270, 135, 68, 34, giving a count of 5. A sigma of 0 gives a count of 1.
    /// </summary>
    private static int ComputeMipCount(int height, StageLook look)
    {
        float sigma = ComputeSigmaPixels(height, look);
        int currentHeight = Math.Max(1, (height + 1) / 2);
        int count = 1;

        while (sigma > 0.5f && currentHeight > 1)
        {
            sigma *= 0.5f;
            currentHeight = Down(currentHeight);
            count++;
        }

        return count;
    }

    /// <summary>
    /// Halves with rounding up and never returns less than 1, so 135 becomes 68 and 1 stays 1.
    /// </summary>
    private static int Down(int size)
    {
        return Math.Max(1, (size + 1) / 2);
    }

    private static PipelineHandle CreateFullscreenPipeline(
        IRhi rhi,
        Type ownerType,
        string fragmentShaderName,
        ShaderHandle fullscreenVertex,
        BlendMode blend = BlendMode.None)
    {
        // The lambda captures the caller's shader name and vertex shader, so only the first call
        // for a given key decides what gets built. The vertex and sampler slots are left at their
        // defaults.
        SceneSharedResourceSet sharedPipeline = rhi.SharedResources.GetOrCreate(
            ownerType,
            r =>
            {
                ShaderHandle fragment = ShaderLoader.Load(r, ShaderStage.Fragment, fragmentShaderName);
                return new SceneSharedResourceSet(
                    default,
                    fragment,
                    CreatePipeline(
                        r,
                        fullscreenVertex,
                        fragment,
                        blend),
                    default);
            });

        return sharedPipeline.Pipeline;
    }

    private static PipelineHandle CreatePipeline(
        IRhi rhi,
        ShaderHandle fullscreenVertex,
        ShaderHandle fragment,
        BlendMode blend)
    {
        // Every bloom target uses Rgba16Float, so the color format here matches the pyramid
        // textures.
        return rhi.CreatePipeline(new PipelineDesc(
            Vertex: fullscreenVertex,
            Fragment: fragment,
            ColorFormat: TextureFormat.Rgba16Float,
            DepthFormat: TextureFormat.Rgba8Unorm,
            Blend: blend));
    }

    private void RenderPass(
        PipelineHandle pipeline,
        TextureHandle target,
        LoadAction loadAction,
        int width,
        int height,
        TextureHandle source,
        in BloomParams constants)
    {
        using ICommandEncoder encoder = _rhi.BeginRenderPass(
            new RenderPassDesc(new RenderPassColorAttachment(target, loadAction)));
        encoder.SetPipeline(pipeline);
        encoder.SetViewport(0f, 0f, width, height);
        // Uploads the raw bytes of the four-float struct to constant slot 0. The source texture is
        // bound to slot 1.
        encoder.SetConstants(0, System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<BloomParams>(in constants)));
        encoder.SetFragmentTexture(1, source, _sampler);
        // Three vertices with no vertex buffer draw the fullscreen triangle that the shared vertex
        // shader produces.
        encoder.Draw(vertexCount: 3, instanceCount: 1);
        encoder.End();
    }

    private void EnsureMips(int width, int height, int mipCount)
    {
        // Returns early only when the width, height and level count all match what was last built.
        if (width == _cachedWidth && height == _cachedHeight && _bloomMips.Length == mipCount)
        {
            return;
        }

        DestroyMips();
        _bloomMips = new TextureHandle[mipCount];
        _widths = new int[mipCount];
        _heights = new int[mipCount];
        // Level 0 is already at half size. For example, at 1920x1080 with 5 levels the sizes are
        // 960x540, 480x270, 240x135, 120x68 and 60x34.
        int currentWidth = Down(width);
        int currentHeight = Down(height);
        for (int i = 0; i < mipCount; i++)
        {
            _widths[i] = currentWidth;
            _heights[i] = currentHeight;
            _bloomMips[i] = _rhi.CreateTexture2D(MipDesc(currentWidth, currentHeight));
            currentWidth = Down(currentWidth);
            currentHeight = Down(currentHeight);
        }

        // The scratch texture for the blur matches the smallest level, which is 60x34 in the
        // example above.
        _bloomPing = _rhi.CreateTexture2D(MipDesc(_widths[_widths.Length - 1], _heights[_heights.Length - 1]));

        _cachedWidth = width;
        _cachedHeight = height;
    }

    private static TextureDesc MipDesc(int width, int height)
    {
        return new TextureDesc(
            Width: width,
            Height: height,
            Format: TextureFormat.Rgba16Float,
            Usage: TextureUsage.Sampled | TextureUsage.ColorAttachment,
            MipLevelCount: 1,
            SampleCount: 1,
            ArrayLayers: 1);
    }

    private void DestroyMips()
    {
        for (int i = 0; i < _bloomMips.Length; i++)
        {
            Destroy(ref _bloomMips[i]);
        }

        _bloomMips = [];
        _widths = [];
        _heights = [];
        Destroy(ref _bloomPing);
        // Resetting the cached size makes the next EnsureMips call rebuild everything.
        _cachedWidth = 0;
        _cachedHeight = 0;
    }

    private void Destroy(ref TextureHandle handle)
    {
        if (handle.IsValid)
        {
            _rhi.Destroy(handle);
            // Resetting the handle to default means a second DestroyMips or Dispose call skips it.
            handle = default;
        }
    }

    private readonly record struct BloomParams(
        System.Numerics.Vector4 Value);
}
