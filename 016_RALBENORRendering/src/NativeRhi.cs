/*
 * Declares the entry points of the native renderer library that the managed rendering layer calls
 * directly. Native objects are identified by opaque 64-bit handles: create, begin and get calls
 * return them, and the bind, draw, dispatch, present, readback and destroy calls take them back.
 * Beginning a compute pass returns an encoder handle. The encoder-prefixed calls take that handle
 * as their first argument, and RalbenorRhiEncoderEnd closes it. Nearly every declaration uses
 * source-generated LibraryImport marshalling, but the error callback registration uses DllImport,
 * which can marshal the managed delegate it passes.
 */
using System.Runtime.InteropServices;

/// <summary>
/// Raw P/Invoke declarations for the native rendering abstraction layer and the
/// one-time renderer entry points.
/// </summary>
internal static unsafe partial class NativeRhi
{
    /// <summary>
    /// The runtime's native library probing resolves this name and supplies the platform file
    /// extension. Every import in the partial class shares this one constant.
    /// </summary>
    private const string LibraryName = "libRalbenorRenderer";

    /// <summary>
    /// The renderer-level entry points are declared separately from the RHI init and shutdown pair
    /// that follows, and each init reports its result as an int.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_renderer_init")]
    public static partial int RalbenorRendererInit();

    [LibraryImport(LibraryName, EntryPoint = "ralbenor_renderer_shutdown")]
    public static partial void RalbenorRendererShutdown();

    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_init")]
    public static partial int RalbenorRhiInit();

    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_shutdown")]
    public static partial void RalbenorRhiShutdown();

    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_begin_frame")]
    public static partial void RalbenorRhiBeginFrame();

    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_end_frame")]
    public static partial void RalbenorRhiEndFrame();

    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_destroy_texture")]
    public static partial void RalbenorRhiDestroyTexture(ulong texture);

    /// <summary>Create a storage buffer.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_create_storage_buffer")]
    public static partial ulong RalbenorRhiCreateStorageBuffer(int stride, int elementCount);

    /// <summary>
    /// Buffer handles from RalbenorRhiCreateStorageBuffer and from RalbenorRhiCreateBuffer are both
    /// plain ulongs, and both are released through this single entry.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_destroy_buffer")]
    public static partial void RalbenorRhiDestroyBuffer(ulong buffer);

    /// <summary>
    /// Returns an int, which stays blittable under LibraryImport; a bool return would need explicit
    /// marshalling.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_is_live")]
    public static partial int RalbenorRhiIsLive(ulong handle);

    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_destroy_shader")]
    public static partial void RalbenorRhiDestroyShader(ulong shader);

    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_destroy_pipeline")]
    public static partial void RalbenorRhiDestroyPipeline(ulong pipeline);

    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_max_sample_count")]
    public static partial int RalbenorRhiMaxSampleCount(int desiredSamples);

    /// <summary>
    /// Takes a native format code, such as one produced by ToNativeTextureFormat, and returns a
    /// pipeline handle.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_get_builtin_blit_pipeline")]
    public static partial ulong RalbenorRhiGetBuiltinBlitPipeline(int colorFormat);

    /// <summary>
    /// The test-prefixed entry points read counters kept by the native library. The reset call
    /// below pairs with this lazy build count, so a test can measure from a reset state.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_test_get_builtin_lazy_build_count")]
    public static partial int RalbenorRhiTestGetBuiltinLazyBuildCount();

    /// <summary>
    /// Returned as 64-bit longs, so these counts do not wrap at the 32-bit limit that the int lazy
    /// build count has.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_test_committed_command_buffers")]
    public static partial long RalbenorRhiTestCommittedCommandBuffers();

    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_test_staging_allocations")]
    public static partial long RalbenorRhiTestStagingAllocations();

    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_test_reset_builtin_lazy_build_count")]
    public static partial void RalbenorRhiTestResetBuiltinLazyBuildCount();

    /// <summary>Underlying native device handle.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_get_native_device_handle")]
    public static partial nint RalbenorRhiGetNativeDeviceHandle();

    /// <summary>Bind one NV12 plane of a texture at an encoder fragment slot.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_set_fragment_nv12_plane")]
    public static partial void RalbenorRhiEncoderSetFragmentNv12Plane(ulong encoder, int index, ulong texture, ulong plane);

    /// <summary>Bind a pixel buffer plane to an encoder fragment texture slot.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_bind_pixel_buffer_plane")]
    public static partial void RalbenorRhiEncoderBindPixelBufferPlane(
        ulong encoder, int slot, nint cvPixelBuffer, int plane, ulong format);

    /// <summary>Create a compute-dispatch pipeline from a compiled compute shader.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_create_compute_pipeline")]
    public static partial ulong RalbenorRhiCreateComputePipeline(ulong computeShader);

    /// <summary>
    /// Compute pipelines have their own destroy entry, separate from RalbenorRhiDestroyPipeline,
    /// which takes the graphics pipeline handles.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_destroy_compute_pipeline")]
    public static partial void RalbenorRhiDestroyComputePipeline(ulong pipeline);

    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_destroy_sampler")]
    public static partial void RalbenorRhiDestroySampler(ulong sampler);

    /// <summary>Create a swap chain.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_create_swap_chain")]
    public static partial ulong RalbenorRhiCreateSwapChain(nint windowHandle);

    /// <summary>
    /// Takes the handle returned by RalbenorRhiCreateSwapChain, which was created from a platform
    /// window handle passed as a native-sized integer.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_destroy_swap_chain")]
    public static partial void RalbenorRhiDestroySwapChain(ulong swapChain);

