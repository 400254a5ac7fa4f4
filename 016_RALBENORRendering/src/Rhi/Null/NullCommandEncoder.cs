/*
 * Records each encoder call as a RecordedCommand in an in-memory list so tests can inspect what a
 * render or compute pass would have done, without issuing any GPU work. Every recording method
 * first calls EnsureNotEnded, then appends one entry built from a name from StringTable, its slot
 * and count arguments and a handle id, and fills the fields it does not use from NumericConstants.
 * Draw, DrawIndexed and Dispatch also notify the owning NullRhi. End appends a final marker, and
 * Dispose calls End if it has not run yet.
 */
using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Rhi.Null;

/// <summary>
/// Command encoder stub for the null backend. Records operations for test verification.
/// </summary>
public sealed class NullCommandEncoder : ICommandEncoder
{
    /// <summary>
    /// The owning backend, called after each draw or dispatch so it can count work across all of
    /// its encoders.
    /// </summary>
    private readonly NullRhi _rhi;
    private readonly bool _isCompute;
    /// <summary>
    /// When set, SetConstants keeps its own copy of the constant bytes; otherwise it records only
    /// their length.
    /// </summary>
    private readonly bool _shadow;
    /// <summary>
    /// Commands are kept in call order, ending with the marker End appends.
    /// </summary>
    private readonly List<RecordedCommand> _commands = [];
    /// <summary>
    /// Checked by EnsureNotEnded before every recording call, so nothing can be recorded after the
    /// pass has ended.
    /// </summary>
    private bool _ended;

    /// <summary>All commands recorded by this encoder.</summary>
    public IReadOnlyList<RecordedCommand> Commands => _commands;

    /// <summary>Whether <see cref="End"/> has been called.</summary>
    public bool IsEnded => _ended;

    /// <summary>True if this encoder was created for a compute pass.</summary>
    public bool IsCompute => _isCompute;

    /// <summary>
    /// Internal, so encoders are created inside this assembly; shadow defaults to false, which
    /// means constant bytes are not kept.
    /// </summary>
    internal NullCommandEncoder(NullRhi rhi, bool isCompute, bool shadow = false)
    {
        _rhi = rhi;
        _isCompute = isCompute;
        _shadow = shadow;
    }

