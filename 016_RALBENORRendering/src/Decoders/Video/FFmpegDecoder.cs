using System;
using System.Buffers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using FFmpeg.AutoGen;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Utils;
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;
using static FFmpeg.AutoGen.ffmpeg;

namespace RALBENOR.Rendering.Decoders.Video;

/// <summary>
/// FFmpeg-based video decoder that implements streaming decode with hardware acceleration.
/// </summary>
public sealed partial class FFmpegDecoder : IVideoDecoder, IDisposable, IGpuFrameSource
{
    // 4K UHD = 3840 x 2160
    private const int MaxWidth = 3840;
    private const int MaxHeight = 2160;

    /// <summary>
    /// Create a decoder for video-only playback.
    /// </summary>
    public FFmpegDecoder()
        : this(sharedD3D11Device: IntPtr.Zero)
    {
    }

    /// <summary>
    /// Create a decoder that may decode into textures of a shared D3D11 device.
    /// </summary>
    public FFmpegDecoder(nint sharedD3D11Device)
    {
        _sharedD3D11Device = sharedD3D11Device;
    }

    // FFmpeg state - using unsafe pointers
    private unsafe AVFormatContext* _formatContext;
    private unsafe AVCodecContext* _codecContext;
    private unsafe AVFrame* _frame;
    private unsafe AVFrame* _frameRgb;
    private unsafe AVFrame* _frameRawRgb;
    private unsafe SwsContext* _swsContext;
    private unsafe AVPacket* _packet;
    private int _videoStreamIndex = -1;
    private byte[] _rgbBuffer1; // Rented from ArrayPool
    private int _rgbWidth;
    private int _rgbHeight;
    private VideoInfo _info;
    private bool _isInitialized;
    private volatile bool _isDisposed;
    private bool _endOfStream;

    /// <summary>
    /// Buffers rented here must go back to this same pool, and a rented array may be longer than
    /// the requested frame size, so readers slice it to width * height * 4.
    /// </summary>
    private readonly ArrayPool<byte> _arrayPool = ArrayPool<byte>.Shared;

    /// <summary>
    /// Starts away from zero so the first DecodeFrame near the start (more than one and a half
    /// frames from 30 s) takes the seek path and flushes the codec.
    /// </summary>
    private double _currentTime = 30.0;

    // Synchronization locks for thread-safe disposal protection
    private readonly Lock _frameLock = new();
    /// <summary>
    /// DecodeFrame holds the read side with a 100 ms timeout, so disposal taking the write side
    /// makes pending decodes fall back to a 1x1 empty frame instead of touching freed FFmpeg state.
    /// </summary>
    private readonly ReaderWriterLockSlim _resourceLock = new();
    private readonly Lock _gpuFrameLock = new();

