using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Models;
using PixelFormat = RALBENOR.Rendering.Models.PixelFormat;

namespace RALBENOR.Rendering.Decoders.Video.macOS;

/// <summary>
/// macOS video decoder backed by the Swift / AVFoundation native helper library
/// (<c>libRalbenorVideoDecoder.dylib</c>).
/// </summary>
/// <remarks>
/// <para>
/// Each instance wraps an opaque native decoder handle. Playback position is driven through
/// <see cref="DecodeFrame"/> and <see cref="Seek"/>; the current frame is exposed to the GPU
/// through <see cref="TryAcquireCurrentGpuFrame"/>.
/// </para>
/// <para>
/// Lifetime: disposing the managed object closes the native handle. A reader/writer lock keeps
/// <see cref="Dispose"/> from closing the handle while a <see cref="DecodeFrame"/> or
/// <see cref="TryAcquireCurrentGpuFrame"/> call is inside native code.
/// </para>
/// </remarks>
public sealed class AvFoundationDecoder : IVideoDecoder, IGpuFrameSource
{
    /// <summary>
    /// Opaque handle from evd_open. IntPtr.Zero means no native decoder is open, and every native
    /// call path checks for it before use.
    /// </summary>
    private IntPtr _nativeHandle = IntPtr.Zero;
    private VideoInfo? _info;
    private bool _isInitialized;
    /// <summary>
    /// Volatile because DecodeFrame and TryAcquireCurrentGpuFrame read it from another thread
    /// without holding the lock, both before and after taking the read lock.
    /// </summary>
    private volatile bool _isDisposed;

    // The last seek position the player was actually asked to seek to (in seconds).
    // Used by DecodeFrame to suppress redundant seeks during normal sequential playback -
    // the player itself is advancing frame-by-frame, so seeking back to the same position
    // every call would stall it. The player only seeks when the requested time is
    // more than half a frame period away from the last seek.
    private double _lastSeekTimeSeconds = -1;
    /// <summary>
    /// Readers are the native frame calls and the writer is Dispose. Dispose also disposes this
    /// lock, so every exit path has to tolerate an ObjectDisposedException.
    /// </summary>
    private readonly ReaderWriterLockSlim _disposeLock = new();

