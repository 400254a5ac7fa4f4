/*
 * Holds public counters for the null backend, named after resource creates and destroys, draw and
 * dispatch calls, passes, presents and storage-buffer uploads; the class has no methods, so other
 * code increments and reads the fields directly.
 */
namespace RALBENOR.Rendering.Rhi.Null;

public sealed class RhiStats
{
    /// <summary>
    /// These are plain mutable fields with no locking in this class, so any thread safety depends
    /// on the callers.
    /// </summary>
    public long TextureCreates;
    public long TextureDestroys;
    public long TextureUploads;
    public long BufferCreates;
    public long BufferDestroys;
    public long ShaderCreates;
    public long ShaderDestroys;
    public long PipelineCreates;
    public long PipelineDestroys;
    public long ComputePipelineCreates;
    public long ComputePipelineDestroys;
    public long SamplerCreates;
    public long SamplerDestroys;
    public long SwapChainCreates;
    public long SwapChainDestroys;
    public long FenceCreates;
    public long FenceDestroys;
    public long DrawCalls;
    public long DrawIndexedCalls;
    public long DispatchCalls;
    public long RenderPasses;
    public long ComputePasses;
    public long Presents;
    public long FlushCommandQueueCalls;
    public long StorageBufferUploads;
    public ulong LastStorageBufferUploadId;
    public int LastStorageBufferUploadBytes;
    public long LeakedResourcesOnDispose;
}
