/*
 * Keeps CPU arrays of InstanceData records and Vector4 values, mirrored on the GPU by a dynamic
 * storage buffer and a float RGBA texture whose rows hold the vectors. Reset zeroes the counts but
 * keeps arrays and GPU resources for reuse, and Upload copies the data across. Growing an array
 * destroys and recreates its GPU resource, so the StorageBuffer and Texture handles change.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Rhi;

/// <summary>
/// Growable per-instance GPU data: a structured storage buffer of <see cref="InstanceData"/>
/// records plus a row-packed texture of extra <see cref="Vector4"/> values.
/// </summary>
internal sealed class InstanceBuffer : IDisposable
{
    internal const int DefaultCapacity = 256;

    private readonly IRhi _rhi;
    private BufferHandle _storageBuffer;
    private TextureHandle _texture;
    private int _count;
    private int _vectorCount;
    private InstanceData[] _instances = Array.Empty<InstanceData>();
    private Vector4[] _vectors = Array.Empty<Vector4>();

    public InstanceBuffer(IRhi rhi)
    {
        _rhi = rhi;
        // From empty arrays, both calls create minimum-size resources: one record and one texture
        // row, since rows = max(ceil(1 / width), 0) = 1.
        EnsureInstanceCapacity(1);
        EnsureVectorCapacity(1);
    }

    public int Count => _count;

    internal ReadOnlySpan<InstanceData> Instances => _instances.AsSpan(0, _count);

    internal ReadOnlySpan<Vector4> Vectors => _vectors.AsSpan(0, _vectorCount);

    public BufferHandle StorageBuffer => _storageBuffer;

    public TextureHandle Texture => _texture;

    public void Reset()
    {
        _count = 0;
        _vectorCount = 0;
    }

    public void Upload()
    {
        // With no records, the texture upload is skipped as well.
        if (_count == 0) return;

        _rhi.UploadStorageBuffer(_storageBuffer, MemoryMarshal.AsBytes(_instances.AsSpan(0, _count)));
        // Records are sent only up to Count, but the vector array is sent whole, because its
        // length is always rows × width and matches the full texture.
        _rhi.UploadTexture2D(_texture, MemoryMarshal.AsBytes(_vectors.AsSpan()));
    }

    public void Dispose()
    {
        if (_storageBuffer.IsValid)
        {
            _rhi.Destroy(_storageBuffer);
            _storageBuffer = default;
        }
        if (_texture.IsValid)
        {
            _rhi.Destroy(_texture);
            _texture = default;
        }
    }

    private void EnsureInstanceCapacity(int required)
    {
        if (required <= _instances.Length) return;

        // Capacity at least doubles, so going from 4 records to a required 5 gives max(5, 8) = 8.
        // Array.Resize keeps the records, but the new buffer holds none until the next Upload.
        int capacity = Math.Max(required, _instances.Length * 2);
        if (_storageBuffer.IsValid)
        {
            _rhi.Destroy(_storageBuffer);
        }
        Array.Resize(ref _instances, capacity);
        _storageBuffer = _rhi.CreateStorageBuffer(capacity * Unsafe.SizeOf<InstanceData>(), StorageBufferUsage.Dynamic);
    }

    private void EnsureVectorCapacity(int required)
    {
        if (required <= _vectors.Length) return;

        int width = NumericConstants.bk(50);
        // Grows by whole rows, taking ceil(required / width) or twice the current row count,
        // whichever is larger.
        int rows = Math.Max((required + width - 1) / width, 2 * (_vectors.Length / width));
        if (_texture.IsValid)
        {
            _rhi.Destroy(_texture);
        }
        Array.Resize(ref _vectors, rows * width);
        var desc = new TextureDesc(width, rows, TextureFormat.Rgba32Float, TextureUsage.Sampled, 1, 1, 1);
        _texture = _rhi.CreateTexture2D(in desc);
    }

    /// <summary>
    /// Sent as raw bytes, so field order is the GPU layout: five 16-byte vectors and four 4-byte
    /// values, 96 bytes per record.
    /// </summary>
    internal readonly record struct InstanceData(
        Vector4 Position,
        Vector4 Rotation,
        Vector4 Color,
        Vector4 Scale,
        Vector4 Offset,
        uint Flags,
        uint GroupId,
        float Intensity,
        float Falloff);
}