    // Symbol names must match the native library's exported symbols verbatim.
    [DllImport("libRalbenorVideoDecoder.dylib", EntryPoint = "evd_open", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr OpenVideoDecoder([MarshalAs(UnmanagedType.LPUTF8Str)] string filePath);

    [DllImport("libRalbenorVideoDecoder.dylib", EntryPoint = "evd_get_info", CallingConvention = CallingConvention.Cdecl)]
    private static extern void GetNativeVideoInfo(IntPtr handle, out int width, out int height, out double duration, out double fps);

    [DllImport("libRalbenorVideoDecoder.dylib", EntryPoint = "evd_get_codec", CallingConvention = CallingConvention.Cdecl)]
    private static extern void GetVideoCodec(IntPtr handle, byte[] buffer, int bufferLength);

    [DllImport("libRalbenorVideoDecoder.dylib", EntryPoint = "evd_advance_frame", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AdvanceVideoFrame(IntPtr handle, double timeSeconds);

    [DllImport("libRalbenorVideoDecoder.dylib", EntryPoint = "evd_seek", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SeekVideo(IntPtr handle, double timeSeconds);

    [DllImport("libRalbenorVideoDecoder.dylib", EntryPoint = "evd_close", CallingConvention = CallingConvention.Cdecl)]
    private static extern void CloseVideoDecoder(IntPtr handle);

    [DllImport("libRalbenorVideoDecoder.dylib", EntryPoint = "evd_get_current_pixel_buffer", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetCurrentPixelBuffer(IntPtr handle, out IntPtr pixelBuffer, out int width, out int height);

    [DllImport("libRalbenorVideoDecoder.dylib", EntryPoint = "evd_release_pixel_buffer", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ReleasePixelBuffer(IntPtr pixelBuffer);

    [DllImport("libRalbenorVideoDecoder.dylib", EntryPoint = "evd_extract_thumbnail", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ExtractVideoThumbnail(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath,
        double timeSeconds,
        byte[] buffer,
        int bufferLength,
        int maxWidth,
        int maxHeight,
        out int width,
        out int height);

    /// <inheritdoc />
    public bool SupportsCpuFrames => false;

    /// <inheritdoc />
    public void Initialize(string filePath)
    {
        // A second Initialize would overwrite _nativeHandle and leak the handle that is already
        // open.
        if (_isInitialized)
        {
            throw new InvalidOperationException("Decoder already initialized. Call Dispose() first.");
        }

        if (string.IsNullOrEmpty(filePath))
        {
            throw new ArgumentNullException(nameof(filePath), "File path must not be null or empty.");
        }

        if (!System.IO.File.Exists(filePath))
        {
            throw new System.IO.FileNotFoundException($"Video file not found: {filePath}", filePath);
        }

        try
        {
            _nativeHandle = OpenVideoDecoder(filePath);

            // A zero handle is the native side's only failure signal here. The catch below runs
            // Dispose, which leaves the instance disposed and unusable.
            if (_nativeHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    $"libRalbenorVideoDecoder failed to open '{filePath}' - returned a null handle. The file may not exist, AVFoundation could not match a codec, or the system audio/video stack is currently busy.");
            }

            GetNativeVideoInfo(
                _nativeHandle,
                out var width,
                out var height,
                out var duration,
                out var fps);

            // Validate. AVFoundation reports zero for streams it can't determine info about.
            if (width <= 0 || height <= 0)
            {
                throw new InvalidOperationException(
                    $"libRalbenorVideoDecoder reported invalid video dimensions: {width}x{height}");
            }
            // Zero is kept separate from negative values. A zero duration is patched below rather
            // than rejected.
            if (duration < 0)
            {
                throw new InvalidOperationException(
                    $"libRalbenorVideoDecoder reported a negative duration ({duration} s).");
            }
            if (duration == 0)
            {
                Console.WriteLine(
                    "[libRalbenorVideoDecoder] WARNING: Video has zero duration - likely a still image disguised as video. The player will show a static image.");
                // One 60 fps frame period, about 0.0167 s. Because of this, later clamps and
                // DurationSeconds never see zero.
                duration = 1.0 / 60.0;
            }
            // No fps in the container - fall back to a fixed rate so the player ticks forward.
            if (fps <= 0)
            {
                // This guarantees FramesPerSecond is positive, so 0.5 / FramesPerSecond in
                // DecodeFrame can never divide by zero.
                fps = 30.0;
                Console.WriteLine(
                    $"[libRalbenorVideoDecoder] WARNING: Video reports no fps; falling back to {fps}. Player will stream fixed-rate.");
            }

            // codec is null-terminated UTF-8 in a fixed 64-byte buffer
            byte[] codecBuffer = new byte[64];
            GetVideoCodec(_nativeHandle, codecBuffer, codecBuffer.Length);
            // If the native side fills all 64 bytes without a terminator, the whole buffer is
            // decoded. A 64-byte codec name is therefore allowed but gets no terminator.
            int nullPos = Array.IndexOf(codecBuffer, (byte)0);
            if (nullPos < 0)
            {
                nullPos = codecBuffer.Length;
            }
            string codec = Encoding.UTF8.GetString(codecBuffer, 0, nullPos);

            _info = new VideoInfo
            {
                Width = width,
                Height = height,
                DurationSeconds = duration,
                FramesPerSecond = fps,
                Codec = codec,
                PixelFormat = PixelFormat.Auto,
            };
            // This is set last so that a failure anywhere above leaves the decoder uninitialized.
            _isInitialized = true;
        }
        catch
        {
            // Dispose closes any handle opened above, but it also marks the instance disposed, so
            // this object cannot be initialized again.
            Dispose();
            throw;
        }
    }

    /// <inheritdoc />
    public VideoInfo GetVideoInfo()
    {
        if (!_isInitialized || _info == null)
        {
            throw new InvalidOperationException("Decoder not initialized. Call Initialize() first.");
        }
        return _info;
    }

    /// <inheritdoc />
    public PixelFrame DecodeFrame(double timeSeconds)
    {
        if (!_isInitialized)
        {
            throw new InvalidOperationException("Decoder not initialized. Call Initialize() first.");
        }
        if (_isDisposed)
        {
            throw new ObjectDisposedException(nameof(AvFoundationDecoder));
        }

        // Bail fast if dispose is in progress / completed. ProjectM's native render thread
        // is the only realistic concurrent caller, and it can be inside native code when
        // we close the handle. Trying to enter the read lock keeps us out of the danger
        // window (AccessViolation / heap corruption when DecodeFrame runs native code
        // against a handle that was just freed).
        if (!_disposeLock.TryEnterReadLock(0))
        {
            // A zero timeout means the render thread never blocks waiting on Dispose. The call
            // simply skips this tick.
            return default;
        }

        try
        {
            // Checked again inside the lock because Dispose may have finished between the first
            // check and acquiring the lock.
            if (_isDisposed || _nativeHandle == IntPtr.Zero)
            {
                return default;
            }

            // Clamp to the last valid frame. AVPlayerItemVideoOutput rarely emits a trailing
            // pixel buffer at exactly t=duration, and the player routinely asks for the
            // tail frame anyway - without the clamp, those calls would otherwise request a
            // frame past the output's end and AVFoundation would return nothing.
            if (_info != null)
            {
                // Half a frame before the end. For example, at 10 s and 30 fps the limit is 10 -
                // 0.0167 = 9.983 s. The Math.Max floor handles clips shorter than half a frame.
                var maxSafeTime = Math.Max(0.0, _info.DurationSeconds - (0.5 / _info.FramesPerSecond));
                timeSeconds = Math.Clamp(timeSeconds, 0.0, maxSafeTime);
            }
            else
            {
                timeSeconds = Math.Max(0.0, timeSeconds);
            }

            // The threshold is fixed at 1/60 s (half a frame at 30 fps), whatever the clip's real
            // rate. A jump larger than that forces a real seek, and a smaller step only advances.
            if (Math.Abs(timeSeconds - _lastSeekTimeSeconds) > 0.5 / 30.0) // ~half a frame at 30 fps
            {
                SeekInternal(timeSeconds);
            }

            AdvanceVideoFrame(_nativeHandle, timeSeconds);

            // This records the requested time even when no seek happened, so the next call
            // compares against the most recent time rather than the last real seek.
            _lastSeekTimeSeconds = timeSeconds;
        }
        finally
        {
            try
            {
                _disposeLock.ExitReadLock();
            }
            catch (ObjectDisposedException)
            {
                // The lock object itself was already disposed.
            }
            catch (SynchronizationLockException)
            {
                // Lock not held. Defensive only.
            }
        }
        // The decoder never returns CPU pixels, which matches SupportsCpuFrames being false.
        // Frames are handed out only through TryAcquireCurrentGpuFrame.
        return default;
    }

    /// <inheritdoc />
    public void Seek(double timeSeconds)
    {
        if (!_isInitialized)
        {
            throw new InvalidOperationException("Decoder not initialized. Call Initialize() first.");
        }

        // This path takes no read lock, unlike DecodeFrame, so it must not run concurrently with
        // Dispose.
        SeekInternal(timeSeconds);
    }

    private void SeekInternal(double timeSeconds)
    {
        if (_nativeHandle == IntPtr.Zero)
        {
            return;
        }
        SeekVideo(_nativeHandle, timeSeconds);
        _lastSeekTimeSeconds = timeSeconds;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        // Mark as disposed BEFORE the native close so DecodeFrame bails on subsequent calls.
        _isDisposed = true;
        // Clearing both flags first makes new callers fail their pre-lock checks while the write
        // lock is still being acquired.
        _isInitialized = false;

        // Take exclusive dispose lock: blocks until no native DecodeFrame is in flight,
        // then keeps new DecodeFrame calls out while we close the handle. This is what
        // prevents the AccessViolation / heap corruption when ProjectM's render thread
        // is still calling SeekVideo / DecodeFrame while the consumer disposes us.
        bool lockAcquired = false;
        try
        {
            // Up to 20 attempts of 50 ms plus a 5 ms sleep, roughly 1.1 s in total, before falling
            // back to a blocking wait.
            for (int attempt = 0; attempt < 20 && !lockAcquired; attempt++)
            {
                lockAcquired = _disposeLock.TryEnterWriteLock(50);
                if (!lockAcquired)
                {
                    Thread.Sleep(5);
                }
            }
            if (!lockAcquired)
            {
                // Blocks with no limit. If a reader never leaves native code, Dispose hangs here.
                _disposeLock.EnterWriteLock();
                lockAcquired = true;
            }
        }
        catch (ObjectDisposedException)
        {
            // Someone else is already disposing the lock - just proceed with our close.
        }
        catch (LockRecursionException)
        {
            // Shouldn't happen with our code path, but don't take the whole pipeline down.
        }

        try
        {
            if (_nativeHandle != IntPtr.Zero)
            {
                CloseVideoDecoder(_nativeHandle);
                _nativeHandle = IntPtr.Zero;
            }
        }
        catch
        {
            // Don't propagate teardown failures - this gets called from shutdown paths,
            // a thrown exception there kills the host process.
        }
        finally
        {
            if (lockAcquired)
            {
                try
                {
                    _disposeLock.ExitWriteLock();
                }
                catch
                {
                    // Lock might have been disposed by another path; ignore.
                }
            }
            try
            {
                // Readers that arrive after this point get ObjectDisposedException from
                // TryEnterReadLock, which their callers handle by returning early.
                _disposeLock.Dispose();
            }
            catch
            {
                // Ignore - see comment above.
            }
        }
    }

    /// <summary>
    /// Lightweight validation that the native decoder library exists and can
    /// open <paramref name="filePath"/>. Returns <c>true</c> if the library opened the file and
    /// reported valid dimensions; <c>false</c> otherwise (the caller should try another decoder).
    /// Intended for route-time decoder selection - do not use as a substitute for a real
    /// <see cref="Initialize"/>.
    /// </summary>
    public static bool TryValidate(string filePath, out string? errorMessage)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            errorMessage = "filePath is null or empty";
            return false;
        }

        if (!System.IO.File.Exists(filePath))
        {
            errorMessage = "video file not found";
            return false;
        }

        var handle = IntPtr.Zero;
        try
        {
            // The probe opens its own short-lived handle, which is always closed in finally and
            // never stored on an instance.
            handle = OpenVideoDecoder(filePath);
            if (handle == IntPtr.Zero)
            {
                errorMessage = "libRalbenorVideoDecoder returned a null handle (AVFoundation could not open/decode the file)";
                return false;
            }

            GetNativeVideoInfo(handle, out var width, out var height, out _, out _);
            if (width <= 0 || height <= 0)
            {
                errorMessage = "libRalbenorVideoDecoder opened the file but reported zero video dimensions";
                return false;
            }

            errorMessage = null;
            return true;
        }
        catch (DllNotFoundException)
        {
            // Expected when the native library hasn't been built for this RID - the caller should
            // fall through to the next decoder silently rather than logging an exception.
            errorMessage = "libRalbenorVideoDecoder native library not found";
            return false;
        }
        catch (Exception ex)
        {
            // Unexpected native failure - the route still falls through to the next decoder,
            // but we preserve the exception message.
            errorMessage = $"libRalbenorVideoDecoder validation failed: {ex.Message}";
            return false;
        }
        finally
        {
            if (handle != IntPtr.Zero)
            {
                try
                {
                    CloseVideoDecoder(handle);
                }
                catch
                {
                    // Swallow - TryValidate is by design a soft probe.
                }
            }
        }
    }

    // ----- Zero-copy GPU surface support (CVPixelBuffer → Metal texture) -----

    /// <inheritdoc />
    public bool SupportsGpuFrame =>
        _isInitialized
            ? !_isDisposed
            : false;

    /// <inheritdoc />
    public bool TryAcquireCurrentGpuFrame(
        out IntPtr frameRefHandle,
        out IntPtr nativeTexture,
        out int slice,
        out int width,
        out int height)
    {
        frameRefHandle = IntPtr.Zero;
        nativeTexture = IntPtr.Zero;
        slice = 0;
        width = 0;
        height = 0;

        if (!_isInitialized || _isDisposed || _nativeHandle == IntPtr.Zero)
        {
            return false;
        }

        // A 5 ms wait, unlike DecodeFrame's zero wait. Failing to get the lock is reported as "no
        // frame" rather than as an error.
        if (!_disposeLock.TryEnterReadLock(5))
        {
            return false;
        }

        try
        {
            if (_isDisposed || _nativeHandle == IntPtr.Zero)
            {
                return false;
            }
            var rc = GetCurrentPixelBuffer(
                _nativeHandle,
                out var bufH,
                out var w,
                out var h);
            // A nonzero rc, a null buffer, or non-positive dimensions are all treated as no frame,
            // and nothing is handed out to release.
            if (rc != 0 || bufH == IntPtr.Zero || w <= 0 || h <= 0)
            {
                return false;
            }
            // The raw CVPixelBufferRef serves both as the frame reference to release later
            // and as the native texture source.
            frameRefHandle = bufH;
            // The same pointer is returned twice. The caller must pass frameRefHandle to
            // ReleaseGpuFrameRef exactly once, after it is done with the texture.
            nativeTexture = bufH;
            slice = 0;
            width = w;
            height = h;
            return true;
        }
        finally
        {
            try
            {
                _disposeLock.ExitReadLock();
            }
            catch (ObjectDisposedException) { }
            catch (SynchronizationLockException) { }
        }
    }

    /// <inheritdoc />
    public void ReleaseGpuFrameRef(IntPtr frameRefHandle)
    {
        if (frameRefHandle == IntPtr.Zero)
        {
            return;
        }
        // This runs without the lock or a handle check, because the buffer reference is released
        // independently of the decoder handle.
        ReleasePixelBuffer(frameRefHandle);
    }

    /// <summary>
    /// Extracts a thumbnail frame from the video at the given time using the native library.
    /// </summary>
    /// <param name="filePath">Path to the video file.</param>
    /// <param name="timeSeconds">Time in seconds to extract the frame from.</param>
    /// <param name="maxWidth">Maximum output width.</param>
    /// <param name="maxHeight">Maximum output height.</param>
    /// <returns>Tuple: (pixel data bytes or null, actual width, actual height).</returns>
    public static (byte[]? Pixels, int Width, int Height) ExtractThumbnail(string filePath,
                                                                           double timeSeconds,
                                                                           int maxWidth = 480,
                                                                           int maxHeight = 270)
    {
        if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
        {
            return (null, 0, 0);
        }

        // Pre-allocate buffer at max resolution: maxWidth × maxHeight × 4 bytes
        int maxBytes = maxWidth * maxHeight * 4;
        // Rent may return a larger array, so maxBytes, not buffer.Length, is what gets passed as
        // the native capacity.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(maxBytes);

        try
        {
            int rc = ExtractVideoThumbnail(
                filePath,
                timeSeconds,
                buffer,
                maxBytes,
                maxWidth,
                maxHeight,
                out var actualWidth,
                out var actualHeight);

            if (rc <= 0 || actualWidth <= 0 || actualHeight <= 0)
            {
                return (null, 0, 0);
            }

            // Copy only the actual pixel bytes (native code may have scaled down)
            int actualBytes = actualWidth * actualHeight * 4;
            var result = new byte[actualBytes];
            Array.Copy(buffer, result, actualBytes);

            return (result, actualWidth, actualHeight);
        }
        catch (DllNotFoundException)
        {
            // Expected when the native library hasn't been built - caller falls back to placeholder.
            Console.WriteLine("libRalbenorVideoDecoder native library not found - falling back to placeholder.");
            return (null, 0, 0);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ExtractThumbnail failed: {ex.Message}");
            return (null, 0, 0);
        }
        finally
        {
            // The pooled array is returned uncleared, so thumbnail pixels remain in it for the
            // next renter.
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer, clearArray: false);
        }
    }
}