    /// <inheritdoc />
    public void SetPipeline(PipelineHandle pipeline)
    {
        EnsureNotEnded();
        _commands.Add(new RecordedCommand(StringTable.bh(61699), NumericConstants.bk(4), NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), pipeline.Id, null));
    }

    /// <inheritdoc />
    public void SetTexture(int slot, TextureHandle texture)
    {
        EnsureNotEnded();
        _commands.Add(new RecordedCommand(StringTable.bh(62121), slot, NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), texture.Id, null));
    }

    /// <inheritdoc />
    public void SetSampler(int slot, SamplerHandle sampler)
    {
        EnsureNotEnded();
        _commands.Add(new RecordedCommand(StringTable.bh(62034), slot, NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), sampler.Id, null));
    }

    /// <inheritdoc />
    public void SetBuffer(int slot, BufferHandle buffer)
    {
        EnsureNotEnded();
        // The slot is checked through ResultGuard before anything is appended, so if that check
        // throws, the list is left unchanged.
        ResultGuard.ThrowOnFailure(slot, StringTable.bh(62299));
        _commands.Add(new RecordedCommand(StringTable.bh(62326), slot, NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), buffer.Id, null));
    }

    /// <inheritdoc />
    public void SetConstants(int slot, ReadOnlySpan<byte> data)
    {
        EnsureNotEnded();
        ResultGuard.ThrowOnFailure(slot, StringTable.bh(62236));
        // The span is only valid during this call, so ToArray copies it into an array that the
        // record can keep; without shadowing the entry holds null for its bytes.
        var copy = _shadow ? data.ToArray() : null;
        // data.Length is recorded in both cases, so tests can check the size even when the bytes
        // are not kept.
        _commands.Add(new RecordedCommand(StringTable.bh(64604), slot, data.Length, (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), (ulong)NumericConstants.bk(4), copy));
    }

    /// <inheritdoc />
    public void SetViewport(float x, float y, float width, float height)
    {
        EnsureNotEnded();
        _commands.Add(new RecordedCommand(StringTable.bh(64542), NumericConstants.bk(4), NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), (ulong)NumericConstants.bk(4), null));
    }

    /// <inheritdoc />
    public void Draw(uint vertexCount, uint instanceCount, uint firstInstance)
    {
        EnsureNotEnded();
        _commands.Add(new RecordedCommand(StringTable.bh(64968), NumericConstants.bk(4), NumericConstants.bk(4), vertexCount, instanceCount, firstInstance, (ulong)NumericConstants.bk(4), null));
        // The command is appended before the backend is notified, so the encoder's list and the
        // backend's counters both reflect this draw.
        _rhi.RecordDraw();
    }

    /// <inheritdoc />
    public void DrawIndexed(uint indexCount, uint instanceCount)
    {
        EnsureNotEnded();
        _commands.Add(new RecordedCommand(StringTable.bh(64901), NumericConstants.bk(4), NumericConstants.bk(4), indexCount, instanceCount, (uint)NumericConstants.bk(4), (ulong)NumericConstants.bk(4), null));
        _rhi.RecordDrawIndexed();
    }

    /// <inheritdoc />
    public void Dispatch(uint groupCountX, uint groupCountY, uint groupCountZ)
    {
        EnsureNotEnded();
        _commands.Add(new RecordedCommand(StringTable.bh(64498), NumericConstants.bk(4), NumericConstants.bk(4), groupCountX, groupCountY, groupCountZ, (ulong)NumericConstants.bk(4), null));
        _rhi.RecordDispatch();
    }

    /// <inheritdoc />
    public void SetComputePipeline(ComputePipelineHandle handle)
    {
        EnsureNotEnded();
        _commands.Add(new RecordedCommand(StringTable.bh(64411), NumericConstants.bk(4), NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), handle.Id, null));
    }

    /// <inheritdoc />
    public void SetStorageBuffer(int slot, BufferHandle buffer)
    {
        EnsureNotEnded();
        _commands.Add(new RecordedCommand(StringTable.bh(64434), slot, NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), buffer.Id, null));
    }

    /// <inheritdoc />
    public void SetVertexStorageBuffer(int slot, BufferHandle buffer)
    {
        EnsureNotEnded();
        _commands.Add(new RecordedCommand(StringTable.bh(64423), slot, NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), buffer.Id, null));
    }

    /// <inheritdoc />
    public void SetTextureForCompute(int slot, TextureHandle texture)
    {
        EnsureNotEnded();
        _commands.Add(new RecordedCommand(StringTable.bh(64315), slot, NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), texture.Id, null));
    }

    /// <inheritdoc />
    public void SetFragmentTexture(int slot, TextureHandle texture, SamplerHandle sampler)
    {
        EnsureNotEnded();
        // The 64-bit sampler id is split across two uint fields: the cast keeps its low 32 bits,
        // and the second field holds the id shifted right by NumericConstants.bk(27).
        _commands.Add(new RecordedCommand(StringTable.bh(1096), slot, NumericConstants.bk(4), (uint)sampler.Id, (uint)(sampler.Id >> NumericConstants.bk(27)), (uint)NumericConstants.bk(4), texture.Id, null));
    }

    /// <summary>
    /// This backend cannot bind external planes, so every call throws and nothing is recorded.
    /// </summary>
    public void SetFragmentExternalNv12Plane(int slot, nint nativeTexture, int slice, int plane, SamplerHandle sampler)
    {
        throw new NotSupportedException(StringTable.bh(1149));
    }

    /// <inheritdoc />
    public void End()
    {
        // A repeated End returns here, so the end marker is appended at most once while the flag
        // is set.
        if (_ended)
            return;
        // The flag is set before the marker is appended.
        _ended = NumericConstants.bk(2) != 0;
        _commands.Add(new RecordedCommand(StringTable.bh(1533), NumericConstants.bk(4), NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), (uint)NumericConstants.bk(4), (ulong)NumericConstants.bk(4), null));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Disposing an encoder that was never ended still closes the pass and appends the end
        // marker.
        if (!_ended)
            End();
    }

    /// <summary>
    /// Shared guard for all recording methods; once the ended flag is set, each of them throws
    /// instead of appending.
    /// </summary>
    private void EnsureNotEnded()
    {
        if (_ended)
            throw new InvalidOperationException(StringTable.bh(1425));
    }
}
