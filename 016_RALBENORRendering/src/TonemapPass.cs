/*
 * Runs one full-screen pass that samples a source texture into a Bgra8Unorm target, scaled by a
 * clamped amount. The pipeline and sampler come from the RHI's shared resources, keyed by this
 * type. Every instance on one RHI therefore reuses them, and this class owns nothing it must
 * release.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Rhi;

/// <summary>
/// Full-screen tonemap: samples the source texture and writes the result into the target.
/// Pipeline and sampler are shared per RHI.
/// </summary>
internal sealed class TonemapPass
{
    private const string VertexShader = "RALBENOR.Rendering.Shaders.FullscreenTriangle.vert";
    private const string FragmentShader = "RALBENOR.Rendering.Shaders.StageTonemap.frag";
    private const int ConstantsSlot = 0;
    private const int SourceSlot = 1;

    private readonly IRhi _rhi;
    private readonly PipelineHandle _pipeline;
    private readonly SamplerHandle _sampler;

    public TonemapPass(IRhi rhi)
    {
        _rhi = rhi;
        // The factory is static and builds from its r argument. It creates a pipeline with no
        // blending, depth or culling, and a nearest, clamp-to-edge sampler.
        SceneSharedResourceSet shared = rhi.SharedResources.GetOrCreate(typeof(TonemapPass), static r =>
        {
            ShaderHandle vertex = ShaderLoader.Load(r, ShaderStage.Vertex, VertexShader);
            ShaderHandle fragment = ShaderLoader.Load(r, ShaderStage.Fragment, FragmentShader);
            var pipelineDesc = new PipelineDesc(vertex, fragment, TextureFormat.Bgra8Unorm, TextureFormat.None,
                BlendMode.None, default(DepthState), CullMode.None, 1);
            PipelineHandle pipeline = r.CreatePipeline(in pipelineDesc);
            var samplerDesc = new SamplerDesc(FilterMode.Nearest, FilterMode.Nearest,
                AddressMode.ClampToEdge, AddressMode.ClampToEdge, AddressMode.ClampToEdge);
            SamplerHandle sampler = r.CreateSampler(in samplerDesc);
            return new SceneSharedResourceSet(vertex, fragment, pipeline, sampler);
        });
        _pipeline = shared.Pipeline;
        _sampler = shared.Sampler;
    }

    public void Tonemap(TextureHandle source, TextureHandle target, int width, int height, float amount)
    {
        // Only x carries the amount, clamped at 0 from below; the other components are zero.
        var constants = new TonemapConstants(new Vector4(Math.Clamp(amount, 0f, NumericConstants.avb(184)), 0f, 0f, 0f));
        // The target's old contents are not loaded and the result is stored. The depth attachment
        // is empty, so its clear settings have nothing to act on.
        var passDesc = new RenderPassDesc(
            new RenderPassColorAttachment(target, LoadAction.DontCare, StoreAction.Store, 0f, 0f, 0f, 1f, default(TextureHandle)),
            default(TextureHandle), LoadAction.Clear, StoreAction.DontCare, 1f, 0, default(TextureHandle), DepthResolveFilter.None);

        using ICommandEncoder encoder = _rhi.BeginRenderPass(in passDesc);
        encoder.SetPipeline(_pipeline);
        // width and height only set the viewport and are not checked against the target's size.
        encoder.SetViewport(0f, 0f, width, height);
        encoder.SetConstants(ConstantsSlot, MemoryMarshal.AsBytes(new ReadOnlySpan<TonemapConstants>(in constants)));
        encoder.SetFragmentTexture(SourceSlot, source, _sampler);
        // Three vertices and one instance, with no vertex buffer bound.
        encoder.Draw(3u, 1u);
        encoder.End();
    }

    private readonly record struct TonemapConstants(Vector4 Params);
}
