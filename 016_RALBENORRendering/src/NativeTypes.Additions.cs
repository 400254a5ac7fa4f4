using System.Runtime.InteropServices;

internal static unsafe partial class NativeRhi
{
#pragma warning disable CS1591
    /// <summary>Create a 2D texture.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_create_texture2d")]
    internal static partial ulong RalbenorRhiCreateTexture2d(Texture2dDesc* desc);

    /// <summary>Create a 2D texture from CPU bytes.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_create_texture2d_from_bytes")]
    internal static partial ulong RalbenorRhiCreateTexture2dFromBytes(int width, int height, int format, byte* data, nuint byteCount, int mipLevels);

    /// <summary>Upload CPU bytes into a texture.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_upload_texture2d")]
    internal static partial int RalbenorRhiUploadTexture2d(ulong texture, byte* data, nuint byteCount);

    /// <summary>Read back CPU bytes from a texture.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_readback_texture2d")]
    internal static partial int RalbenorRhiReadbackTexture2d(ulong texture, byte* data, nuint byteCount);

    /// <summary>Return the width and height of a 2D texture.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_get_texture2d_size")]
    internal static partial int RalbenorRhiGetTexture2dSize(ulong texture, int* width, int* height);

    /// <summary>Create a buffer.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_create_buffer")]
    internal static partial ulong RalbenorRhiCreateBuffer(BufferDesc2* desc);

    /// <summary>Read back CPU bytes from a buffer.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_readback_buffer")]
    internal static partial int RalbenorRhiReadbackBuffer(ulong buffer, byte* data, nuint byteCount);

    /// <summary>Upload CPU bytes into a buffer.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_upload_buffer")]
    internal static partial int RalbenorRhiUploadBuffer(ulong buffer, byte* data, nuint byteCount);

    /// <summary>Compile a shader from source bytes.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_create_shader")]
    internal static partial ulong RalbenorRhiCreateShader(int stage, byte* bytes, nuint byteCount, ErrorInfo* error);

    /// <summary>Create a graphics pipeline state.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_create_pipeline")]
    internal static partial ulong RalbenorRhiCreatePipeline(PipelineDesc2* desc, ErrorInfo* error);

    /// <summary>UTF-8 adapter name.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_device_name")]
    internal static partial int RalbenorRhiDeviceName(byte* destination, int capacity);

    /// <summary>Resolve one texture into another.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_resolve_texture")]
    internal static partial void RalbenorRhiResolveTexture(ulong from, ulong to, ErrorInfo* error);

    /// <summary>Built-in additive scaled blit pipeline.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_get_builtin_additive_scaled_blit_pipeline")]
    internal static partial ulong RalbenorRhiGetBuiltinAdditiveScaledBlitPipeline(int colorFormat, ulong* singleSampleColorOut);

    /// <summary>Built-in scaled blit pipeline.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_get_builtin_scaled_blit_pipeline")]
    internal static partial ulong RalbenorRhiGetBuiltinScaledBlitPipeline(int colorFormat, ulong* singleSampleColorOut);

    /// <summary>Built-in lerp blit pipeline.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_get_builtin_lerp_blit_pipeline")]
    internal static partial ulong RalbenorRhiGetBuiltinLerpBlitPipeline(int colorFormat, ulong* singleSampleColorOut);

    /// <summary>Built-in NV12-to-RGBA16F pipeline.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_get_builtin_nv12_to_rgba16f_pipeline")]
    internal static partial ulong RalbenorRhiGetBuiltinNv12ToRgba16fPipeline(int colorFormat, ulong* singleSampleColorOut);

    /// <summary>Pre-build the built-in pipelines.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_build_builtin_pipelines")]
    internal static partial void RalbenorRhiBuildBuiltinPipelines(ErrorInfo* error);

    /// <summary>Create a sampler state.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_create_sampler")]
    internal static partial ulong RalbenorRhiCreateSampler(SamplerDesc2* desc);

    /// <summary>Begin a render pass.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_begin_render_pass")]
    internal static partial ulong RalbenorRhiBeginRenderPass(RenderPassDesc2* desc, ErrorInfo* error);

    /// <summary>Bind a graphics pipeline state on a render encoder.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_set_pipeline")]
    internal static partial void RalbenorRhiEncoderSetPipeline(ulong encoder, ulong pipeline, ErrorInfo* error);

    /// <summary>Stage shader constant bytes for the next draw.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_encoder_set_constants")]
    internal static partial void RalbenorRhiEncoderSetConstants(ulong encoder, int stage, byte* data, nuint byteCount);

    /// <summary>Create a shared preview texture.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_create_shared_preview_texture")]
    internal static partial ulong RalbenorRhiCreateSharedPreviewTexture(int width, int height, int format, nint* ioSurfaceRef);

    /// <summary>Create a shared preview texture pool.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_create_shared_preview_pool")]
    internal static partial int RalbenorRhiCreateSharedPreviewPool(int width, int height, int format, SharedPreviewPool* pool);

    /// <summary>Destroy a shared preview texture pool.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_destroy_shared_preview_pool")]
    internal static partial void RalbenorRhiDestroySharedPreviewPool(SharedPreviewPool* pool);

    /// <summary>Try to copy completed readback bytes.</summary>
    [LibraryImport(LibraryName, EntryPoint = "ralbenor_rhi_try_complete_readback")]
    internal static partial int RalbenorRhiTryCompleteReadback(ulong readback, byte* data, nuint byteCount);
#pragma warning restore CS1591
}
