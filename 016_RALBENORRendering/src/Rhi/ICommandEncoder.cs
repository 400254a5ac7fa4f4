/*
 * Declares the recording surface a render or compute pass returns. Callers bind pipelines,
 * textures, samplers, buffers and constants into numbered slots, set the viewport, then issue
 * draws or dispatches and call End when recording is finished.
 */
namespace RALBENOR.Rendering.Rhi;

using RALBENOR.Data;

public interface ICommandEncoder : IDisposable
{
    public const int MaxConstantsPerPass = 64;
    public const int FirstInstanceSlot   = 13;

    void SetPipeline(PipelineHandle pipeline);
    void SetTexture(int slot, TextureHandle texture);
    void SetSampler(int slot, SamplerHandle sampler);
    void SetBuffer(int slot, BufferHandle buffer);
    void SetConstants(int slot, ReadOnlySpan<byte> data);
    void SetViewport(float x, float y, float width, float height);
    /// <summary>
    /// Default implementation that forwards to the three-argument overload with firstInstance 0, so
    /// implementers only have to supply that overload.
    /// </summary>
    public void Draw(uint vertexCount, uint instanceCount)    => Draw(vertexCount, instanceCount, 0);
    void Draw(uint vertexCount, uint instanceCount, uint firstInstance);
    void DrawIndexed(uint indexCount, uint instanceCount);
    void Dispatch(uint groupCountX, uint groupCountY, uint groupCountZ);

    void SetComputePipeline(ComputePipelineHandle handle);
    void SetStorageBuffer(int slot, BufferHandle buffer);
    void SetVertexStorageBuffer(int slot, BufferHandle buffer);
    void SetTextureForCompute(int slot, TextureHandle texture);
    void SetFragmentTexture(int slot, TextureHandle texture, SamplerHandle sampler);
    void SetFragmentExternalNv12Plane(int slot, nint nativeTexture, int slice, int plane, SamplerHandle sampler);
    void End();
}
