/*
 * Stands in for a graphics device without doing any GPU work: each create call hands out an id
 * from one shared counter and records what later calls need to check against, such as texture
 * sizes, formats, upload permission, storage-buffer capacity and fence values. Uploaded bytes are
 * kept in memory so readbacks, both immediate and ticket-based, can return them, and those tickets
 * only mature when tests advance a mock frame counter. All maps and the stats counters are guarded
 * by a single lock object, which is also exposed internally. Dispose counts what is still alive
 * into the stats, clears every map, and makes later create, upload and readback calls throw
 * ObjectDisposedException.
 */
using System.Runtime.CompilerServices;

namespace RALBENOR.Rendering.Rhi.Null;

/// <summary>
/// IRhi implementation that tracks resource bookkeeping but performs no GPU work.
/// </summary>
public sealed class NullRhi : IRhi
{
    /// <summary>
    /// Back-buffer dimensions given to every swap chain's back-buffer texture; the constructor
    /// defaults both to 1.
    /// </summary>
    private readonly int _backBufferWidth;
    private readonly int _backBufferHeight;

    // Whether encoders created by this device capture the constants bytes of each dispatch.
    // Off by default.
    private readonly bool _captureConstants;

    // Whether this Null device reports texture-array support.
    private readonly bool _supportsTextureArrays;

    /// <summary>
    /// Guards every dictionary, set, counter and stats field below; each public method that touches
    /// them takes this lock, and LockObject exposes it to internal callers.
    /// </summary>
    private readonly object _gate = new();

    // Shared resource cache owned by this device; `Dispose()` releases it.
    private readonly RhiSharedResourceCache _sharedResources;

    /// <summary>
    /// Single id source for every resource kind, so a texture and a buffer never share an id; it
    /// starts at 1 so that id 0 can mean "never created".
    /// </summary>
    private ulong _nextId = 1;
    /// <summary>
    /// Set once by Dispose; EnsureNotDisposed and CancelReadback read it.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// A key here is what makes a texture count as live; the other texture maps are filled and
    /// cleared alongside it.
    /// </summary>
    private readonly Dictionary<ulong, (int Width, int Height)> _textureSizes = new();
    /// <summary>
    /// Base (slice 0, mip 0) pixel bytes. Only textures created from bytes or uploaded at least
    /// once have an entry, and ReadbackTexture2D needs one.
    /// </summary>
    private readonly Dictionary<ulong, byte[]> _textureReadPixels = new();
    /// <summary>
    /// False blocks UploadTexture2D; CreateTexture2D and back buffers store true, while
    /// CreateTexture2DFromBytes stores its dynamic argument.
    /// </summary>
    private readonly Dictionary<ulong, bool> _textureReadDynamic = new();
    private readonly Dictionary<ulong, RALBENOR.Rendering.Rhi.TextureFormat> _textureReadFormats = new();
    /// <summary>
    /// Mip count and array size per texture, recorded only by CreateTexture2D; upload bounds checks
    /// fall back to one mip and one slice when a texture has no entry.
    /// </summary>
    private readonly Dictionary<ulong, (int mips, int slices)> _textureSubresourceLayout = new();
    /// <summary>
    /// Bytes for every subresource other than slice 0 mip 0, keyed by texture id, slice and mip.
    /// </summary>
    private readonly Dictionary<(ulong id, int slice, int mip), byte[]> _textureSubresourcePixels = new();
    private readonly HashSet<ulong> _bufferReadAlive = new();
    /// <summary>
    /// Capacity of buffers made by CreateStorageBuffer; storage-buffer uploads and readbacks reject
    /// any buffer without an entry here, including plain CreateBuffer buffers.
    /// </summary>
    private readonly Dictionary<ulong, int> _storageBufferReadSize = new();
    /// <summary>
    /// Backing arrays are allocated lazily on the first upload, at full capacity.
    /// </summary>
    private readonly Dictionary<ulong, byte[]> _storageBufferReadPixels = new();
    private readonly HashSet<ulong> _shaderReadAlive = new();
    private readonly HashSet<ulong> _pipelineReadAlive = new();
    private readonly HashSet<ulong> _computePipelineReadAlive = new();
    private readonly HashSet<ulong> _samplerReadAlive = new();
    private readonly HashSet<ulong> _swapChainReadAlive = new();
    /// <summary>
    /// Current value per fence; the key also marks the fence as live.
    /// </summary>
    private readonly Dictionary<ulong, ulong> _fenceReadValues = new();
    /// <summary>
    /// Maps each swap chain id to the id of the texture made as its back buffer.
    /// </summary>
    private readonly Dictionary<ulong, ulong> _swapChainBackBufferIds = new();
    private readonly RhiStats _stats = new();
    /// <summary>
    /// Ticket ids come from their own counter, separate from resource ids, and also start at 1 so
    /// ticket id 0 stays reserved.
    /// </summary>
    private ulong _nextReadbackId = 1;
    private readonly Dictionary<ulong, ReadbackRecord> _readbackTickets = new();
    /// <summary>
    /// Stays default (invalid) until GetBuiltInBlitPipeline first creates it, and is then returned
    /// on every later call.
    /// </summary>
    private PipelineHandle _nullBlitPipeline;

    /// <summary>
    /// One in-flight readback. IsTexture decides whether Texture or Buffer is read when the ticket
    /// completes, and ByteCount is fixed when the ticket is issued.
    /// </summary>
    private struct ReadbackRecord {
        public bool IsTexture;
        public TextureHandle Texture;
        public BufferHandle Buffer;
        public int ByteCount;
        /// <summary>`_gpuFrame` at issue time. The ticket matures once `_gpuFrame - SubmittedFrame >= ReadbackLatencyFrames`.</summary>
        public long SubmittedFrame;
    }

