namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Cross-platform render hardware interface. Resources are created through typed entry points.
/// Per-frame recording goes through
/// <see cref="BeginRenderPass"/>, which returns an <see cref="ICommandEncoder"/>.
/// A <see cref="ReadbackTicket"/> should be polled with <see cref="TryCompleteReadback"/>
/// until it returns true.
/// </summary>
public interface IRhi : IDisposable
{
    /// <summary>
    /// Which GPU API backs this device; Null means no real device.
    /// </summary>
    RhiBackendKind BackendKind { get; }
    /// <summary>
    /// Resources cached per device and shared between the renderers that use it.
    /// </summary>
    RhiSharedResourceCache SharedResources { get; }

    /// <summary>
    /// Caller owns the returned handle and must release it with Destroy(TextureHandle).
    /// </summary>
    TextureHandle CreateTexture2D(in TextureDesc desc);

    /// <summary>
    /// Creates several textures from one <see cref="TextureDesc"/>, all with the same size and format,
    /// so multibuffered renderers can keep producers and consumers out of each other's way.
    /// </summary>
    TextureHandle[] CreateRenderTargetTriplet(in TextureDesc desc);

    /// <summary>Creates a shader-readable 2D texture and uploads the supplied tightly packed pixels.</summary>
    /// <param name="samplerHint">Preferred sampler metadata for backends with fixed sampler slots.
    /// Backends with independent sampler objects may ignore it.</param>
    TextureHandle CreateTexture2DFromBytes(
        int width,
        int height,
        TextureFormat format,
        ReadOnlySpan<byte> pixels,
        SamplerDesc? samplerHint = null,
        bool dynamic = false);

    /// <summary>
    /// Release the returned handle with Destroy(BufferHandle).
    /// </summary>
    BufferHandle CreateBuffer(in BufferDesc desc);

    /// <summary>
    /// Bytecode must match the backend's shader format and the given stage.
    /// </summary>
    ShaderHandle CreateShader(ShaderStage stage, ReadOnlySpan<byte> bytecode);

    /// <summary>
    /// When false, 3D pipeline state can't be relied on and scenes must fall back.
    /// </summary>
    bool Supports3DPipelineState { get; }
    
    /// <summary>True if the backend supports bindable 2D texture arrays.</summary>
    bool SupportsTextureArrays { get; }
    
    /// <summary>
    /// Creates a graphics pipeline from the descriptor.
    /// </summary>
    PipelineHandle CreatePipeline(in PipelineDesc desc);

    /// <summary>Highest MSAA sample count this device supports for color attachments of
    /// <paramref name="format"/>.</summary>
    int MaxSampleCount(TextureFormat format);

    /// <summary>
    /// MSAA Resolve: Reads <paramref name="multisampledSource"/> and writes
    /// its averaged result into <paramref name="singleSampledDestination"/>.
    /// </summary>
    void ResolveTexture(TextureHandle multisampledSource, TextureHandle singleSampledDestination);

    /// <summary>
    /// Compute pipelines are recorded in passes from BeginComputePass.
    /// </summary>
    ComputePipelineHandle CreateComputePipeline(in ComputePipelineDesc desc);

    /// <summary>
    /// Usage sets shader access; ShaderReadOnly buffers serve as inputs such as mapping data.
    /// </summary>
    BufferHandle CreateStorageBuffer(int sizeBytes, StorageBufferUsage usage);
    /// <summary>
    /// Data should not exceed the byte size the buffer was created with.
    /// </summary>
    void UploadStorageBuffer(BufferHandle dst, ReadOnlySpan<byte> data);

    /// <summary>
    /// Samplers are separate objects; some backends instead take a samplerHint on texture creation.
    /// </summary>
    SamplerHandle CreateSampler(in SamplerDesc desc);
    /// <summary>
    /// Back buffers come from GetBackBuffer and are shown with Present.
    /// </summary>
    SwapChainHandle CreateSwapChain(in SwapChainDesc desc);

    /// <summary>
    /// Each Destroy overload releases one handle kind; a handle must not be used after it is
    /// destroyed.
    /// </summary>
    void Destroy(TextureHandle h);
    void Destroy(BufferHandle h);
    void Destroy(ShaderHandle h);
    void Destroy(PipelineHandle h);
    void Destroy(ComputePipelineHandle h);
    void Destroy(SamplerHandle h);
    void Destroy(SwapChainHandle h);
    void Destroy(FenceHandle h);

    /// <summary>
    /// Begins a render pass and hands back the per-frame command encoder.
    /// </summary>
    ICommandEncoder BeginRenderPass(in RenderPassDesc desc);

    /// <summary>
    /// Begins a compute-only pass.
    /// </summary>
    ICommandEncoder BeginComputePass();

    /// <summary>
    /// Fetch the back buffer each frame and render into it before Present.
    /// </summary>
    TextureHandle GetBackBuffer(SwapChainHandle swapChain);

    /// <summary>Width and height of a 2D texture.</summary>
    (int Width, int Height) GetTexture2DSize(TextureHandle handle);

    /// <summary>Native device pointer of the backend.</summary>
    nint GetNativeDeviceHandle();

    /// <summary>
    /// VSync waits for vertical blank; Immediate presents without waiting.
    /// </summary>
    void Present(SwapChainHandle sc, PresentMode mode);
    /// <summary>
    /// Call once per frame before recording that frame's passes.
    /// </summary>
    void BeginFrame();