    /// <summary>The swap chain's current backbuffer as a texture handle.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_swap_chain_backbuffer")]
    public static partial ulong RalbenorRhiSwapChainBackbuffer(ulong swapChain);

    /// <summary>Present the swap chain's backbuffer.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_swap_chain_present")]
    public static partial void RalbenorRhiSwapChainPresent(ulong swapChain, int clearPending);

    /// <summary>Begin a compute pass.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_begin_compute_pass")]
    public static partial ulong RalbenorRhiBeginComputePass();

    /// <summary>End the encoder (render or compute pass).</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_end")]
    public static partial void RalbenorRhiEncoderEnd(ulong encoder);

    /// <summary>Bind a compute pipeline on a compute encoder.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_set_compute_pipeline")]
    public static partial void RalbenorRhiEncoderSetComputePipeline(ulong encoder, ulong computePipeline);

    /// <summary>Set the render encoder viewport.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_set_viewport")]
    public static partial void RalbenorRhiEncoderSetViewport(ulong encoder, float x, float y, float width, float height);

    /// <summary>Bind a texture at the given index.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_set_texture")]
    public static partial void RalbenorRhiEncoderSetTexture(ulong encoder, int index, ulong texture);

    /// <summary>Bind a sampler at the given index.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_set_sampler")]
    public static partial void RalbenorRhiEncoderSetSampler(ulong encoder, int index, ulong sampler);

    /// <summary>Bind a buffer at the given index.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_set_buffer")]
    public static partial void RalbenorRhiEncoderSetBuffer(ulong encoder, int index, ulong buffer);

    /// <summary>Bind a storage buffer at the given index.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_set_storage_buffer")]
    public static partial void RalbenorRhiEncoderSetStorageBuffer(ulong encoder, int index, ulong buffer);

    /// <summary>Bind a storage buffer at a vertex-stage index.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_set_vertex_storage_buffer")]
    public static partial void RalbenorRhiEncoderSetVertexStorageBuffer(ulong encoder, int index, ulong buffer);

    /// <summary>Bind a texture at the compute-stage index.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_set_texture_for_compute")]
    public static partial void RalbenorRhiEncoderSetTextureForCompute(ulong encoder, int index, ulong texture);

    /// <summary>Bind a texture (with an optional view) at an encoder fragment slot.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_set_fragment_texture")]
    public static partial void RalbenorRhiEncoderSetFragmentTexture(ulong encoder, int index, ulong texture, ulong view);

    /// <summary>Draw <paramref name="instanceCount"/> instances.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_draw_instances")]
    public static partial void RalbenorRhiEncoderDrawInstances(ulong encoder, uint vertexCount, uint instanceCount, uint baseInstance);

    /// <summary>Dispatch a compute grid on a bound compute encoder.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_dispatch")]
    public static partial void RalbenorRhiEncoderDispatch(ulong encoder, uint groupCountX, uint groupCountY, uint groupCountZ);

    // ---- fences ------------------------------------------

    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_create_fence")]
    public static partial ulong RalbenorRhiCreateFence();

    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_destroy_fence")]
    public static partial void RalbenorRhiDestroyFence(ulong fence);

    /// <summary>
    /// Records a 64-bit value on the fence, and RalbenorRhiWaitFence takes the same kind of value
    /// to wait for.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_signal_fence")]
    public static partial void RalbenorRhiSignalFence(ulong fence, ulong value);

    /// <summary>
    /// The timeout is a uint count of nanoseconds, so the longest wait it can express is
    /// 4,294,967,295 ns, about 4.29 seconds. The int result is the only report of how the wait
    /// ended.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_wait_fence")]
    public static partial int RalbenorRhiWaitFence(ulong fence, ulong value, uint timeoutNs);

    // ---- shared preview textures ------------------

    /// <summary>Destroy a shared preview texture.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_destroy_shared_preview_texture")]
    public static partial void RalbenorRhiDestroySharedPreviewTexture(ulong texture);

    // ---- command buffer completion -------------------------------------------

    /// <summary>Register a handler for the completion of <paramref name="encoder"/>'s command buffer. <paramref name="callback"/> receives <paramref name="context"/>.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_on_gpu_completed")]
    public static partial void RalbenorRhiEncoderOnGpuCompleted(
        ulong encoder,
        delegate* unmanaged[Cdecl]<nint, void> callback,
        nint context);

    /// <summary>
    /// Passes a managed delegate, which DllImport turns into a Cdecl function pointer as the
    /// delegate's attribute requires. That pointer stays valid only while the delegate object is
    /// reachable, so the caller must hold a reference for as long as native code can invoke it.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "ralbenor_rhi_set_command_buffer_error_callback")]
    public static extern void RalbenorRhiSetCommandBufferErrorCallback(CommandBufferErrorCallback callback);

    // ---- readback -------------------------------------------

    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_begin_readback_texture2d")]
    public static partial ulong RalbenorRhiBeginReadbackTexture2d(ulong texture);

    /// <summary>
    /// Unlike the texture variant, which passes only the handle, this one takes an explicit byte
    /// count. Both return a readback handle that RalbenorRhiTryCompleteReadback polls and
    /// RalbenorRhiCancelReadback accepts.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_begin_readback_buffer")]
    public static partial ulong RalbenorRhiBeginReadbackBuffer(ulong buffer, int byteCount);

    /// <summary>
    /// Takes the readback handle returned by either begin call.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_cancel_readback")]
    public static partial void RalbenorRhiCancelReadback(ulong readback);
}