    /// <summary>Mock GPU frame counter. Bumped by <see cref="AdvanceGpuFrame"/> to simulate
    /// one full submit/present cycle.</summary>
    private long _gpuFrame;
    /// <summary>
    /// Defaults to 0, so a new ticket matures on the first TryCompleteReadback without any
    /// AdvanceGpuFrame call.
    /// </summary>
    private int _readbackLatencyFrames;

    public RhiStats Stats => this._stats;

    public RhiBackendKind BackendKind => RhiBackendKind.Null;

    public bool Supports3DPipelineState => true;

    public bool SupportsTextureArrays => this._supportsTextureArrays;

    public RhiSharedResourceCache SharedResources => this._sharedResources;

    /// <summary>
    /// With the defaults, back buffers are 1x1, constants capture is off and texture arrays are
    /// reported as supported.
    /// </summary>
    public NullRhi(
        int backBufferWidth = 1,
        int backBufferHeight = 1,
        bool captureConstants = false,
        bool supportsTextureArrays = true) {
        this._backBufferWidth = backBufferWidth;
        this._backBufferHeight = backBufferHeight;
        this._captureConstants = captureConstants;
        this._supportsTextureArrays = supportsTextureArrays;
        // The cache receives this device; Dispose releases it through SharedResources.ReleaseAll.
        this._sharedResources = new RhiSharedResourceCache(this);
    }

    /// <summary>
    /// Records size, layout, format and dynamic=true, but stores no pixel bytes, so
    /// ReadbackTexture2D on the new handle throws until UploadTexture2D has written the base
    /// subresource.
    /// </summary>
    public TextureHandle CreateTexture2D(in TextureDesc desc) {
        lock (_gate) {
            EnsureNotDisposed();
            TextureUtils.ValidateTextureDesc(in desc, nameof(CreateTexture2D));
            // Array textures are refused only after the shared descriptor validation has passed,
            // and only when the device was built without array support.
            if (desc.ArraySize > 1 && !_supportsTextureArrays) {
                throw new NotSupportedException(
                    "NullRhi.CreateTexture2D with ArraySize>1 requires SupportsTextureArrays=true.");
            }
            ulong id = NextId();
            _textureSizes[id] = (desc.Width, desc.Height);
            // The layout decides which slice and mip indices uploads accept, and which keys
            // Destroy clears from the subresource map.
            _textureSubresourceLayout[id] = (TextureUtils.ClampedMipLevels(in desc), desc.ArraySize);
            _textureReadDynamic[id] = true;
            _textureReadFormats[id] = desc.Format;
            _stats.TextureCreates++;
            return new TextureHandle(id);
        }
    }

    /// <summary>
    /// Makes three independent textures from the same descriptor. Each CreateTexture2D call takes
    /// the lock on its own, so a throw on the second or third call leaves the earlier ones created.
    /// </summary>
    public TextureHandle[] CreateRenderTargetTriplet(in TextureDesc desc) {
        TextureHandle[] textures = new TextureHandle[3];
        textures[0] = this.CreateTexture2D(desc);
        textures[1] = this.CreateTexture2D(desc);
        textures[2] = this.CreateTexture2D(desc);
        return textures;
    }

    /// <summary>
    /// The pixel length is stored as given and not compared with width*height*bytes-per-pixel here;
    /// a mismatch shows up as an exception when ReadbackTexture2D copies into a destination sized
    /// from the dimensions.
    /// </summary>
    public TextureHandle CreateTexture2DFromBytes(
        int width, int height, TextureFormat format,
        ReadOnlySpan<byte> pixels, SamplerDesc? samplerHint = null, bool dynamic = false) {
        if (width <= 0 || height <= 0) {
            throw new InvalidOperationException(
                $"CreateTexture2DFromBytes: dimensions {width}x{height} must be positive.");
        }
        if (pixels.IsEmpty) {
            throw new InvalidOperationException(
                "CreateTexture2DFromBytes: pixels span is empty.");
        }
        // Copied before taking the lock, so the caller's span may be reused as soon as this
        // returns.
        byte[] copy = pixels.ToArray();
        lock (_gate) {
            EnsureNotDisposed();
            ulong id = NextId();
            _textureSizes[id] = (width, height);
            _textureReadPixels[id] = copy;
            // With the default dynamic=false, later UploadTexture2D calls on this handle throw.
            _textureReadDynamic[id] = dynamic;
            _textureReadFormats[id] = format;
            _stats.TextureCreates++;
            return new TextureHandle(id);
        }
    }

    /// <summary>
    /// Diagnostic accessor used by headless tests to recover the bytes that were last handed to
    /// <see cref="CreateTexture2DFromBytes"/> or <see cref="UploadTexture2D"/> for a given handle.
    /// Returns null if the handle isn't known to this Null device — production callers should
    /// prefer <see cref="ReadbackTexture2D"/> instead, which mimics the device round-trip semantic.
    /// </summary>
    public byte[] GetTexturePixelsForTests(TextureHandle handle) {
        // Returns the stored array itself, not a copy. A later upload of the same length
        // overwrites it in place, so a test that keeps this reference sees the new bytes.
        lock (_gate) {
            return _textureReadPixels.TryGetValue(handle.Id, out byte[] pixels) ? pixels : null;
        }
    }

    /// <summary>
    /// No disposed check; after Dispose this returns false because the size map has been cleared.
    /// </summary>
    public bool IsTextureLive(TextureHandle handle) {
        if (!handle.IsValid) return false;
        lock (_gate) {
            return _textureSizes.ContainsKey(handle.Id);
        }
    }

    /// <summary>
    /// The descriptor is ignored. The buffer is only tracked as alive, so storage-buffer upload and
    /// readback reject it.
    /// </summary>
    public BufferHandle CreateBuffer(in BufferDesc desc) {
        lock (_gate) {
            EnsureNotDisposed();
            ulong id = NextId();
            _bufferReadAlive.Add(id);
            _stats.BufferCreates++;
            return new BufferHandle(id);
        }
    }