    /// <summary>
    /// Drain all queued render work.
    /// </summary>
    void FlushCommandQueue();
    /// <summary>
    /// Fences let the CPU learn when the GPU has reached a signalled value.
    /// </summary>
    FenceHandle CreateFence();
    /// <summary>
    /// Values should increase between signals so that waits on earlier values complete.
    /// </summary>
    void SignalFence(FenceHandle fence, ulong value);

    // True once the GPU has reached the fence value to wait.
    bool WaitFence(FenceHandle fence, ulong value, TimeSpan timeout);

    /// <summary>Blocking readback into caller-owned output memory. <paramref name="destination"/> must be at least the storage buffer's byte size.</summary>
    void ReadbackStorageBuffer(BufferHandle buffer, Span<byte> destination);

    /// <summary>Blocking texture readback.</summary>
    void ReadbackTexture2D(TextureHandle src, Span<byte> destination);

    /// <summary>Uploads the supplied bytes (tightly packed with no pitch padding) into a texture.</summary>
    void UploadTexture2D(TextureHandle dst, ReadOnlySpan<byte> pixels);

    /// <summary>
    /// Uploads pixel data to a <b>specific array slice and mip level</b> of a texture.
    /// Works for both 2D textures and 2D texture arrays.
    /// </summary>
    void UploadTexture2DSubresource(TextureHandle texture, int arraySlice, int mipLevel, ReadOnlySpan<byte> pixels);

    /// <summary>
    /// Starts an asynchronous texture readback. The returned ticket must be completed via TryCompleteReadback or cancelled via CancelReadback.
    /// </summary>
    ReadbackTicket BeginReadbackTexture2D(TextureHandle src);
    /// <summary>
    /// Starts an asynchronous GPU buffer readback. The returned ticket must be completed via TryCompleteReadback or cancelled via CancelReadback.
    /// </summary>
    ReadbackTicket BeginReadbackStorageBuffer(BufferHandle buffer, int byteCount);
    /// <summary>
    /// Returns false while the GPU copy is still pending; poll again next frame. A ticket that is
    /// never completed must be cancelled.
    /// </summary>
    bool TryCompleteReadback(ReadbackTicket ticket, Span<byte> destination);
    /// <summary>
    /// Drops a pending readback without reading it, so its ticket is not left open.
    /// </summary>
    void CancelReadback(ReadbackTicket ticket);

    /// <summary>Creates a texture that can be shared with another process.</summary>
    SharedPreviewTexture CreateSharedPreviewTexture(int width, int height, TextureFormat format);
    
    /// <summary>Destroys a shared texture and its associated resources.</summary>
    void DestroySharedPreviewTexture(in SharedPreviewTexture tex);

    /// <summary>Releases a shared texture handle.</summary>
    void ReleaseSharedPreviewHandle(in SharedPreviewTexture tex, nint /* HANDLE/IOSurfaceRef/FD */ handle);

    /// <summary>Pool version of <see cref="CreateSharedPreviewTexture"/>.</summary>
    SharedPreviewTexture[] CreateSharedPreviewPool(int width, int height, TextureFormat format);

    /// <summary>Pool version of <see cref="DestroySharedPreviewTexture"/></summary>
    void DestroySharedPreviewPool(SharedPreviewTexture[] pool);

    /// <summary>Begins a write to the given shared texture. Returns false if the slot is busy.</summary>
    bool TryBeginSharedWrite(in SharedPreviewTexture tex, uint timeoutMs);
    /// <summary>Ends a write to the given shared texture.</summary>
    void EndSharedWrite(in SharedPreviewTexture tex);
    /// <summary>
    /// Tries to reclaim the given shared texture slot.
    /// </summary>
    bool TryReclaimSharedSlot(in SharedPreviewTexture tex, uint timeoutMs);

    /// <summary> Cached blit pipeline for the given color format. </summary>
    PipelineHandle GetBuiltInBlitPipeline(TextureFormat colorFormat);

    /// <summary>Cached scaled blit pipeline + linear sampler for the given color format.</summary>
    (PipelineHandle Pipeline, SamplerHandle Sampler) GetBuiltInScaledBlitPipeline(TextureFormat colorFormat);

    /// <summary> Cached additive scaled blit pipeline + sampler for the given color format. </summary>
    (PipelineHandle Pipeline, SamplerHandle Sampler) GetBuiltInAdditiveScaledBlitPipeline(TextureFormat colorFormat);

    /// <summary> Cached lerp blit pipeline for blending between two textures. </summary>
    (PipelineHandle Pipeline, SamplerHandle Sampler) GetBuiltInLerpBlitPipeline(TextureFormat colorFormat);

    /// <summary>
    /// Cached NV12 to RGBA16Float conversion pipeline.
    /// </summary>
    (PipelineHandle Pipeline, SamplerHandle Sampler) GetBuiltInNv12ToRgba16FloatPipeline(TextureFormat colorFormat);

    /// <summary> Cached NV12 to RGBA16Float conversion pipeline reading from a 2D texture array. </summary>
    (PipelineHandle Pipeline, SamplerHandle Sampler) GetBuiltInNv12ArrayToRgba16FloatPipeline(TextureFormat colorFormat);
}