    // ------------------------------------------------------------------ //
    // GPU / Hardware Acceleration Fields
    // ------------------------------------------------------------------ //
    private readonly nint _sharedD3D11Device;        // ID3D11Device* shared by the caller
    private unsafe AVFrame* _hwTransferFrame;         // Single reusable frame handed out to GPU frame consumers
    /// <summary>
    /// Not owned, so it is never released here; it stays valid only while the frame referencing it
    /// is alive.
    /// </summary>
    private nint _latestD3D11Texture;        // ID3D11Texture2D* from most recent hw frame. NOT owned.
    private int _latestTextureSlice;         // Which array slice of the above texture holds the decoded frame
    private int _latestTextureWidth;         // Codec-dimensions width from hw frame
    private int _latestTextureHeight;        // Codec-dimensions height from hw frame
    private bool _hwInitialized;             // True if D3D11 hardware path was successfully set up
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Initialize FFmpeg decoder with a video file.
    /// </summary>
    /// <param name="filePath">Path to video file</param>
    public unsafe void Initialize(string filePath)
    {
        if (_isInitialized)
        {
            throw new InvalidOperationException("Decoder is already initialized");
        }

        try
        {
            // Opening and probing run under the process-wide FFmpeg lock so several decoders
            // initialise one at a time.
            lock (FFmpegInitializer.Sync)
            {
                // Initialize FFmpeg libraries (thread-safe)
                FFmpegInitializer.EnsureInitialized();
                
                // Open input file
                AVFormatContext* fmtCtx = null;
                int ret = avformat_open_input(&fmtCtx, filePath, null, null);
                if (ret != 0)
                {
                    throw new InvalidOperationException($"Failed to open video file: {GetErrorString(ret)}");
                }
                // Stored only after a successful open, because avformat_open_input frees the
                // context itself on failure.
                _formatContext = fmtCtx;
                
                // Find stream info
                ret = avformat_find_stream_info(_formatContext, null);
                if (ret < 0)
                {
                    throw new InvalidOperationException($"Failed to find stream info: {GetErrorString(ret)}");
                }

                // Find video stream
                AVCodec* codec = null;
                // Also fills codec with the decoder chosen for the best video stream, which the
                // context allocation and avcodec_open2 below rely on.
                _videoStreamIndex = av_find_best_stream(_formatContext, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0);
                if (_videoStreamIndex < 0)
                {
                    throw new InvalidOperationException("No video stream found");
                }

                // Allocate codec context first
                _codecContext = avcodec_alloc_context3(codec);
                if (_codecContext == null)
                {
                    throw new InvalidOperationException("Failed to allocate codec context");
                }

                // Copy codec parameters to codec context
                var stream = _formatContext->streams[_videoStreamIndex];
                ret = avcodec_parameters_to_context(_codecContext, stream->codecpar);
                if (ret < 0)
                {
                    throw new InvalidOperationException($"Failed to copy codec parameters: {GetErrorString(ret)}");
                }

                // Best-effort hardware acceleration setup — must run before avcodec_open2
                // so FFmpeg can honor the hw_pix_fmt negotiation. On any failure we silently
                // continue with software decode; this method never throws.
                TrySetupHardwareDecoder();

                // Open codec
                ret = avcodec_open2(_codecContext, codec, null);
                if (ret < 0)
                {
                    throw new InvalidOperationException($"Failed to open codec: {GetErrorString(ret)}");
                }

                // Allocate frames
                _frame = av_frame_alloc();
                _frameRgb = av_frame_alloc();
                _frameRawRgb = av_frame_alloc();
                _packet = av_packet_alloc();

                if (_frame == null || _frameRgb == null || _frameRawRgb == null || _packet == null)
                {
                    throw new InvalidOperationException("Failed to allocate FFmpeg frames");
                }

                // Calculate scaled dimensions (within the maximum size, preserving aspect ratio)
                int sourceWidth = _codecContext->width;
                int sourceHeight = _codecContext->height;
                // Example: a 7680x4320 source gives scale 0.5 and a 3840x2160 buffer; a 4096x2160
                // source gives scale 0.9375 and 3840x2025, rounded down to 3840x2024.
                CalculateScaledRgbDimensions(sourceWidth, sourceHeight, out _rgbWidth, out _rgbHeight);

                // Rented from shared pool
                int bytesPerPixel = 4;
                int frameSize = _rgbWidth * _rgbHeight * bytesPerPixel;

                // Released in Dispose; the returned span covers only frameSize bytes of the rented
                // array.
                _rgbBuffer1 = _arrayPool.Rent(frameSize);

                // Fill video info
                var timeBase = stream->time_base;
                var frameRate = stream->r_frame_rate;

                _info = new VideoInfo
                {
                    Width = _rgbWidth,
                    Height = _rgbHeight,
                    DurationSeconds = stream->duration * av_q2d(timeBase),
                    FramesPerSecond = av_q2d(frameRate),
                    Codec = avcodec_get_name(_codecContext->codec_id) ?? "Unknown",
                    PixelFormat = PixelFormat.RGBA32
                };

                _isInitialized = true;
            }
        }
        catch
        {
            // Dispose frees whatever was allocated before the failure, so a failed Initialize
            // leaves nothing to clean up, and the exception is rethrown.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Set up hardware decoding, preferring the shared D3D11 device when one was supplied.
    /// Never throws; decoding falls back to software on failure.
    /// </summary>
    private unsafe void TrySetupHardwareDecoder()
    {
        try
        {
            // The shared device is tried first; only if attaching it fails does the code fall
            // through to a decoder-owned device.
            if (_sharedD3D11Device != IntPtr.Zero && PlatformDetection.IsWindows)
            {
                if (TryAttachSharedD3D11Device())
                {
                    Breadcrumbs.Drop("", "", $"{_sharedD3D11Device.ToInt64()}");
                    return;
                }

                Breadcrumbs.Drop("", "", "");
            }

            AVHWDeviceType deviceType = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;
            if (PlatformDetection.IsWindows)
            {
                deviceType = av_hwdevice_find_type_by_name("");
                if (deviceType == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
                {
                    deviceType = av_hwdevice_find_type_by_name("");
                }
            }
            else if (PlatformDetection.IsMacOS)
            {
                deviceType = av_hwdevice_find_type_by_name("");
            }
            else if (PlatformDetection.IsLinux)
            {
                deviceType = av_hwdevice_find_type_by_name("");
                if (deviceType == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
                {
                    deviceType = av_hwdevice_find_type_by_name("");
                }
            }

            if (deviceType != AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
            {
                AVBufferRef* deviceCtx = null;
                if (av_hwdevice_ctx_create(&deviceCtx, deviceType, null, null, 0) >= 0 && deviceCtx != null)
                {
                    // The codec keeps its own reference, so the local one is released right after.
                    _codecContext->hw_device_ctx = av_buffer_ref(deviceCtx);
                    av_buffer_unref(&deviceCtx);
                }
            }
        }
        catch (Exception)
        {
            // Software decode stays available
        }
    }

    /// <summary>
    /// Wrap the shared D3D11 device in a D3D11VA device and frames context for the codec.
    /// </summary>
    /// <returns>true when the codec decodes into textures of the shared device</returns>
    private unsafe bool TryAttachSharedD3D11Device()
    {
        AVBufferRef* deviceRef = null;
        AVBufferRef* framesRef = null;
        bool releaseDevice = false;

        try
        {
            deviceRef = av_hwdevice_ctx_alloc(AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA);
            if (deviceRef == null)
            {
                return false;
            }

            var deviceContext = (AVHWDeviceContext*)deviceRef->data;
            var d3d11DeviceContext = (AVD3D11VADeviceContext*)deviceContext->hwctx;

            // The device context takes its own reference to the shared device
            Marshal.AddRef(_sharedD3D11Device);
            releaseDevice = false;
            d3d11DeviceContext->device = (ID3D11Device*)_sharedD3D11Device.ToPointer();

            if (av_hwdevice_ctx_init(deviceRef) < 0)
            {
                return false;
            }

            framesRef = av_hwframe_ctx_alloc(deviceRef);
            if (framesRef == null)
            {
                return false;
            }

            var framesContext = (AVHWFramesContext*)framesRef->data;
            framesContext->format = AVPixelFormat.AV_PIX_FMT_D3D11;
            framesContext->sw_format = AVPixelFormat.AV_PIX_FMT_NV12;
            // Coded dimensions can be larger than display dimensions because of macroblock
            // alignment, and the texture pool must fit the coded size.
            framesContext->width = _codecContext->coded_width > 0 ? _codecContext->coded_width : _codecContext->width;
            framesContext->height = _codecContext->coded_height > 0 ? _codecContext->coded_height : _codecContext->height;
            // Fixed pool size; it must cover the codec's reference frames plus frames still held
            // by GPU consumers, or decoding stalls waiting for a free surface.
            framesContext->initial_pool_size = 20;

            var d3d11FramesContext = (AVD3D11VAFramesContext*)framesContext->hwctx;
            d3d11FramesContext->BindFlags = 0x200 | 8;

            if (av_hwframe_ctx_init(framesRef) < 0)
            {
                return false;
            }

            _codecContext->hw_device_ctx = av_buffer_ref(deviceRef);
            _codecContext->hw_frames_ctx = av_buffer_ref(framesRef);
            // From here the codec's references own the device, so the finally block must not
            // release the added reference.
            releaseDevice = false;

            _hwInitialized = true;
            _hwTransferFrame = av_frame_alloc();
            if (_hwTransferFrame == null)
            {
                _hwInitialized = false;
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // The local references are always dropped; when setup succeeded the codec holds its
            // own references, so the contexts stay alive.
            if (framesRef != null)
            {
                av_buffer_unref(&framesRef);
            }

            if (deviceRef != null)
            {
                av_buffer_unref(&deviceRef);
            }

            if (releaseDevice)
            {
                Marshal.Release(_sharedD3D11Device);
            }
        }
    }

    /// <summary>
    /// Fit the source dimensions within the maximum size, preserving aspect ratio.
    /// Scaled dimensions are even and at least 2.
    /// </summary>
    private static void CalculateScaledRgbDimensions(int sourceWidth, int sourceHeight, out int width, out int height)
    {
        if (sourceWidth <= MaxWidth && sourceHeight <= MaxHeight)
        {
            width = sourceWidth;
            height = sourceHeight;
            return;
        }

        double scaleX = (double)MaxWidth / sourceWidth;
        double scaleY = (double)MaxHeight / sourceHeight;
        double scale = Math.Min(scaleX, scaleY);
        // The & ~1 rounds down to an even number, as needed for 4:2:0 chroma subsampling.
        width = (int)(sourceWidth * scale) & ~1;
        height = (int)(sourceHeight * scale) & ~1;
        // Guards against extreme aspect ratios where one side would scale to 0.
        width = Math.Max(width, 2);
        height = Math.Max(height, 2);
    }

    /// <summary>
    /// Get video information after initialization.
    /// </summary>
    /// <returns>Video metadata</returns>
    /// <exception cref="InvalidOperationException">Thrown if not initialized</exception>
    public VideoInfo GetVideoInfo()
    {
        if (!_isInitialized)
        {
            throw new InvalidOperationException("Decoder is not initialized");
        }
        return _info;
    }

    /// <summary>
    /// Decode a single frame at the specified timestamp.
    /// Maintains temporal continuity by decoding sequentially.
    /// </summary>
    /// <param name="timeSeconds">Playback time in seconds</param>
    /// <returns>Decoded frame (or empty frame if unavailable)</returns>
    /// <exception cref="InvalidOperationException">Thrown if decoder not initialized</exception>
    public unsafe PixelFrame DecodeFrame(double timeSeconds)
    {
        if (!_isInitialized)
        {
            throw new InvalidOperationException("Decoder is not initialized");
        }

        // Check if disposed before attempting to lock
        if (_isDisposed)
        {
            return new PixelFrame
            {
                Pixels = ReadOnlySpan<byte>.Empty,
                Width = 1,  // 1x1 fallback instead of 0x0 to prevent renderer division by zero
                Height = 1,
                Format = PixelFormat.RGBA32
            };
        }

        // Acquire read lock to allow concurrent decodes but prevent disposal during execution
        // Use try-finally to ensure lock is released even if an exception occurs
        bool lockAcquired = false;
        try
        {
            lockAcquired = _resourceLock.TryEnterReadLock(TimeSpan.FromMilliseconds(100));
        }
        catch (ObjectDisposedException)
        {
            // Resource lock was disposed - return empty frame as fallback
            return new PixelFrame
            {
                Pixels = ReadOnlySpan<byte>.Empty,
                Width = 1,
                Height = 1,
                Format = PixelFormat.RGBA32
            };
        }

        if (!lockAcquired)
        {
            // Resource lock contested or timeout - fallback to empty frame
            return new PixelFrame
            {
                Pixels = ReadOnlySpan<byte>.Empty,
                Width = 1,
                Height = 1,
                Format = PixelFormat.RGBA32
            };
        }
        
        try
        {
            if (_isDisposed)
            {
                return new PixelFrame
                {
                    Pixels = ReadOnlySpan<byte>.Empty,
                    Width = 1,
                    Height = 1,
                    Format = PixelFormat.RGBA32
                };
            }

        // Clamp time
        timeSeconds = _info.DurationSeconds > 0 ? Math.Clamp(timeSeconds, 0, _info.DurationSeconds) : Math.Max(timeSeconds, 0);

        // Seek when the requested time differs from the current position by more than one and a
        // half frames, so the next frame of sequential playback is decoded without a seek
        double frameSeconds = _info.FramesPerSecond > 0 ? 1.0 / _info.FramesPerSecond : 0.033;
        if (Math.Abs(timeSeconds - _currentTime) > 1.5 * frameSeconds)
        {
            // Seek and decode to the requested frame
            SeekInternal(timeSeconds);
        }
        // Otherwise, decode sequentially from current position (temporal continuity)

        // Decode frames until we reach the target frame
        bool frameFound = false;
        var sw = Stopwatch.GetTimestamp();
        double readTime = 0;
        double sendTime = 0;
        int loopIterations = 0;

        while (!frameFound)
        {
            loopIterations++;

            if (_isDisposed)
            {
                break;
            }

            // Read packet from stream
            long readStart = Stopwatch.GetTimestamp();
            int ret = av_read_frame(_formatContext, _packet);
            readTime += (Stopwatch.GetTimestamp() - readStart) * 1000.0 / Stopwatch.Frequency;

            if (ret < 0)
            {
                // End of stream or error
                break;
            }

            // Skip if not video stream
            if (_packet->stream_index != _videoStreamIndex)
            {
                av_packet_unref(_packet);
                continue;
            }

            if (_isDisposed)
            {
                av_packet_unref(_packet);
                break;
            }

            // Send packet to decoder
            long sendStart = Stopwatch.GetTimestamp();
            ret = avcodec_send_packet(_codecContext, _packet);

            // The packet is unreferenced right after sending, whatever the result, so it can be
            // reused for the next read.
            av_packet_unref(_packet);

            if (ret < 0)
            {
                // Error or EAGAIN, continue reading
                continue;
            }

            if (_isDisposed)
            {
                break;
            }

            // Receive decoded frame
            ret = avcodec_receive_frame(_codecContext, _frame);
            sendTime += (Stopwatch.GetTimestamp() - sendStart) * 1000.0 / Stopwatch.Frequency;

            if (ret == 0)
            {
                // Successfully received frame
                if (_isDisposed)
                {
                    av_frame_unref(_frame);
                    break;
                }

                long scaleStart = Stopwatch.GetTimestamp();

                ProcessDecodedFrame();

                _ = (Stopwatch.GetTimestamp() - scaleStart) * 1000.0 / Stopwatch.Frequency;

                av_frame_unref(_frame);
                // Records the requested time, not the frame's pts, so the next call's seek test is
                // relative to what the caller asked for.
                _currentTime = timeSeconds; // Update current position
                frameFound = true;
            }
            else if (ret != AVERROR(EAGAIN) && ret < 0)
            {
                // Other error, treat as end of stream
                break;
            }
        }

        // Abort if disposed while decoding
        if (_isDisposed || _codecContext == null || _rgbBuffer1 == null)
        {
            return new PixelFrame
            {
                Pixels = ReadOnlySpan<byte>.Empty,
                Width = 1,
                Height = 1,
                Format = PixelFormat.RGBA32
            };
        }

        // Return the decoded frame
        int frameSize = _rgbWidth * _rgbHeight * 4;
        // The span points into the shared buffer, so its contents are valid only until the next
        // decode.
        return new PixelFrame
        {
            Pixels = new ReadOnlySpan<byte>(_rgbBuffer1, 0, frameSize),
            Width = _rgbWidth,
            Height = _rgbHeight,
            Format = PixelFormat.RGBA32
        };
        } finally
        {
            // Always release the read lock if it was acquired, regardless of return path or exception
            if (lockAcquired)
            {
                try
                {
                    _resourceLock.ExitReadLock();
                }
                catch (ObjectDisposedException)
                {
                    // Resource lock was disposed concurrently during execution — safe to ignore
                }
                catch (SynchronizationLockException)
                {
                    // Lock state mismatch — safe to ignore
                }
            }
        }
    }

    /// <summary>
    /// Copy a plane row by row, or in one block when both strides equal the row width.
    /// </summary>
    private static unsafe void CopyPlane(byte* src, int srcStride, byte* dst, int dstStride, int width, int height)
    {
        if (srcStride == dstStride && srcStride == width)
        {
            // Fast path: with no row padding the plane is one contiguous block.
            Buffer.MemoryCopy(src, dst, (long)width * height, (long)width * height);
            return;
        }

        for (int row = 0; row < height; row++)
        {
            // Copies only width bytes per row, leaving out stride padding on both sides.
            Buffer.MemoryCopy(src + row * srcStride, dst + row * dstStride, width, width);
        }
    }

    /// <summary>
    /// Interleave separate U and V planes into a single UV plane.
    /// </summary>
    private static unsafe void InterleaveUvPlanes(byte* srcU, int srcUStride, byte* srcV, int srcVStride, byte* dst, int width, int height)
    {
        for (int row = 0; row < height; row++)
        {
            byte* uRow = srcU + row * srcUStride;
            byte* vRow = srcV + row * srcVStride;
            // The destination row is tightly packed at two bytes per chroma sample: U then V,
            // NV12-style.
            byte* dstRow = dst + row * (width * 2);
            for (int col = 0; col < width; col++)
            {
                dstRow[2 * col] = uRow[col];
                dstRow[2 * col + 1] = vRow[col];
            }
        }
    }

    /// <summary>
    /// Seek to a specific timestamp in the video.
    /// Subsequent DecodeFrame calls will continue from this position sequentially.
    /// </summary>
    /// <param name="timeSeconds">Time in seconds to seek to</param>
    public void Seek(double timeSeconds)
    {
        if (!_isInitialized)
        {
            throw new InvalidOperationException("Decoder is not initialized");
        }

        SeekInternal(timeSeconds);
    }

    private unsafe void SeekInternal(double timeSeconds)
    {
        // Convert seconds to stream timebase
        AVStream* stream = _formatContext->streams[_videoStreamIndex];
        // Example: 10 s with time base 1/90000 gives timestamp 900000.
        long timestamp = (long)(timeSeconds / av_q2d(stream->time_base));

        // Seek to nearest keyframe at or before the requested frame
        int ret = av_seek_frame(_formatContext, _videoStreamIndex, timestamp, AVSEEK_FLAG_BACKWARD);
        if (ret < 0)
        {
            // Keep the current position if the seek fails
            return;
        }

        // Flush decoder buffers after seek
        avcodec_flush_buffers(_codecContext);
        _currentTime = timeSeconds;
    }

    public bool SupportsGpuFrame => _hwInitialized;

    /// <summary>
    /// Acquire a reference-counted clone of the most recent hw-decoded frame.
    /// </summary>
    /// <returns>true on success; the caller MUST call ReleaseGpuFrameRef when done.</returns>
    public unsafe bool TryAcquireCurrentGpuFrame(
        out nint frameRefHandle,
        out nint nativeTexture,
        out int slice,
        out int width,
        out int height)
    {
        // Initialize all out params up front so early returns are safe.
        frameRefHandle = IntPtr.Zero;
        nativeTexture = IntPtr.Zero;
        slice = 0;
        width = 0;
        height = 0;

        if (_isDisposed || !_hwInitialized || _hwTransferFrame == null)
        {
            return false;
        }

        using (_gpuFrameLock.EnterScope())
        {
            // Re-check under the lock: dispose or a concurrent acquire may have raced us.
            if (_latestD3D11Texture == IntPtr.Zero || _hwTransferFrame == null)
            {
                return false;
            }

            AVFrame* clone = av_frame_alloc();
            if (clone == null)
            {
                return false;
            }

            // Adds references to the frame's buffers, so the texture slice stays out of the
            // decoder's pool until ReleaseGpuFrameRef.
            if (av_frame_ref(clone, _hwTransferFrame) < 0)
            {
                AVFrame* tmp = clone;
                av_frame_free(&tmp);
                return false;
            }

            frameRefHandle = (IntPtr)clone;
            nativeTexture = _latestD3D11Texture;
            slice = _latestTextureSlice;
            width = _latestTextureWidth;
            height = _latestTextureHeight;
            return true;
        }
    }

    /// <summary>
    /// Release an AVFrame clone obtained via TryAcquireCurrentGpuFrame.
    /// IntPtr.Zero is silently accepted (no-op).
    /// </summary>
    public unsafe void ReleaseGpuFrameRef(nint frameRefHandle)
    {
        if (frameRefHandle == IntPtr.Zero)
        {
            return;
        }

        AVFrame* clone = (AVFrame*)frameRefHandle;
        // av_frame_free also unreferences, so the explicit unref just makes the release order
        // plain.
        av_frame_unref(clone);
        AVFrame* tmp = clone;
        av_frame_free(&tmp);
    }

    /// <summary>
    /// Return human-readable string representation of an FFmpeg error code.
    /// </summary>
    /// <param name="errorCode">FFmpeg error code</param>
    /// <returns>Error string description</returns>
    private static unsafe string GetErrorString(int errorCode)
    {
        const int bufferSize = 1024;
        byte* buffer = stackalloc byte[bufferSize];
        // The result is read as a null-terminated ANSI string from the stack buffer.
        av_strerror(errorCode, buffer, bufferSize);
        return System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)buffer) ?? $"FFmpeg error code: {errorCode}";
    }
}