    public BufferHandle CreateStorageBuffer(int sizeBytes, StorageBufferUsage usage) {
        if (sizeBytes <= 0) {
            throw new InvalidOperationException(
                $"Storage buffer size must be positive (got {sizeBytes} bytes).");
        }
        lock (_gate) {
            EnsureNotDisposed();
            ulong id = NextId();
            _bufferReadAlive.Add(id);
            _storageBufferReadSize[id] = sizeBytes;
            _stats.BufferCreates++;
            return new BufferHandle(id);
        }
    }

    /// <summary>
    /// Writes into the prefix of a capacity-sized backing array. For a 64-byte buffer, uploading 16
    /// bytes and then reading 64 back returns the new 16 bytes followed by whatever was already in
    /// bytes 16 to 63, zero if nothing was.
    /// </summary>
    public void UploadStorageBuffer(BufferHandle dst, ReadOnlySpan<byte> data) {
        if (dst.Id == 0)
            throw new ArgumentException("UploadStorageBuffer: destination handle is invalid.", nameof(dst));
        lock (_gate) {
            EnsureNotDisposed();
            if (!_storageBufferReadSize.TryGetValue(dst.Id, out int capacity))
                throw new ArgumentException(
                    $"UploadStorageBuffer: handle {dst.Id} was not created as a storage buffer.",
                    nameof(dst));
            // The length must be non-zero, within capacity and a multiple of 4: 20 passes (20 & 3
            // = 0), 18 fails (18 & 3 = 2).
            if (data.IsEmpty || data.Length > capacity || (data.Length & 3) != 0)
                throw new ArgumentOutOfRangeException(
                    nameof(data),
                    $"Upload data length {data.Length} is outside the storage buffer or not 16-byte aligned (capacity {capacity} bytes).");
            if (!_storageBufferReadPixels.TryGetValue(dst.Id, out byte[] backing)) {
                backing = new byte[capacity];
                _storageBufferReadPixels[dst.Id] = backing;
            }
            data.CopyTo(backing);
            _stats.StorageBufferUploads++;
            _stats.LastStorageBufferUploadId = dst.Id;
            _stats.LastStorageBufferUploadBytes = data.Length;
        }
    }

    /// <summary>
    /// Bytecode and stage are ignored; only the id and the create counter are recorded.
    /// </summary>
    public ShaderHandle CreateShader(ShaderStage stage, ReadOnlySpan<byte> bytecode) {
        lock (_gate) {
            EnsureNotDisposed();
            ulong id = NextId();
            _shaderReadAlive.Add(id);
            _stats.ShaderCreates++;
            return new ShaderHandle(id);
        }
    }

    public PipelineHandle CreatePipeline(in PipelineDesc desc) {
        lock (_gate) {
            EnsureNotDisposed();
            ulong id = NextId();
            _pipelineReadAlive.Add(id);
            _stats.PipelineCreates++;
            return new PipelineHandle(id);
        }
    }

    public int MaxSampleCount(TextureFormat format) {
        // Null backend: no MSAA support. Always report 1.
        return 1;
    }

    /// <summary>
    /// Both handles must be live textures; sample counts and formats are not compared.
    /// </summary>
    public void ResolveTexture(TextureHandle multisampledSource, TextureHandle singleSampledDestination) {
        // Null backend: no actual sample conversion; only unknown handles are rejected.
        lock (_gate) {
            EnsureNotDisposed();
            if (!_textureSizes.ContainsKey(multisampledSource.Id) ||
                !_textureSizes.ContainsKey(singleSampledDestination.Id)) {
                throw new InvalidOperationException(
                    $"ResolveTexture called with unknown handle (source {multisampledSource.Id}, destination {singleSampledDestination.Id}).");
            }
        }
    }

    public ComputePipelineHandle CreateComputePipeline(in ComputePipelineDesc desc) {
        lock (_gate) {
            EnsureNotDisposed();
            ulong id = NextId();
            _computePipelineReadAlive.Add(id);
            _stats.ComputePipelineCreates++;
            return new ComputePipelineHandle(id);
        }
    }

    public SamplerHandle CreateSampler(in SamplerDesc desc) {
        lock (_gate) {
            EnsureNotDisposed();
            ulong id = NextId();
            _samplerReadAlive.Add(id);
            _stats.SamplerCreates++;
            return new SamplerHandle(id);
        }
    }

    /// <summary>
    /// Uses two ids: one for the chain and one for its back-buffer texture. That texture is dynamic
    /// and has a format, but has no layout and no pixels, so it can be uploaded to, yet reading it
    /// back throws until something is uploaded.
    /// </summary>
    public SwapChainHandle CreateSwapChain(in SwapChainDesc desc) {
        lock (_gate) {
            EnsureNotDisposed();
            ulong id = NextId();
            _swapChainReadAlive.Add(id);
            _stats.SwapChainCreates++;
            ulong backBufferId = NextId();
            _textureSizes[backBufferId] = (this._backBufferWidth, this._backBufferHeight);
            _textureReadDynamic[backBufferId] = true;
            _textureReadFormats[backBufferId] = desc.Format;
            _swapChainBackBufferIds[id] = backBufferId;
            return new SwapChainHandle(id);
        }
    }

    public FenceHandle CreateFence() {
        lock (_gate) {
            EnsureNotDisposed();
            ulong id = NextId();
            // New fences start at 0. Add cannot hit a duplicate key because ids are never reused.
            _fenceReadValues.Add(id, 0);
            _stats.FenceCreates++;
            return new FenceHandle(id);
        }
    }

