namespace RALBENOR.Rendering.Rhi.Null;

/// <summary>
/// Stand-in for the GPU command encoder of the native renderer, used by <see cref="NullRhi"/>
/// on machines without it: it keeps what a pass binds (pipelines, textures, buffers, the last
/// constants when the device captures them), counts draws and dispatches on the device and
/// refuses commands after <see cref="End"/>. It draws nothing.
/// </summary>
public sealed class NullRhiEncoder : ICommandEncoder
{
    private readonly NullRhi _rhi;
    private readonly bool _captureConstants;
    private readonly Dictionary<int, TextureHandle> _textures = new();
    private readonly Dictionary<int, BufferHandle> _buffers = new();

    internal NullRhiEncoder(NullRhi rhi, bool isCompute, bool captureConstants)
    {
        _rhi = rhi;
        IsCompute = isCompute;
        _captureConstants = captureConstants;
    }

    /// <summary>True if this encoder was created for a compute pass.</summary>
    public bool IsCompute { get; }

    /// <summary>Whether <see cref="End"/> has been called.</summary>
    public bool IsEnded { get; private set; }

    /// <summary>The render or compute pipeline bound last.</summary>
    public ulong PipelineId { get; private set; }

    /// <summary>Textures bound by slot (fragment, compute or plain).</summary>
    public IReadOnlyDictionary<int, TextureHandle> Textures => _textures;

    /// <summary>Buffers bound by slot (plain, storage or vertex storage).</summary>
    public IReadOnlyDictionary<int, BufferHandle> Buffers => _buffers;

    /// <summary>The bytes of the last constants set, when the device captures constants.</summary>
    public byte[]? LastConstants { get; private set; }

    public void SetPipeline(PipelineHandle pipeline)
    {
        EnsureNotEnded();
        PipelineId = pipeline.Id;
    }

    public void SetComputePipeline(ComputePipelineHandle handle)
    {
        EnsureNotEnded();
        PipelineId = handle.Id;
    }

    public void SetTexture(int slot, TextureHandle texture)
    {
        EnsureNotEnded();
        _textures[slot] = texture;
    }

    public void SetTextureForCompute(int slot, TextureHandle texture) => SetTexture(slot, texture);

    public void SetFragmentTexture(int slot, TextureHandle texture, SamplerHandle sampler) => SetTexture(slot, texture);

    /// <summary>This device has no native textures, so an external plane cannot be bound.</summary>
    public void SetFragmentExternalNv12Plane(int slot, nint nativeTexture, int slice, int plane, SamplerHandle sampler)
    {
        throw new NotSupportedException();
    }

    public void SetSampler(int slot, SamplerHandle sampler)
    {
        EnsureNotEnded();
    }

    public void SetBuffer(int slot, BufferHandle buffer)
    {
        EnsureNotEnded();
        _buffers[slot] = buffer;
    }

    public void SetStorageBuffer(int slot, BufferHandle buffer) => SetBuffer(slot, buffer);

    public void SetVertexStorageBuffer(int slot, BufferHandle buffer) => SetBuffer(slot, buffer);

    public void SetConstants(int slot, ReadOnlySpan<byte> data)
    {
        EnsureNotEnded();
        if (_captureConstants)
            LastConstants = data.ToArray();
    }

    public void SetViewport(float x, float y, float width, float height)
    {
        EnsureNotEnded();
    }

    public void Draw(uint vertexCount, uint instanceCount, uint firstInstance)
    {
        EnsureNotEnded();
        _rhi.RecordDraw();
    }

    public void DrawIndexed(uint indexCount, uint instanceCount)
    {
        EnsureNotEnded();
        _rhi.RecordDrawIndexed();
    }

    public void Dispatch(uint groupCountX, uint groupCountY, uint groupCountZ)
    {
        EnsureNotEnded();
        _rhi.RecordDispatch();
    }

    public void End() => IsEnded = true;

    public void Dispose() => End();

    private void EnsureNotEnded()
    {
        if (IsEnded)
            throw new InvalidOperationException();
    }
}
