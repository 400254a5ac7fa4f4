#nullable enable
namespace RALBENOR.Rendering.Rhi.Metal;
#if RALBENOR_RHI_BACKEND_METAL
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Texturing;

[SupportedOSPlatform("macos14.0")]
public sealed class MetalBackend : IRhi, IDisposable
{
    private bool _disposed;
    private readonly RhiSharedResourceCache _sharedResources;
    private const string TextureArraysPendingMessage = "MetalBackend: texture arrays and per-mip upload: Metal implementation pending (#9334).";
    private const string SyncReadbackDuringPassMessage = "MetalBackend: a synchronous readback can't run while a pass of this thread's frame is still recording; end the pass first.";
    internal const int DefaultPoolLimit = 16;
    private readonly ConcurrentDictionary<ulong, int> _pendingReadbackSizes = new();
    private readonly Queue<MetalCommandEncoder> _encoderPool = new(NumericConstants.bk(27));
    private readonly object _encoderPoolLock = new();
    private readonly Dictionary<ulong, ulong> _fenceValues = new();
    private readonly object _fenceLock = new();
    private CrashReporter2? _crashReporter;
    public MetalBackend()
    {
        _sharedResources = new RhiSharedResourceCache(this);
        int rendererInitResult = NativeRhi.RalbenorRendererInit();
        if (rendererInitResult != 0)
        {
            throw new PlatformNotSupportedException($"{StringTable.bh(5078)}{rendererInitResult}{StringTable.bh(5107)}");
        }
        int rhiInitResult = NativeRhi.RalbenorRhiInit();
        if (rhiInitResult != 0)
        {
            throw new PlatformNotSupportedException($"{StringTable.bh(5022)}{rhiInitResult}{StringTable.bh(5044)}");
        }
        var error = default(NativeRhi.ErrorInfo);
        NativeRhi.ae(ref error);
        if (!error.IsSuccess)
        {
            throw new RhiException(StringTable.bh(4951), error.Code, error.GetMessage());
        }
        _crashReporter = new CrashReporter2();
        for (int i = 0; i < NumericConstants.bk(26); i++)
        {
            _encoderPool.Enqueue(new MetalCommandEncoder(this));
        }
    }
    public RhiBackendKind BackendKind
    {
        get
        {
            return RhiBackendKind.Metal;
        }
    }
    public bool Supports3DPipelineState
    {
        get
        {
            return true;
        }
    }
    public bool SupportsTextureArrays
    {
        get
        {
            return false;
        }
    }
    public int MaxSampleCount(TextureFormat format)
    {
        GuardAlive();
        if (!(format is TextureFormat.Bc7RgbaUnorm or TextureFormat.Bc7RgbaUnormSrgb))
        {
            return NativeRhi.RalbenorRhiMaxSampleCount(NativeRhi.ToNativeTextureFormat(format));
        }
        return 1;
    }
    public void ResolveTexture(TextureHandle multisampledSource, TextureHandle singleSampledDestination)
    {
        GuardAlive();
        var error = default(NativeRhi.ErrorInfo);
        NativeRhi.y(multisampledSource.Id, singleSampledDestination.Id, ref error);
        if (!error.IsSuccess)
        {
            throw new InvalidOperationException(StringTable.bh(7423) + error.GetMessage());
        }
    }
    public RhiSharedResourceCache SharedResources
    {
        get
        {
            return _sharedResources;
        }
    }
    public TextureHandle CreateTexture2D(in TextureDesc desc)
    {
        GuardAlive();
        TextureUtils.ValidateTextureDesc(in desc, StringTable.bh(7325));
        if (desc.ArraySize > 1)
        {
            throw new NotSupportedException(StringTable.bh(7352));
        }
        if (((int)desc.Usage & NumericConstants.bk(25)) != 0)
        {
            if (((int)desc.Usage & NumericConstants.bk(3)) != 0)
            {
                throw new ArgumentException($"{StringTable.bh(7175)}{(TextureUsage)((int)desc.Usage & NumericConstants.bk(3))}{StringTable.bh(7656)}", StringTable.bh(7578));
            }
        }
        var nativeDesc = new NativeRhi.Texture2dDesc { Width = desc.Width, Height = desc.Height, MipLevels = NativeRhi.ToNativeTextureFormat(desc.Format), ArrayLength = NativeRhi.ToNativeTextureUsage(desc.Usage), Format = desc.MipLevels, Usage = desc.SampleCount };
        return new TextureHandle(NativeRhi.g(ref nativeDesc));
    }
    public TextureHandle[] CreateRenderTargetTriplet(in TextureDesc desc)
    {
        var targets = new TextureHandle[3];
        targets[0] = CreateTexture2D(in desc);
        targets[1] = CreateTexture2D(in desc);
        targets[2] = CreateTexture2D(in desc);
        return targets;
    }
    public TextureHandle CreateTexture2DFromBytes(int width, int height, TextureFormat format, ReadOnlySpan<byte> pixels, SamplerDesc? samplerHint = null, bool dynamic = false)
    {
        GuardAlive();
        if (pixels.IsEmpty)
        {
            throw new ArgumentException(StringTable.bh(7537), StringTable.bh(7528));
        }
        return new TextureHandle(NativeRhi.h(width, height, NativeRhi.ToNativeTextureFormat(format), pixels, (nuint)pixels.Length, dynamic ? 1 : 0));
    }
    public void UploadTexture2D(TextureHandle dst, ReadOnlySpan<byte> pixels)
    {
        GuardAlive();
        if (!dst.IsValid)
        {
            throw new ArgumentException(StringTable.bh(7441), StringTable.bh(7425));
        }
        int result = NativeRhi.j(dst.Id, pixels, (nuint)pixels.Length);
        if (result != 0)
        {
            throw new InvalidOperationException($"{StringTable.bh(7434)}{result}{StringTable.bh(7895)}");
        }
    }
    public void UploadTexture2DSubresource(TextureHandle texture, int arraySlice, int mipLevel, ReadOnlySpan<byte> pixels)
    {
        throw new NotSupportedException(StringTable.bh(7897));
    }
    public void ReadbackTexture2D(TextureHandle src, Span<byte> destination)
    {
        GuardAlive();
        if (!src.IsValid)
        {
            throw new ArgumentException(StringTable.bh(7822), StringTable.bh(7870));
        }
        int result = NativeRhi.k(src.Id, destination, (nuint)destination.Length);
        if (result == NumericConstants.bk(142))
        {
            throw new InvalidOperationException($"{StringTable.bh(7842)}{src.Id}{StringTable.bh(7757)}");
        }
        if (result == NumericConstants.bk(144))
        {
            throw new InvalidOperationException($"{StringTable.bh(7842)}{src.Id}{StringTable.bh(7740)}");
        }
        if (result == NumericConstants.bk(145))
        {
            throw new InvalidOperationException(StringTable.bh(8168));
        }
        if (result != 0)
        {
            throw new InvalidOperationException($"{StringTable.bh(8037)}{result}{StringTable.bh(7984)}");
        }
    }
    public (int width, int height) GetTexture2DSize(TextureHandle handle)
    {
        GuardAlive();
        if (!handle.IsValid) {
            throw new ArgumentException(StringTable.bh(7986), StringTable.bh(7970));
        }
        int result = NativeRhi.l(handle.Id, out var w, out var h);
        if (result != 0) {
            throw new InvalidOperationException($"{StringTable.bh(7979)}{result}{StringTable.bh(6390)}");
        }
        return (w, h);
    }
    public nint GetNativeDeviceHandle()
    {
        GuardAlive();
        return NativeRhi.RalbenorRhiGetNativeDeviceHandle();
    }
    public BufferHandle CreateBuffer(in BufferDesc desc)
    {
        GuardAlive();
        var nativeDesc = new NativeRhi.BufferDesc2 { Size = desc.SizeBytes, Stride = ToNativeBufferUsage(desc.Usage), Usage = desc.CpuWritable ? 1 : 0 };
        return new BufferHandle(NativeRhi.m(ref nativeDesc));
    }
    public BufferHandle CreateStorageBuffer(int sizeBytes, StorageBufferUsage usage)
    {
        GuardAlive();
        return new BufferHandle(NativeRhi.RalbenorRhiCreateStorageBuffer(sizeBytes, usage is StorageBufferUsage.HostReadback ? 1 : 0));
    }
    public void UploadStorageBuffer(BufferHandle dst, ReadOnlySpan<byte> data)
    {
        GuardAlive();
        if (!dst.IsValid)
        {
            throw new ArgumentException(StringTable.bh(6392), StringTable.bh(6377));
        }
        if (data.IsEmpty || (data.Length & 3) != 0)
        {
            throw new ArgumentOutOfRangeException(StringTable.bh(6381), $"{StringTable.bh(6288)}{data.Length}{StringTable.bh(6305)}");
        }
        int result = NativeRhi.r(dst.Id, data, (nuint)data.Length);
        switch (result)
        {
        case 0:
            return;
        case -1:
            throw new ArgumentException($"{StringTable.bh(6210)}{dst.Id}{StringTable.bh(6146)}", StringTable.bh(6377));
        case -2:
            throw new ArgumentOutOfRangeException(StringTable.bh(6381), $"{StringTable.bh(6288)}{data.Length}{StringTable.bh(6148)}");
        default:
            throw new InvalidOperationException($"{StringTable.bh(6203)}{result}{StringTable.bh(6146)}");
        }
    }
    public void ReadbackStorageBuffer(BufferHandle buffer, Span<byte> destination)
    {
        GuardAlive();
        if (!buffer.IsValid)
        {
            throw new ArgumentException(StringTable.bh(6595), StringTable.bh(6640));
        }
        int result = NativeRhi.q(buffer.Id, destination, (nuint)destination.Length);
        if (result == NumericConstants.bk(145))
        {
            throw new InvalidOperationException(StringTable.bh(6649));
        }
        if (result != 0)
        {
            throw new InvalidOperationException($"{StringTable.bh(6514)}{result}{StringTable.bh(6428)}");
        }
    }
    public ReadbackTicket BeginReadbackTexture2D(TextureHandle src)
    {
        GuardAlive();
        if (!src.IsValid)
        {
            throw new ArgumentException(StringTable.bh(6430), StringTable.bh(6414));
        }
        int result = NativeRhi.l(src.Id, out var w, out var h);
        if (result != 0)
        {
            throw new InvalidOperationException($"{StringTable.bh(6450)}{src.Id}{StringTable.bh(6861)}{result}{StringTable.bh(6902)}");
        }
        var bytes = w * h * NumericConstants.bk(1);
        ulong ticketId = NativeRhi.RalbenorRhiBeginReadbackTexture2d(src.Id);
        if (ticketId == 0)
        {
            throw new InvalidOperationException(StringTable.bh(6907));
        }
        _pendingReadbackSizes[ticketId] = bytes;
        return new ReadbackTicket(ticketId);
    }
    public ReadbackTicket BeginReadbackStorageBuffer(BufferHandle buffer, int byteCount)
    {
        GuardAlive();
        if (!buffer.IsValid)
        {
            throw new ArgumentException(StringTable.bh(6829), StringTable.bh(6746));
        }
        if (byteCount <= 0)
        {
            throw new ArgumentOutOfRangeException(StringTable.bh(6723));
        }
        ulong ticketId = NativeRhi.RalbenorRhiBeginReadbackBuffer(buffer.Id, byteCount);
        if (ticketId == 0)
        {
            throw new InvalidOperationException(StringTable.bh(6733));
        }
        _pendingReadbackSizes[ticketId] = byteCount;
        return new ReadbackTicket(ticketId);
    }
    public bool TryCompleteReadback(ReadbackTicket ticket, Span<byte> destination)
    {
        GuardAlive();
        ulong ticketId = ticket.Id;
        if (ticketId == 0)
        {
            throw new ArgumentException(StringTable.bh(6718), StringTable.bh(6703));
        }
        if (!_pendingReadbackSizes.TryGetValue(ticketId, out var expectedSize))
        {
            throw new InvalidOperationException($"{StringTable.bh(7124)}{ticketId}{StringTable.bh(7142)}");
        }
        if (destination.Length != expectedSize)
        {
            throw new ArgumentException($"{StringTable.bh(7051)}{destination.Length}{StringTable.bh(6977)}{StringTable.bh(6979)}{expectedSize}{StringTable.bh(7013)}");
        }
        int result = NativeRhi.bw(ticketId, destination, (nuint)destination.Length);
        switch (result)
        {
        case 0:
            _pendingReadbackSizes.TryRemove(ticketId, out _);
            return true;
        case 1:
            return false;
        case -1:
            _pendingReadbackSizes.TryRemove(ticketId, out _);
            throw new InvalidOperationException($"{StringTable.bh(7015)}{ticketId}{StringTable.bh(6961)}");
        default:
            throw new InvalidOperationException($"{StringTable.bh(6951)}{result}{StringTable.bh(7013)}");
        }
    }
    public void CancelReadback(ReadbackTicket ticket)
    {
        if (_disposed)
        {
            return;
        }
        if (ticket.Id == 0)
        {
            return;
        }
        NativeRhi.RalbenorRhiCancelReadback(ticket.Id);
        _pendingReadbackSizes.TryRemove(ticket.Id, out _);
    }
    public SharedPreviewTexture CreateSharedPreviewTexture(int width, int height, TextureFormat format)
    {
        GuardAlive();
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException($"{StringTable.bh(9464)}{width}{StringTable.bh(9446)}{height}");
        }
        ulong textureId = NativeRhi.bo(width, height, NativeRhi.ToNativeTextureFormat(format), out var imageHandle);
        if (textureId == 0 || imageHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException($"{StringTable.bh(9448)}{StringTable.bh(9309)}{textureId.ToString(StringTable.bh(9285))}{StringTable.bh(9287)}{imageHandle.ToInt64().ToString(StringTable.bh(9285))}{StringTable.bh(9332)}");
        }
        return new SharedPreviewTexture{Handle = new TextureHandle(textureId), Width = width, Height = height, NativeImageHandle = imageHandle, ImageHandleType = StringTable.bh(9337), SyncKind = SharedPreviewSyncKind.Swapchain, Format = format};
    }
    public void DestroySharedPreviewTexture(in SharedPreviewTexture tex)
    {
        if (_disposed || !tex.IsValid)
        {
            return;
        }
        NativeRhi.RalbenorRhiDestroySharedPreviewTexture(tex.Handle.Id);
    }
    public void ReleaseSharedPreviewHandle(in SharedPreviewTexture tex, nint handle)
    {
    }
    public SharedPreviewTexture[] CreateSharedPreviewPool(int width, int height, TextureFormat format)
    {
        GuardAlive();
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException($"{StringTable.bh(9316)}{width}{StringTable.bh(9234)}{height}");
        }
        int result = NativeRhi.bq(width, height, NativeRhi.ToNativeTextureFormat(format), out var nativePool);
        if (result != 0)
        {
            throw new InvalidOperationException($"{StringTable.bh(9236)}{result}");
        }
        var pool = new SharedPreviewTexture[3];
        pool[0] = new SharedPreviewTexture{Handle = new TextureHandle(nativePool.TextureHandle), Width = width, Height = height, NativeImageHandle = nativePool.Plane0Pointer, ImageHandleType = StringTable.bh(9687), SyncKind = SharedPreviewSyncKind.Swapchain, Format = format};
        pool[1] = new SharedPreviewTexture{Handle = new TextureHandle(nativePool.BufferHandle), Width = width, Height = height, NativeImageHandle = nativePool.Plane1Pointer, ImageHandleType = StringTable.bh(9687), SyncKind = SharedPreviewSyncKind.Swapchain, Format = format};
        pool[2] = new SharedPreviewTexture{Handle = new TextureHandle(nativePool.FenceHandle), Width = width, Height = height, NativeImageHandle = nativePool.Plane2Pointer, ImageHandleType = StringTable.bh(9687), SyncKind = SharedPreviewSyncKind.Swapchain, Format = format};
        return pool;
    }
    public void DestroySharedPreviewPool(SharedPreviewTexture[] pool)
    {
        if (_disposed || pool is null)
        {
            return;
        }
        NativeRhi.SharedPreviewPool nativePool = default;
        if (pool.Length != 0 && pool[0].IsValid)
        {
            nativePool.TextureHandle = pool[0].Handle.Id;
            nativePool.Plane0Pointer = pool[0].NativeImageHandle;
        }
        if (pool.Length > 1 && pool[1].IsValid)
        {
            nativePool.BufferHandle = pool[1].Handle.Id;
            nativePool.Plane1Pointer = pool[1].NativeImageHandle;
        }
        if (pool.Length > 2 && pool[2].IsValid)
        {
            nativePool.FenceHandle = pool[2].Handle.Id;
            nativePool.Plane2Pointer = pool[2].NativeImageHandle;
        }
        NativeRhi.br(ref nativePool);
    }
    public bool TryBeginSharedWrite(in SharedPreviewTexture tex, uint timeoutMs)
    {
        return tex.IsValid;
    }
    public void EndSharedWrite(in SharedPreviewTexture tex)
    {
    }
    public bool TryReclaimSharedSlot(in SharedPreviewTexture tex, uint timeoutMs)
    {
        return TryBeginSharedWrite(in tex, timeoutMs);
    }
    private static int ToNativeBufferUsage(BufferUsage usage)
    {
        var nativeUsage = 0;
        if (((int)usage & 1) != 0)
        {
            nativeUsage |= 1;
        }
        if (((int)usage & 2) != 0)
        {
            nativeUsage |= 2;
        }
        if (((int)usage & NumericConstants.bk(1)) != 0)
        {
            nativeUsage |= NumericConstants.bk(1);
        }
        if (((int)usage & NumericConstants.bk(30)) != 0)
        {
            nativeUsage |= NumericConstants.bk(30);
        }
        if (((int)usage & NumericConstants.bk(25)) != 0)
        {
            nativeUsage |= NumericConstants.bk(25);
        }
        return nativeUsage;
    }
    public ShaderHandle CreateShader(ShaderStage stage, ReadOnlySpan<byte> bytecode)
    {
        GuardAlive();
        if (bytecode.IsEmpty)
        {
            throw new ArgumentException(StringTable.bh(9666), StringTable.bh(9716));
        }
        var error = default(NativeRhi.ErrorInfo);
        ulong shaderId = NativeRhi.s(NativeRhi.ToNativeShaderStage(stage), bytecode, (nuint)bytecode.Length, ref error);
        if (shaderId == 0 || !error.IsSuccess)
        {
            throw new RhiException(StringTable.bh(9727), error.Code, error.GetMessage());
        }
        return new ShaderHandle(shaderId);
    }
    public PipelineHandle CreatePipeline(in PipelineDesc desc)
    {
        GuardAlive();
        var nativeDesc = new NativeRhi.PipelineDesc2 {
            VertexShader = desc.VertexShader.Id, FragmentShader = desc.FragmentShader.Id, ColorFormat = NativeRhi.ToNativeTextureFormat(desc.ColorFormat), DepthFormat = NativeRhi.ToNativeTextureFormat(desc.DepthFormat), SampleCount = NativeRhi.ToNativeBlendMode(desc.Blend), CullMode = desc.Depth.TestEnabled ? 1 : 0, FillMode = desc.Depth.WriteEnabled ? 1 : 0, Topology = NativeRhi.ToNativeCompareFunction(desc.Depth.Compare), DepthCompare = NativeRhi.ToNativeCullMode(desc.Cull), Flags = desc.SampleCount
        };
        var error = default(NativeRhi.ErrorInfo);
        ulong pipelineId = NativeRhi.u(ref nativeDesc, ref error);
        if (pipelineId == 0 || !error.IsSuccess)
        {
            throw new RhiException(StringTable.bh(9706), error.Code, error.GetMessage());
        }
        return new PipelineHandle(pipelineId);
    }
    public ComputePipelineHandle CreateComputePipeline(in ComputePipelineDesc desc)
    {
        GuardAlive();
        return new ComputePipelineHandle(NativeRhi.RalbenorRhiCreateComputePipeline(desc.ComputeShader.Id));
    }
    public PipelineHandle GetBuiltInBlitPipeline(TextureFormat colorFormat)
    {
        GuardAlive();
        return new PipelineHandle(NativeRhi.RalbenorRhiGetBuiltinBlitPipeline(NativeRhi.ToNativeTextureFormat(colorFormat)));
    }
    public (PipelineHandle Pipeline, SamplerHandle Sampler) GetBuiltInScaledBlitPipeline(TextureFormat colorFormat)
    {
        GuardAlive();
        ulong pipelineId = NativeRhi.ab(NativeRhi.ToNativeTextureFormat(colorFormat), out var samplerId);
        return (new PipelineHandle(pipelineId), new SamplerHandle(samplerId));
    }
    public (PipelineHandle Pipeline, SamplerHandle Sampler) GetBuiltInAdditiveScaledBlitPipeline(TextureFormat colorFormat)
    {
        GuardAlive();
        ulong pipelineId = NativeRhi.aa(NativeRhi.ToNativeTextureFormat(colorFormat), out var samplerId);
        return (new PipelineHandle(pipelineId), new SamplerHandle(samplerId));
    }
    public (PipelineHandle Pipeline, SamplerHandle Sampler) GetBuiltInNv12ToRgba16FloatPipeline(TextureFormat colorFormat)
    {
        GuardAlive();
        ulong pipelineId = NativeRhi.ad(NativeRhi.ToNativeTextureFormat(colorFormat), out var samplerId);
        return (new PipelineHandle(pipelineId), new SamplerHandle(samplerId));
    }
    public (PipelineHandle Pipeline, SamplerHandle Sampler) GetBuiltInNv12ArrayToRgba16FloatPipeline(TextureFormat colorFormat)
    {
        return GetBuiltInNv12ToRgba16FloatPipeline(colorFormat);
    }
    public (PipelineHandle Pipeline, SamplerHandle Sampler) GetBuiltInLerpBlitPipeline(TextureFormat colorFormat)
    {
        GuardAlive();
        ulong pipelineId = NativeRhi.ac(NativeRhi.ToNativeTextureFormat(colorFormat), out var samplerId);
        return (new PipelineHandle(pipelineId), new SamplerHandle(samplerId));
    }
    public SamplerHandle CreateSampler(in SamplerDesc desc)
    {
        GuardAlive();
        var nativeDesc = new NativeRhi.SamplerDesc2 {
            MinFilter = NativeRhi.ToNativeFilterMode(desc.MinFilter), MagFilter = NativeRhi.ToNativeFilterMode(desc.MagFilter), MipFilter = NativeRhi.ToNativeAddressMode(desc.AddressU), AddressU = NativeRhi.ToNativeAddressMode(desc.AddressV), AddressV = NativeRhi.ToNativeAddressMode(desc.AddressW)
        };
        return new SamplerHandle(NativeRhi.ao(ref nativeDesc));
    }
    public SwapChainHandle CreateSwapChain(in SwapChainDesc desc)
    {
        GuardAlive();
        return new SwapChainHandle(NativeRhi.RalbenorRhiCreateSwapChain(desc.WindowHandle));
    }
    public TextureHandle GetBackBuffer(SwapChainHandle swapChain)
    {
        GuardAlive();
        return new TextureHandle(NativeRhi.RalbenorRhiSwapChainBackbuffer(swapChain.Id));
    }
    public void Present(SwapChainHandle sc, PresentMode mode)
    {
        GuardAlive();
        NativeRhi.RalbenorRhiSwapChainPresent(sc.Id, NativeRhi.ToNativePresentMode(mode));
    }
    public void BeginFrame()
    {
        GuardAlive();
        NativeRhi.RalbenorRhiBeginFrame();
    }
    public void FlushCommandQueue()
    {
        GuardAlive();
        NativeRhi.RalbenorRhiEndFrame();
    }
    public ICommandEncoder BeginRenderPass(in RenderPassDesc desc)
    {
        GuardAlive();
        var nativeDesc = new NativeRhi.RenderPassDesc2 {
            ColorTarget = new NativeRhi.AttachmentTarget {
                Texture = desc.Color0.Target.Id, Level = NativeRhi.ToNativeLoadAction(desc.Color0.LoadAction), Slice = NativeRhi.ToNativeStoreAction(desc.Color0.StoreAction), ClearRed = desc.Color0.ClearR, ClearGreen = desc.Color0.ClearG, ClearBlue = desc.Color0.ClearB, ClearAlpha = desc.Color0.ClearA, ResolveTarget = desc.Color0.ResolveTarget.Id
            }, DepthTexture = desc.DepthStencil.Id, ColorLoadAction = NativeRhi.ToNativeLoadAction(desc.DepthLoadAction), ColorStoreAction = NativeRhi.ToNativeStoreAction(desc.DepthStoreAction), ClearDepth = desc.ClearDepth, DepthLoadAction = desc.ClearStencil, ResolveTexture = desc.DepthResolveTarget.Id, Width = desc.DepthResolveFilter == SampleFilter.Min ? 1 : 0
        };
        var error = default(NativeRhi.ErrorInfo);
        ulong commandBuffer = NativeRhi.au(ref nativeDesc, ref error);
        if (commandBuffer == 0 || !error.IsSuccess)
        {
            throw new RhiException(StringTable.bh(9627), error.Code, error.GetMessage());
        }
        return AcquireEncoder(commandBuffer);
    }
    public ICommandEncoder BeginComputePass()
    {
        GuardAlive();
        ulong commandBuffer = NativeRhi.RalbenorRhiBeginComputePass();
        if (commandBuffer == 0)
        {
            throw new InvalidOperationException(StringTable.bh(9611));
        }
        return AcquireEncoder(commandBuffer);
    }
    private MetalCommandEncoder AcquireEncoder(ulong buf)
    {
        MetalCommandEncoder? encoder = null;
        lock (_encoderPoolLock)
        {
            if (_encoderPool.Count >= NumericConstants.bk(25))
            {
                encoder = _encoderPool.Dequeue();
            }
        }
        if (encoder is null)
        {
            encoder = new MetalCommandEncoder(this);
        }
        encoder.Begin(buf);
        return encoder;
    }
    internal void ReleaseEncoder(MetalCommandEncoder enc)
    {
        lock (_encoderPoolLock)
        {
            _encoderPool.Enqueue(enc);
        }
    }
    public FenceHandle CreateFence()
    {
        GuardAlive();
        var fence = new FenceHandle(NativeRhi.RalbenorRhiCreateFence());
        if (fence.IsValid)
        {
            lock (_fenceLock)
            {
                _fenceValues[fence.Id] = 0;
            }
        }
        return fence;
    }
    public void SignalFence(FenceHandle fence, ulong value)
    {
        GuardAlive();
        lock (_fenceLock)
        {
            _fenceValues[fence.Id] = RangeChecks.EnsureAtLeast(StringTable.bh(9553), fence.Id, GetTrackedFenceValue(fence), value);
        }
        NativeRhi.RalbenorRhiSignalFence(fence.Id, value);
    }
    public bool WaitFence(FenceHandle fence, ulong value, TimeSpan timeout)
    {
        GuardAlive();
        lock (_fenceLock)
        {
            RangeChecks.EnsureAtMost(StringTable.bh(9564), fence.Id, GetTrackedFenceValue(fence), value, timeout);
        }
        uint timeoutMs;
        if (timeout == Timeout.InfiniteTimeSpan)
        {
            timeoutMs = uint.MaxValue;
        }
        else
        {
            timeoutMs = (uint)Math.Min(Math.Ceiling(timeout.TotalMilliseconds), NumericConstants.bn(41));
        }
        int result = NativeRhi.RalbenorRhiWaitFence(fence.Id, value, timeoutMs);
        if (result < 0)
        {
            throw new InvalidOperationException($"{StringTable.bh(9547)}{fence.Id}{StringTable.bh(9497)}");
        }
        return result == 0;
    }
    private ulong? GetTrackedFenceValue(FenceHandle fence)
    {
        if (_fenceValues.TryGetValue(fence.Id, out var trackedValue))
        {
            return trackedValue;
        }
        return null;
    }
    public void Destroy(TextureHandle h)
    {
        if (h.IsValid)
        {
            NativeRhi.RalbenorRhiDestroyTexture(h.Id);
        }
    }
    public void Destroy(BufferHandle h)
    {
        if (h.IsValid)
        {
            NativeRhi.RalbenorRhiDestroyBuffer(h.Id);
        }
    }
    internal bool IsBufferAllocated(BufferHandle buffer)
    {
        if (!buffer.IsValid)
        {
            return false;
        }
        return NativeRhi.RalbenorRhiIsLive(buffer.Id) != 0;
    }
    public void Destroy(ShaderHandle h)
    {
        if (h.IsValid)
        {
            NativeRhi.RalbenorRhiDestroyShader(h.Id);
        }
    }
    public void Destroy(PipelineHandle h)
    {
        if (h.IsValid)
        {
            NativeRhi.RalbenorRhiDestroyPipeline(h.Id);
        }
    }
    public void Destroy(ComputePipelineHandle h)
    {
        if (h.IsValid)
        {
            NativeRhi.RalbenorRhiDestroyComputePipeline(h.Id);
        }
    }
    public void Destroy(SamplerHandle h)
    {
        if (h.IsValid)
        {
            NativeRhi.RalbenorRhiDestroySampler(h.Id);
        }
    }
    public void Destroy(SwapChainHandle h)
    {
        if (h.IsValid)
        {
            NativeRhi.RalbenorRhiDestroySwapChain(h.Id);
        }
    }
    public void Destroy(FenceHandle h)
    {
        if (!h.IsValid)
        {
            return;
        }
        lock (_fenceLock)
        {
            _fenceValues.Remove(h.Id);
        }
        NativeRhi.RalbenorRhiDestroyFence(h.Id);
    }
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        SharedResources.ReleaseAll();
        _disposed = true;
        _crashReporter?.Dispose();
        _crashReporter = null;
        NativeRhi.RalbenorRhiShutdown();
    }
    private void GuardAlive()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(StringTable.bh(9499));
        }
    }
}
#endif