    /// <summary>
    /// Unknown, already destroyed or id-0 handles are ignored without touching the stats, so a
    /// double destroy counts once.
    /// </summary>
    public void Destroy(TextureHandle h) {
        if (h.Id == 0) return;
        lock (_gate) {
            if (_textureSizes.Remove(h.Id)) {
                // Only textures made by CreateTexture2D have a layout, so only they go through
                // this loop; for example 3 mips and 2 slices removes up to 6 subresource keys.
                if (_textureSubresourceLayout.Remove(h.Id, out (int mips, int slices) layout)) {
                    for (int slice = 0; slice < layout.slices; slice++) {
                        for (int mip = 0; mip < layout.mips; mip++) {
                            _textureSubresourcePixels.Remove((h.Id, slice, mip));
                        }
                    }
                }
                _textureReadPixels.Remove(h.Id);
                _textureReadDynamic.Remove(h.Id);
                _textureReadFormats.Remove(h.Id);
                _stats.TextureDestroys++;
            }
        }
    }

    public void Destroy(BufferHandle h) {
        if (h.Id == 0) return;
        lock (_gate) {
            if (_bufferReadAlive.Remove(h.Id)) {
                _storageBufferReadSize.Remove(h.Id);
                _storageBufferReadPixels.Remove(h.Id);
                _stats.BufferDestroys++;
            }
        }
    }

    public void Destroy(ShaderHandle h) {
        // All four destroy overloads that share DestroyTracked skip id 0, ignore unknown ids and
        // count one destroy per removed id.
        DestroyTracked(_shaderReadAlive, h.Id, ref _stats.ShaderDestroys);
    }

    public void Destroy(PipelineHandle h) {
        DestroyTracked(_pipelineReadAlive, h.Id, ref _stats.PipelineDestroys);
    }

    public void Destroy(ComputePipelineHandle h) {
        DestroyTracked(_computePipelineReadAlive, h.Id, ref _stats.ComputePipelineDestroys);
    }

    public void Destroy(SamplerHandle h) {
        DestroyTracked(_samplerReadAlive, h.Id, ref _stats.SamplerDestroys);
    }

    public void Destroy(SwapChainHandle h) {
        if (h.Id == 0) return;
        lock (_gate) {
            if (_swapChainReadAlive.Remove(h.Id)) {
                _stats.SwapChainDestroys++;
                // The back-buffer texture goes with its swap chain. It is not counted as a texture
                // destroy, matching CreateSwapChain, which did not count it as a texture create.
                if (_swapChainBackBufferIds.Remove(h.Id, out ulong backBufferId)) {
                    _textureSizes.Remove(backBufferId);
                    _textureReadDynamic.Remove(backBufferId);
                    _textureReadFormats.Remove(backBufferId);
                }
            }
        }
    }

    public void Destroy(FenceHandle h) {
        if (h.Id == 0) return;
        lock (_gate) {
            if (_fenceReadValues.Remove(h.Id)) {
                _stats.FenceDestroys++;
            }
        }
    }

    /// <summary>
    /// The counter is passed by reference to a field on the stats object, so the increment happens
    /// under the same lock as the set removal.
    /// </summary>
    private void DestroyTracked(HashSet<ulong> aliveSet, ulong id, ref long counter) {
        if (id == 0) return;
        lock (_gate) {
            if (aliveSet.Remove(id)) {
                counter++;
            }
        }
    }

    /// <summary>
    /// The descriptor is ignored. Only the pass counter is updated under the lock; the encoder is
    /// built outside it and receives this device and the constants-capture setting.
    /// </summary>
    public ICommandEncoder BeginRenderPass(in RenderPassDesc desc) {
        lock (_gate) {
            EnsureNotDisposed();
            _stats.RenderPasses++;
        }
        return new NullRhiEncoder(this, isCompute: false, captureConstants: _captureConstants);
    }

    /// <summary>
    /// Most-recently-created Null compute <see cref="ICommandEncoder"/>. Diagnostic only;
    /// each new compute pass replaces it.
    /// </summary>
    public NullRhiEncoder? LastComputeEncoder { get; private set; }

    public ICommandEncoder BeginComputePass() {
        lock (_gate) {
            EnsureNotDisposed();
            _stats.ComputePasses++;
        }
        var encoder = new NullRhiEncoder(this, isCompute: true, captureConstants: _captureConstants);
        // Assigned outside the lock, so with concurrent compute passes the last assignment wins.
        LastComputeEncoder = encoder;
        return encoder;
    }

    /// <summary>
    /// Returns the same texture id for a given chain on every call until that chain is destroyed.
    /// </summary>
    public TextureHandle GetBackBuffer(SwapChainHandle swapChain) {
        lock (_gate) {
            EnsureNotDisposed();
            if (!_swapChainBackBufferIds.TryGetValue(swapChain.Id, out ulong backBufferId)) {
                throw new InvalidOperationException(
                    $"Unknown swap chain handle {swapChain.Id}.");
            }
            return new TextureHandle(backBufferId);
        }
    }

    public IntPtr GetNativeDeviceHandle() {
        // No native device exists, so callers always get a null pointer.
        return IntPtr.Zero;
    }

    public (int Width, int Height) GetTexture2DSize(TextureHandle handle) {
        if (handle.Id == 0) {
            throw new InvalidOperationException("GetTexture2DSize with handle id 0 (never created) is not allowed.");
        }
        lock (_gate) {
            EnsureNotDisposed();
            if (_textureSizes.TryGetValue(handle.Id, out (int Width, int Height) size)) {
                return (size.Width, size.Height);
            }
        }
        throw new InvalidOperationException(
            $"GetTexture2DSize: handle id {handle.Id} is not a live texture tracked by this RHI instance.");
    }

    /// <summary>
    /// Only counts presents; it does not advance the mock GPU frame, which only AdvanceGpuFrame
    /// does.
    /// </summary>
    public void Present(SwapChainHandle sc, PresentMode mode) {
        lock (_gate) {
            EnsureNotDisposed();
            _stats.Presents++;
        }
    }

