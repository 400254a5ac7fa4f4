namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Describes a color attachment for a render pass.
/// </summary>
/// <param name="Target">Target texture handle.</param>
/// <param name="LoadAction">Action on render target load.</param>
/// <param name="StoreAction">Action on render target store.</param>
/// <param name="ClearR">Red clear value (0.0 - 1.0).</param>
/// <param name="ClearG">Green clear value (0.0 - 1.0).</param>
/// <param name="ClearB">Blue clear value (0.0 - 1.0).</param>
/// <param name="ClearA">Alpha clear value (0.0 - 1.0).</param>
/// <param name="ResolveTarget">
/// Optional MSAA resolve target. When <see cref="Target"/> is multi-sampled the GPU
/// resolves the samples into this texture at the end of the pass. Leave as default(TextureHandle)
/// for non-MSAA color targets. The resolve texture must have the same dimensions and format as
/// the source target.
/// </param>
public readonly record struct RenderPassColorAttachment(
    TextureHandle Target,

    LoadAction LoadAction = LoadAction.Clear,

    StoreAction StoreAction = StoreAction.Store,

    float ClearR = 0.0f,

    float ClearG = 0.0f,

    float ClearB = 0.0f,

    float ClearA = 1.0f,

    TextureHandle ResolveTarget = default);

/// <summary>
/// Describes a complete render pass configuration including color and depth/stencil attachments.
/// </summary>
/// <param name="Color0">Color attachment at index 0.</param>
/// <param name="DepthStencil">Optional depth/stencil texture handle. Use default(TextureHandle) for no depth buffer.</param>
/// <param name="DepthLoadAction">Action on depth buffer load.</param>
/// <param name="DepthStoreAction">Action on depth buffer store.</param>
/// <param name="ClearDepth">Clear value for depth buffer (0.0 - 1.0).</param>
/// <param name="ClearStencil">Clear value for stencil buffer (0 - 255).</param>
/// <param name="DepthResolveTarget">
/// Optional MSAA depth resolve target. When <see cref="DepthStencil"/> is multi-sampled
/// the GPU collapses its samples (using <see cref="DepthResolveFilter"/>) into this
/// single-sample texture at the end of the pass. Leave as default(TextureHandle) for
/// non-MSAA depth targets or when you intentionally sample the raw multi-sampled
/// depth (only safe on Mac/Metal).
/// </param>
/// <param name="DepthResolveFilter">
/// Depth resolve filter. Only meaningful when <see cref="DepthResolveTarget"/> is valid.
/// </param>
public readonly record struct RenderPassDesc(
    RenderPassColorAttachment Color0,

    TextureHandle DepthStencil = default,

    LoadAction DepthLoadAction = LoadAction.Clear,

    StoreAction DepthStoreAction = StoreAction.DontCare,

    float ClearDepth = 1.0f,

    byte ClearStencil = 0,

    TextureHandle DepthResolveTarget = default,

    DepthResolveFilter DepthResolveFilter = DepthResolveFilter.Min);
