/*
 * Records render and compute commands by passing each call, with the current native encoder
 * handle, to a native RHI function. Begin must be called with a non-zero handle before any other
 * call, and it resets the count of inline constant sets. End sends the native end call, zeroes the
 * handle and hands the instance back to its owning backend, so a later End or Dispose returns at
 * once. Native completion callbacks come in through a static trampoline that rebuilds a managed
 * delegate from a GCHandle context.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Rhi.Metal;

/// <summary>
/// A pooled <see cref="ICommandEncoder"/> that wraps a native encoder handle
/// and returns itself to its <see cref="MetalBackend"/> when ended.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos14.0")]
internal sealed class MetalCommandEncoder : ICommandEncoder
{
    /// <summary>
    /// Largest payload one SetConstants call accepts; valid sizes run from 1 to 4096 bytes.
    /// </summary>
    internal const int MaxCommandBytes = 4096;
    private readonly MetalBackend owner;
    /// <summary>
    /// Native encoder handle; zero means not begun or already ended, which End checks so it does
    /// not end twice.
    /// </summary>
    private ulong handle;
    /// <summary>
    /// Number of SetConstants calls since the last Begin, checked against
    /// CommandBufferPool.MaxInlineConstants.
    /// </summary>
    private int inlineConstantCount;

    internal MetalCommandEncoder(MetalBackend owner)
    {
        this.owner = owner;
    }

    internal void Begin(ulong handle)
    {
        // Zero is refused because End treats a zero handle as already ended.
        if (handle == 0)
            throw new ArgumentException("zero-handle encoder creation", nameof(handle));
        this.handle = handle;
        // Resetting here makes the cap apply to each Begin, not to the whole life of the pooled
        // instance.
        inlineConstantCount = 0;
    }

    public void SetPipeline(PipelineHandle pipeline)
    {
        if (!pipeline.IsValid)
            throw new RhiException(
                "Metal render pipeline creation failed",
                1,
                "invalid render pipeline handle");

        // The native call fills this status, and only a failed status throws, carrying the native
        // code and message.
        NativeRhi.ErrorInfo status = default;
        NativeRhi.RalbenorRhiEncoderSetPipeline(handle, pipeline.Id, ref status);
        if (!status.IsSuccess)
            throw new RhiException(
                "Metal render pipeline creation failed",
                status.Code,
                status.GetMessage());
    }

    public void SetComputePipeline(ComputePipelineHandle pipeline) =>
        NativeRhi.RalbenorRhiEncoderSetComputePipeline(handle, pipeline.Id);

    public void SetTexture(int slot, TextureHandle texture) =>
        NativeRhi.RalbenorRhiEncoderSetTexture(handle, slot, texture.Id);

    public void SetSampler(int slot, SamplerHandle sampler) =>
        NativeRhi.RalbenorRhiEncoderSetSampler(handle, slot, sampler.Id);

    public void SetBuffer(int slot, BufferHandle buffer)
    {
        ResultGuard.ThrowOnFailure(slot, "Metal buffer");
        NativeRhi.RalbenorRhiEncoderSetBuffer(handle, slot, buffer.Id);
    }

    public void SetStorageBuffer(int slot, BufferHandle buffer) =>
        NativeRhi.RalbenorRhiEncoderSetStorageBuffer(handle, slot, buffer.Id);

    public void SetVertexStorageBuffer(int slot, BufferHandle buffer) =>
        NativeRhi.RalbenorRhiEncoderSetVertexStorageBuffer(handle, slot, buffer.Id);

    public void SetTextureForCompute(int slot, TextureHandle texture) =>
        NativeRhi.RalbenorRhiEncoderSetTextureForCompute(handle, slot, texture.Id);

    public void SetFragmentTexture(int slot, TextureHandle texture, SamplerHandle sampler) =>
        NativeRhi.RalbenorRhiEncoderSetFragmentTexture(
            handle, slot, texture.Id, sampler.Id);

    public void SetFragmentExternalNv12Plane(
        int slot,
        nint ioSurface,
        int plane,
        int format,
        SamplerHandle sampler) =>
        NativeRhi.RalbenorRhiEncoderBindPixelBufferPlane(
            handle, slot, ioSurface, format, sampler.Id);

    public void SetConstants(int slot, ReadOnlySpan<byte> data)
    {
        ResultGuard.ThrowOnFailure(slot, "Metal buffer");
        // For example, 0 bytes or 4097 bytes throws here, while 16 bytes passes on.
        if (data.IsEmpty || data.Length > MaxCommandBytes)
        {
            throw new InvalidOperationException(
                $"Metal inline constants got {data.Length} bytes, must be 1-{MaxCommandBytes} bytes. " +
                "Move the data into a bound write-combined uniform-buffer slot.");
        }
        // The counter only grows after this check passes, so it never goes past the cap; the call
        // after the cap is reached throws.
        if (inlineConstantCount == CommandBufferPool.MaxInlineConstants)
        {
            throw new InvalidOperationException(
                $"Metal encoder already used the per-command-buffer inline constant-set cap " +
                $"({CommandBufferPool.MaxInlineConstants}). Stage dynamic data in a bound " +
                "uniform buffer instead of calling SetConstants for each command.");
        }
        // Counted before the data is passed to native code.
        inlineConstantCount++;
        NativeRhi.RalbenorRhiEncoderSetConstants(
            handle, slot, data, (nuint)data.Length);
    }

    public void SetViewport(float x, float y, float width, float height) =>
        NativeRhi.RalbenorRhiEncoderSetViewport(handle, x, y, width, height);

    public void Draw(uint vertexCount, uint instanceCount, uint firstVertex) =>
        NativeRhi.RalbenorRhiEncoderDrawInstances(handle, vertexCount, instanceCount, firstVertex);

    public void DrawIndexed(uint indexCount, uint instanceCount) =>
        throw new NotSupportedException("Phase 1 M2 scope: indexed draw not implemented.");

    public void Dispatch(uint x, uint y, uint z) =>
        NativeRhi.RalbenorRhiEncoderDispatch(handle, x, y, z);

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void CommandBufferCompletedTrampoline(nint context)
    {
        // The context must come from GCHandle.ToIntPtr on a handle whose target is an Action.
        GCHandle handle = GCHandle.FromIntPtr(context);
        try
        {
            ((Action)handle.Target!)();
        }
        catch (Exception exception)
        {
            // The exception is reported and not rethrown, because an exception cannot cross back
            // to the native caller of an UnmanagedCallersOnly method.
            CrashReporter2.ReportException(exception);
        }
        finally
        {
            // Freed in finally so the handle is released after its one invocation even when the
            // action throws; the same context must not be passed in again.
            handle.Free();
        }
    }

    /// <summary>
    /// Ends the native encoder, clears its handle and returns this encoder
    /// to its owner.
    /// </summary>
    public void End()
    {
        if (handle == 0)
            return;
        NativeRhi.RalbenorRhiEncoderEnd(handle);
        // Zeroed before the instance goes back to the owner, so a reused encoder never holds an
        // old handle and a repeated End returns early.
        handle = 0;
        owner.ReleaseEncoder(this);
    }

    /// <summary>
    /// Dispose goes through End, so disposing an encoder that has already ended does nothing.
    /// </summary>
    public void Dispose() => End();
}