    /// <summary>
    /// Does nothing beyond throwing once the device is disposed.
    /// </summary>
    public void BeginFrame() {
        lock (_gate) {
            EnsureNotDisposed();
        }
    }

    public void FlushCommandQueue() {
        lock (_gate) {
            EnsureNotDisposed();
            _stats.FlushCommandQueueCalls++;
        }
    }

    public void SignalFence(FenceHandle fence, ulong value) {
        lock (_gate) {
            // The current value is passed as null for an unknown fence, and whatever
            // RangeChecks.EnsureAtLeast returns becomes the stored value. For an unknown id that
            // also adds an entry.
            _fenceReadValues[fence.Id] = RangeChecks.EnsureAtLeast("SignalFence", fence.Id, TryGetFenceValueInternal(fence), value);
        }
    }

    public bool WaitFence(FenceHandle fence, ulong value, TimeSpan timeout) {
        lock (_gate) {
            // Never blocks: if the range check does not throw, the wait reports success at once,
            // and the timeout is only passed on to that check.
            RangeChecks.EnsureAtMost("WaitFence", fence.Id, TryGetFenceValueInternal(fence), value, timeout);
        }
        return true;
    }

    /// <summary>
    /// Null separates an untracked fence from one whose value is still 0.
    /// </summary>
    private ulong? TryGetFenceValueInternal(FenceHandle fence) {
        return !_fenceReadValues.TryGetValue(fence.Id, out ulong value)
            ? null
            : value;
    }

    /// <summary>
    /// The destination must match exactly. For a 4x2 R16G16B16A16Float texture that is 4*2*8 = 64
    /// bytes, and only the base-subresource bytes are copied.
    /// </summary>
    public void ReadbackTexture2D(TextureHandle src, Span<byte> destination) {
        if (src.Id == 0) {
            throw new InvalidOperationException("ReadbackTexture2D with handle id 0 (never created) is not allowed.");
        }
        lock (_gate) {
            EnsureNotDisposed();
            if (!_textureSizes.TryGetValue(src.Id, out (int Width, int Height) dims)) {
                throw new InvalidOperationException(
                    $"ReadbackTexture2D: handle {src.Id} is not a live texture tracked by this RHI instance.");
            }
            // Multi-slice textures cannot be read back through this path.
            RejectMultiSliceIfPresent(src.Id, "ReadbackTexture2D");
            if (!_textureReadFormats.TryGetValue(src.Id, out TextureFormat format)) {
                throw new InvalidOperationException(
                    $"ReadbackTexture2D: handle {src.Id} has no recorded format.");
            }
            int expectedSize = dims.Width * dims.Height * GetTexture2DBytesPerPixel(format);
            if (destination.Length != expectedSize) {
                throw new ArgumentException(
                    $"ReadbackTexture2D: destination length {destination.Length} does not match expected {expectedSize} " +
                    $"bytes for {dims.Width}x{dims.Height} {format}.",
                    nameof(destination));
            }
            if (!_textureReadPixels.TryGetValue(src.Id, out byte[] pixels) || pixels == null) {
                throw new InvalidOperationException(
                    $"ReadbackTexture2D: handle {src.Id} has no readable pixel data (was it created empty? " +
                    $"Use CreateTexture2DFromBytes for a readback-capable texture).");
            }
            pixels.AsSpan().CopyTo(destination);
        }
    }

    /// <summary>
    /// Targets slice 0 mip 0 and, unlike the subresource variant, works whatever the array-support
    /// setting is.
    /// </summary>
    public void UploadTexture2D(TextureHandle dst, ReadOnlySpan<byte> pixels) {
        UploadSubresource(dst, 0, 0, pixels, nameof(UploadTexture2D));
    }

    public void UploadTexture2DSubresource(
        TextureHandle texture, int arraySlice, int mipLevel, ReadOnlySpan<byte> pixels) {
        if (!this._supportsTextureArrays) {
            throw new System.NotSupportedException(
                "UploadTexture2DSubresource is only implemented for array-capable backends " +
                "and this Null device was constructed with supportsTextureArrays=false.");
        }
        UploadSubresource(texture, arraySlice, mipLevel, pixels, nameof(UploadTexture2DSubresource));
    }

    /// <summary>
    /// Checks run in order: handle id, live texture, recorded format, dynamic flag, then the
    /// subresource bounds and byte size; this order decides which exception a bad call gets.
    /// </summary>
    private void UploadSubresource(
        TextureHandle dst, int arraySlice, int mipLevel, ReadOnlySpan<byte> pixels, string callerName) {
        if (dst.Id == 0) {
            throw new InvalidOperationException($"{callerName} with handle id 0 (never created) is not allowed.");
        }
        lock (_gate) {
            EnsureNotDisposed();
            if (!_textureSizes.TryGetValue(dst.Id, out (int Width, int Height) size)) {
                throw new InvalidOperationException(
                    $"{callerName}: handle {dst.Id} is not a live texture tracked by this RHI instance.");
            }
            if (!_textureReadFormats.TryGetValue(dst.Id, out TextureFormat format)) {
                throw new InvalidOperationException(
                    $"{callerName}: handle {dst.Id} has no recorded format.");
            }
            if (!_textureReadDynamic.TryGetValue(dst.Id, out bool dynamic) || !dynamic) {
                throw new InvalidOperationException(
                    $"{callerName}: handle {dst.Id} was not created as dynamic; only dynamic textures can be uploaded.");
            }
            // Bounds-check the requested subresource against the recorded layout so a bad call
            // surfaces here instead of silently scribbling. Textures without a recorded layout
            // are treated as {1, 1}.
            (int mips, int slices) layout = _textureSubresourceLayout.TryGetValue(
                dst.Id, out (int mips, int slices) l) ? l : (1, 1);
            TextureUtils.ValidateDataSize(
                size.Width, size.Height, layout.mips, layout.slices,
                GetTexture2DBytesPerPixel(format),
                arraySlice, mipLevel, pixels.Length, callerName);
            // Counted only after validation passes, so rejected uploads do not change the upload
            // stats.
            _stats.TextureUploads++;
            if (arraySlice != 0 || mipLevel != 0) {
                // Track non-base subresources separately so the base `_textureReadPixels`
                // bytes remain byte-identical to the original blob for legacy readers.
                _textureSubresourcePixels[(dst.Id, arraySlice, mipLevel)] = pixels.ToArray();
                return;
            }
            // Reuse the cached array when its size already matches to avoid an allocation per call.
            if (!_textureReadPixels.TryGetValue(dst.Id, out byte[] cached) ||
                cached == null || cached.Length != pixels.Length) {
                cached = new byte[pixels.Length];
                _textureReadPixels[dst.Id] = cached;
            }
            // The span length equals the array length here, so the whole base entry is
            // overwritten.
            pixels.CopyTo(cached);
        }
    }

    /// <summary>
    /// Diagnostic accessor for the bytes captured at a specific mip/array subresource.
    /// Returns the base-subresource bytes for `arraySlice=0, mipLevel=0`; returns any
    /// subresource-specific upload otherwise. Never null for a live handle whose
    /// requested subresource has been uploaded.
    /// </summary>
    public byte[] GetSubresourcePixelsForTests(TextureHandle handle, int arraySlice, int mipLevel) {
        // Returns stored arrays, not copies, and no disposed check is made, so after Dispose every
        // lookup returns null.
        lock (_gate) {
            if (arraySlice == 0 && mipLevel == 0) {
                return _textureReadPixels.TryGetValue(handle.Id, out byte[] basePixels) ? basePixels : null;
            }
            return _textureSubresourcePixels.TryGetValue((handle.Id, arraySlice, mipLevel), out byte[] pixels)
                ? pixels : null;
        }
    }

    /// <summary>
    /// Textures with more than one slice are refused because whole-texture readback only knows the
    /// base bytes.
    /// </summary>
    private void RejectMultiSliceIfPresent(ulong id, string callerName) {
        if (!_textureSubresourceLayout.TryGetValue(id, out (int mips, int slices) layout)) {
            return;
        }
        if (layout.slices > 1) {
            throw TextureUtils.UnsupportedFormat(callerName, id, layout.slices);
        }
    }

    /// <summary>
    /// Sizes used for readback and upload validation: 4 bytes for the 8-bit RGBA/BGRA and packed
    /// float formats, 8 for half-float RGBA, 16 for full-float RGBA. Any other format throws, which
    /// also blocks uploads and readbacks of such textures.
    /// </summary>
    private static int GetTexture2DBytesPerPixel(TextureFormat format) {
        switch (format) {
            case TextureFormat.Rgba8Unorm:
            case TextureFormat.Rgba8UnormSrgb:
            case TextureFormat.Bgra8Unorm:
                return 4;
            case TextureFormat.R11G11B10Float:
                return 4;
            case TextureFormat.R32G32B32A32Float:
                return 16;
            case TextureFormat.R16G16B16A16Float:
                return 8;
            default:
                throw new InvalidOperationException(
                    $"Unsupported texture format for Null readback: {format}");
        }
    }

    /// <summary>
    /// The destination may be shorter than capacity, in which case only that prefix is copied;
    /// ticket-based completion passes exactly the byte count chosen when the ticket was issued.
    /// </summary>
    public void ReadbackStorageBuffer(BufferHandle buffer, Span<byte> destination) {
        if (buffer.Id == 0) {
            throw new InvalidOperationException(
                "ReadbackStorageBuffer with handle id 0 (never created) is not allowed.");
        }
        lock (_gate) {
            EnsureNotDisposed();
            if (!_storageBufferReadSize.TryGetValue(buffer.Id, out int capacity)) {
                throw new InvalidOperationException(
                    $"ReadbackStorageBuffer: handle {buffer.Id} is not a live buffer tracked by this RHI instance.");
            }
            if (destination.Length > capacity) {
                throw new InvalidOperationException(
                    $"ReadbackStorageBuffer: requested {destination.Length} bytes but buffer only holds {capacity} bytes.");
            }
            // A storage buffer that never received an `UploadStorageBuffer` reads back as zeros.
            if (!_storageBufferReadPixels.TryGetValue(buffer.Id, out byte[] backing)) {
                destination.Clear();
                return;
            }
            System.Span<byte> source = backing.AsSpan(0, destination.Length);
            source.CopyTo(destination);
        }
    }

    /// <summary>Test-only: how many GPU frames to keep a readback ticket in flight before maturing.</summary>
    public int ReadbackLatencyFrames {
        get => _readbackLatencyFrames;
        set => _readbackLatencyFrames = value;
    }

    /// <summary>Test-only: advance the mock GPU frame counter by one.</summary>
    public void AdvanceGpuFrame() {
        lock (_gate) _gpuFrame++;
    }

    /// <summary>
    /// Only the texture's existence, slice count and format are checked here; missing pixel bytes
    /// are found only when the ticket completes. The byte count is fixed now from the current
    /// dimensions and format.
    /// </summary>
    public ReadbackTicket BeginReadbackTexture2D(TextureHandle src) {
        if (src.Id == 0) {
            throw new InvalidOperationException("BeginReadbackTexture2D with handle id 0 (never created) is not allowed.");
        }
        ulong ticketId;
        lock (_gate) {
            EnsureNotDisposed();
            if (!_textureSizes.TryGetValue(src.Id, out (int Width, int Height) dims)) {
                throw new InvalidOperationException(
                    $"BeginReadbackTexture2D: handle {src.Id} is not a live texture tracked by this RHI instance.");
            }
            RejectMultiSliceIfPresent(src.Id, "BeginReadbackTexture2D");
            if (!_textureReadFormats.TryGetValue(src.Id, out TextureFormat format)) {
                throw new InvalidOperationException(
                    $"BeginReadbackTexture2D: handle {src.Id} has no recorded format.");
            }
            int byteCount = dims.Width * dims.Height * GetTexture2DBytesPerPixel(format);
            ticketId = _nextReadbackId++;
            _readbackTickets[ticketId] = new ReadbackRecord {
                IsTexture = true,
                Texture = src,
                ByteCount = byteCount,
                SubmittedFrame = _gpuFrame,
            };
        }
        return new ReadbackTicket(ticketId);
    }

    /// <summary>
    /// The byte count must be between 1 and the buffer's capacity; it becomes the exact destination
    /// length TryCompleteReadback will require.
    /// </summary>
    public ReadbackTicket BeginReadbackStorageBuffer(BufferHandle buffer, int byteCount) {
        if (buffer.Id == 0) {
            throw new InvalidOperationException("BeginReadbackStorageBuffer with handle id 0 (never created) is not allowed.");
        }
        if (byteCount <= 0) {
            throw new ArgumentOutOfRangeException(nameof(byteCount), "Byte count must be positive");
        }
        ulong ticketId;
        lock (_gate) {
            EnsureNotDisposed();
            if (!_storageBufferReadSize.TryGetValue(buffer.Id, out int capacity)) {
                throw new InvalidOperationException(
                    $"BeginReadbackStorageBuffer: handle {buffer.Id} is not a live buffer tracked by this RHI instance.");
            }
            if (byteCount > capacity) {
                throw new ArgumentOutOfRangeException(nameof(byteCount),
                    $"BeginReadbackStorageBuffer: requested {byteCount} bytes but buffer only holds {capacity} bytes.");
            }
            ticketId = _nextReadbackId++;
            _readbackTickets[ticketId] = new ReadbackRecord {
                IsTexture = false,
                Buffer = buffer,
                ByteCount = byteCount,
                SubmittedFrame = _gpuFrame,
            };
        }
        return new ReadbackTicket(ticketId);
    }

    /// <summary>
    /// Returns false while immature. With latency 2 and a ticket issued at frame 5, a call at frame
    /// 6 sees 6-5 = 1 &lt; 2 and returns false, and at frame 7 it sees 2, so it completes. A false
    /// return keeps the ticket, so callers retry with the same ticket.
    /// </summary>
    public bool TryCompleteReadback(ReadbackTicket ticket, Span<byte> destination) {
        if (ticket.Id == 0) {
            throw new InvalidOperationException("TryCompleteReadback with ticket id 0 (never created) is not allowed.");
        }

        ReadbackRecord pendingTicket;
        lock (_gate) {
            EnsureNotDisposed();
            if (!_readbackTickets.TryGetValue(ticket.Id, out pendingTicket)) {
                throw new InvalidOperationException(
                    $"TryCompleteReadback: ticket id {ticket.Id} is not a live in-flight readback tracked by this RHI instance.");
            }
            if (destination.Length != pendingTicket.ByteCount) {
                throw new ArgumentException(
                    $"TryCompleteReadback: destination length {destination.Length} does not match the buffer allocated for this ticket ({pendingTicket.ByteCount} bytes).",
                    nameof(destination));
            }
            if (_gpuFrame - pendingTicket.SubmittedFrame < ReadbackLatencyFrames) {
                return false;
            }
            // Removed before the copy, so a matured ticket completes at most once and a second
            // call with it throws.
            _readbackTickets.Remove(ticket.Id);
        }

        // The copy goes through the public readback methods outside the lock; they take the lock
        // again and repeat their own liveness and size checks against the resource's state at this
        // point.
        if (pendingTicket.IsTexture) {
            ReadbackTexture2D(pendingTicket.Texture, destination);
        } else {
            ReadbackStorageBuffer(pendingTicket.Buffer, destination);
        }
        return true;
    }

    /// <summary>
    /// Id 0, unknown tickets and calls after Dispose are all ignored without throwing.
    /// </summary>
    public void CancelReadback(ReadbackTicket ticket) {
        if (ticket.Id == 0) {
            return;
        }
        lock (_gate) {
            if (_disposed) {
                return;
            }
            _readbackTickets.Remove(ticket.Id);
        }
    }

    /// <summary>
    /// Gives internal callers the same lock that guards this device's maps and stats.
    /// </summary>
    internal object LockObject => _gate;

    /// <summary>
    /// These counters share the stats object with the create and destroy paths, so they are updated
    /// under the same lock.
    /// </summary>
    internal void RecordDraw() {
        lock (_gate) _stats.DrawCalls++;
    }

    internal void RecordDrawIndexed() {
        lock (_gate) _stats.DrawIndexedCalls++;
    }

    internal void RecordDispatch() {
        lock (_gate) _stats.DispatchCalls++;
    }

    /// <summary>
    /// Does no locking of its own, so every caller already holds the lock; this keeps ids unique
    /// across threads.
    /// </summary>
    private ulong NextId() {
        ulong id = _nextId;
        _nextId++;
        return id;
    }

    // --- Shared preview textures ---
    // A single preview texture is backed by an ordinary Null texture; pools are not supported.
    public SharedPreviewTexture CreateSharedPreviewTexture(int width, int height, TextureFormat format) {
        // Goes through CreateTexture2D, so the preview texture gets the same validation,
        // bookkeeping and create count as any other texture, and has no pixel bytes until
        // uploaded.
        var desc = new TextureDesc(width, height, format, TextureUsage.Sampled | TextureUsage.RenderTarget, 1, 1, 1);
        TextureHandle handle = CreateTexture2D(in desc);
        return new SharedPreviewTexture {
            Handle = handle,
            Width = width,
            Height = height,
            NativeImageHandle = IntPtr.Zero,
            ImageHandleType = "Null",
            SyncKind = SharedPreviewSyncKind.None,
            Format = format,
        };
    }

    /// <summary>
    /// An invalid preview texture is ignored; otherwise only its texture handle is destroyed.
    /// </summary>
    public void DestroySharedPreviewTexture(in SharedPreviewTexture tex) {
        if (!tex.IsValid) {
            return;
        }
        Destroy(tex.Handle);
    }

    /// <summary>
    /// No native handle exists, so there is nothing to release.
    /// </summary>
    public void ReleaseSharedPreviewHandle(in SharedPreviewTexture tex, nint handle) {
    }

    /// <summary>
    /// Always throws; callers on this device have to use a single preview texture instead of a
    /// pool.
    /// </summary>
    public SharedPreviewTexture[] CreateSharedPreviewPool(int width, int height, TextureFormat format) {
        throw new NotSupportedException(
            "Null backend has no real GPU textures to slice; pool staging is DX-only. " +
            "For the Null backend, hand the single interchange-slice texture directly to " +
            "IIconRenderer (it clears it, then the backend's own sink copies it onto the chosen DEVICE).");
    }

    public void DestroySharedPreviewPool(SharedPreviewTexture[] pool) {
        throw new NotSupportedException("See CreateSharedPreviewPool — DX-only path.");
    }
    // TryBeginSharedWrite / EndSharedWrite / TryReclaimSharedSlot: no-ops — nothing to sync.
    public bool TryBeginSharedWrite(in SharedPreviewTexture tex, uint timeoutMs) => tex.IsValid;
    public void EndSharedWrite(in SharedPreviewTexture tex) { }
    public bool TryReclaimSharedSlot(in SharedPreviewTexture tex, uint timeoutMs) => tex.IsValid;

    // --- Built-in blit helper (Null backend: trivial no-op pipeline) ---
    public PipelineHandle GetBuiltInBlitPipeline(TextureFormat colorFormat) {
        lock (_gate) {
            if (_nullBlitPipeline.IsValid) {
                return _nullBlitPipeline;
            }
            EnsureNotDisposed();
            ulong id = NextId();
            _pipelineReadAlive.Add(id);
            _nullBlitPipeline = new PipelineHandle(id);
            return _nullBlitPipeline;
        }
    }

    /// <summary>
    /// These built-in variants all return default handles, which callers will see as invalid.
    /// </summary>
    public (PipelineHandle Pipeline, SamplerHandle Sampler) GetBuiltInScaledBlitPipeline(TextureFormat colorFormat) =>
        (default, default);

    public (PipelineHandle Pipeline, SamplerHandle Sampler) GetBuiltInAdditiveScaledBlitPipeline(TextureFormat colorFormat) =>
        (default, default);

    public (PipelineHandle Pipeline, SamplerHandle Sampler) GetBuiltInLerpBlitPipeline(TextureFormat colorFormat) =>
        (default, default);

    public (PipelineHandle Pipeline, SamplerHandle Sampler) GetBuiltInNv12ToRgba16FloatPipeline(TextureFormat colorFormat) =>
        (default, default);

    public (PipelineHandle Pipeline, SamplerHandle Sampler) GetBuiltInNv12ArrayToRgba16FloatPipeline(TextureFormat colorFormat) =>
        (default, default);

    /// <summary>
    /// Safe to call multiple times. Releases all resources and marks the RHI disposed;
    /// subsequent Create* calls throw ObjectDisposedException.
    /// </summary>
    public void Dispose() {
        // Releases the shared resources owned by this device; runs before the `_disposed`
        // check below.
        SharedResources.ReleaseAll();

        lock (_gate) {
            if (_disposed) {
                return;
            }
            _disposed = true;

            // Back buffers are subtracted because each still-alive swap chain owns one and is
            // counted once itself. For example, two textures plus one back buffer, one buffer and
            // one swap chain gives (3 - 1) + 1 + 1 = 4.
            int backBufferCount = _swapChainBackBufferIds.Count;
            _stats.LeakedResourcesOnDispose =
                (_textureSizes.Count - backBufferCount);
            _stats.LeakedResourcesOnDispose += _bufferReadAlive.Count;
            _stats.LeakedResourcesOnDispose += _shaderReadAlive.Count;
            _stats.LeakedResourcesOnDispose += _pipelineReadAlive.Count;
            _stats.LeakedResourcesOnDispose += _computePipelineReadAlive.Count;
            _stats.LeakedResourcesOnDispose += _samplerReadAlive.Count;
            _stats.LeakedResourcesOnDispose += _swapChainReadAlive.Count;
            _stats.LeakedResourcesOnDispose += _fenceReadValues.Count;

            // Readback tickets are not cleared here, but TryCompleteReadback throws after Dispose
            // and CancelReadback returns early, so they can no longer be used.
            _textureSizes.Clear();
            _textureReadPixels.Clear();
            _textureSubresourceLayout.Clear();
            _textureSubresourcePixels.Clear();
            _textureReadDynamic.Clear();
            _textureReadFormats.Clear();
            _bufferReadAlive.Clear();
            _storageBufferReadSize.Clear();
            _storageBufferReadPixels.Clear();
            _shaderReadAlive.Clear();
            _pipelineReadAlive.Clear();
            _computePipelineReadAlive.Clear();
            _samplerReadAlive.Clear();
            _swapChainReadAlive.Clear();
            _swapChainBackBufferIds.Clear();
            _fenceReadValues.Clear();
        }
    }

    /// <summary>
    /// Called under the lock by the create, upload and readback paths so that a disposed device
    /// fails loudly instead of handing out ids or data.
    /// </summary>
    private void EnsureNotDisposed() {
        if (_disposed) {
            throw new ObjectDisposedException(nameof(NullRhi));
        }
    }
}
