using System.Threading.Channels;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Decoders.Video;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Security;
using RALBENOR.Utils.Analytics;

namespace RALBENOR.Rendering.Sources.Pixel;

/// <summary>
/// Pixel source that decodes a video file and exposes the current frame as
/// raw BGRA pixel data.
/// </summary>
/// <remarks>
/// <para>
/// This source is intentionally rendering-agnostic. It uses an
/// <see cref="IVideoDecoder"/> implementation to decode video frames on a
/// background thread and then exposes the latest CPU-side frame snapshot via
/// <see cref="IPixelContentSource"/>.
/// </para>
/// <para>
/// The source owns video playback state (position, duration, frame dimensions)
/// and notifies consumers (e.g. the compositor) when a new frame is available.
/// Rendering is performed elsewhere using the pixel data exposed by
/// <see cref="GetCurrentFrame"/>.
/// </para>
/// <para>
/// Threading:
/// </para>
/// <list type="bullet">
/// <item>
/// <description>
/// Video decoding runs via <see cref="AsyncVideoDecoder"/> on a dedicated
/// background thread, subject to the synchronisation constraints of
/// <see cref="IVideoDecoder"/>.
/// </description>
/// </item>
/// <item>
/// <description>
/// Configuration and playback-control properties
/// (<see cref="IsPlaying"/>, <see cref="Loop"/>, <see cref="PlaybackSpeed"/>)
/// are expected to be set from a single control or UI thread.
/// </description>
/// </item>
/// <item>
/// <description>
/// The rendering thread should only consume <see cref="GetCurrentFrame"/>.
/// </description>
/// </item>
/// </list>
/// </remarks>
public sealed class VideoSource : IPixelContentSource, IGpuFrameSource
{
    private readonly AsyncVideoDecoder _decoder;
    private readonly Channel<IContentSource> _stateChanged = Channel.CreateUnbounded<IContentSource>();

    /// <summary>
    /// Buffer holding the most recent decoded video frame in CPU memory.
    /// The buffer is allocated by a decoder backend and may be larger than the current frame.
    /// Read <see cref="_frameWidth"/>, <see cref="_frameHeight"/>, and <see cref="_pixelFormat"/>
    /// to determine the valid pixel region.
    /// </summary>
    private byte[] _frameBuffer = [];

    /// <summary>Width, in pixels, of the current decoded frame.</summary>
    /// <remarks>
    /// May differ from <see cref="Width"/> when the decoder reused an over-sized buffer.
    /// Always use this value when interpreting raw pixel data.
    /// </remarks>
    private int _frameWidth;

    /// <summary>Height, in pixels, of the current decoded frame.</summary>
    /// <remarks>
    /// May differ from <see cref="Height"/> when the decoder reused an over-sized buffer.
    /// Always use this value when interpreting raw pixel data.
    /// </remarks>
    private int _frameHeight;

    /// <summary>Pixel format of <see cref="_frameBuffer"/>, e.g. <see cref="PixelFormat.BGRA8"/>.</summary>
    private PixelFormat _pixelFormat;

    /// <summary>
    /// Current presentation timestamp, in seconds, of the frame held in <see cref="_frameBuffer"/>.
    /// </summary>
    private double _currentTimeSeconds;

    /// <summary>True when disposed, false otherwise.</summary>
    private bool _disposed;

    /// <summary>True when the first video frame is ready, false otherwise.</summary>
    private bool _isFirstFrameReady;

    /// <inheritdoc />
    public required string Id { get; init; }

    /// <inheritdoc />
    public required string Name { get; init; }

    /// <inheritdoc />
    public SourceType Type => SourceType.Video;

    /// <inheritdoc />
    public PipelineType PipelineType => PipelineType.Pixel;

    /// <summary>
    /// Absolute or relative path to the video file.
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// Indicates whether video playback is currently advancing with time updates.
    /// </summary>
    /// <remarks>
    /// This is a playback control property and is expected to be updated from a
    /// single control or UI thread.
    /// </remarks>
    public bool IsPlaying { get; set; } = true;

    /// <summary>
    /// Indicates whether playback should automatically wrap to the start
    /// when the end of the video is reached.
    /// </summary>
    /// <remarks>
    /// This is currently a runtime/editor flag and may be persisted into project
    /// data by higher-level code.
    /// </remarks>
    public bool Loop { get; set; }

    /// <summary>
    /// Playback rate multiplier applied to wall-clock delta-time updates.
    /// </summary>
    /// <remarks>
    /// For example, <c>1.0</c> is normal speed and <c>0.5</c> is half-speed.
    /// </remarks>
    public double PlaybackSpeed { get; set; } = 1.0;

    /// <summary>
    /// The timestamp, in seconds, of the currently displayed video frame.
    /// </summary>
    public double CurrentTimeSeconds
    {
        get => _currentTimeSeconds;
        private set => _currentTimeSeconds = value;
    }

    /// <summary>
    /// The total duration, in seconds, of the video.
    /// It is retrieved from the underlying video decoder.
    /// </summary>
    public double DurationSeconds { get; private set; }

    /// <summary>
    /// The width, in pixels, of the most recently decoded video frame.
    /// </summary>
    public int Width { get; private set; }

    /// <summary>
    /// The height, in pixels, of the most recently decoded video frame.
    /// </summary>
    public int Height { get; private set; }

    /// <summary>
    /// The nominal or average frame rate of the video, in frames per second.
    /// It is retrieved from the underlying video decoder.
    /// </summary>
    public double FramesPerSecond { get; private set; }

    /// <summary>
    /// Indicates whether the first video frame is ready for display.
    /// </summary>
    public bool FirstFrameReady => _isFirstFrameReady;

    /// <summary>
    /// Occurs when the first video frame is ready for display.
    /// </summary>
    public event Action? OnFirstFrameReady;

    /// <inheritdoc />
    public ChannelReader<IContentSource> StateChanged => _stateChanged.Reader;

    /// <summary>
    /// Initializes a new instance of the <see cref="VideoSource"/> class.
    /// </summary>
    /// <param name="decoder">
    /// Video decoder implementation used to open the file at
    /// <see cref="FilePath"/> and produce frames.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="decoder"/> is <see langword="null"/>.
    /// </exception>
    public VideoSource(IVideoDecoder decoder)
    {
        ArgumentNullException.ThrowIfNull(decoder, nameof(decoder));
        _decoder = new AsyncVideoDecoder(decoder);
    }

    /// <summary>
    /// Gets whether this source can provide shared GPU texture frames via the active decoder backend.
    /// </summary>
    public bool SupportsGpuFrame => _decoder.SupportsGpuFrame;

    /// <summary>
    /// Attempts to acquire the currently available decoded frame as a shared GPU texture reference.
    /// </summary>
    public bool TryAcquireCurrentGpuFrame(
        out nint frameRefHandle,
        out nint nativeTexture,
        out int slice,
        out int width,
        out int height)
    {
        // After disposal this returns false with zeroed outputs instead of reaching the disposed
        // decoder.
        if (_disposed)
        {
            frameRefHandle = IntPtr.Zero;
            nativeTexture = IntPtr.Zero;
            slice = 0;
            width = 0;
            height = 0;
            return false;
        }

        return _decoder.TryAcquireCurrentGpuFrame(
            out frameRefHandle,
            out nativeTexture,
            out slice,
            out width,
            out height);
    }

    /// <summary>
    /// Releases a previously acquired GPU frame reference handle.
    /// </summary>
    public void ReleaseGpuFrameRef(nint frameRefHandle) => _decoder.ReleaseGpuFrameRef(frameRefHandle);

    /// <summary>
    /// Opens the underlying video file and metadata.
    /// </summary>
    /// <remarks>
    /// This method is expected to be called once before playback begins.
    /// It initializes dimensions, duration, and frame metadata, and produces
    /// the initial decoded frame.
    /// </remarks>
    /// <exception cref="ObjectDisposedException">
    /// Thrown if this source has already been disposed.
    /// </exception>
    public void Initialize()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        InitializeCore();
    }

    /// <summary>
    /// Opens the underlying video file and primes the first frame without blocking the calling thread.
    /// </summary>
    /// <exception cref="ObjectDisposedException">
    /// Thrown if this source has already been disposed.
    /// </exception>
    public async Task InitializeAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await Task.Run(InitializeCore).ConfigureAwait(false);
    }

    private void InitializeCore()
    {
        Breadcrumbs.Drop("VideoSource", "Initialize.Phase", FilePath);
        try
        {
            string validatedPath = InputValidator.ValidateFilePath(FilePath);

            FileHeaderValidator.ValidateVideoFile(validatedPath);
            InputValidator.ValidateFileSize(validatedPath, AppInputValidationPolicy.MaxVideoFileSizeBytes);

            // Dispose may run on another thread during the slow validation and decoder steps, so
            // the flag is checked again between each one.
            if (_disposed) return;

            Breadcrumbs.Drop("VideoSource", "Decoder.Initialize start", null);
            _decoder.Initialize(validatedPath);
            Breadcrumbs.Drop("VideoSource", "Decoder.Initialize done", null);

            if (_disposed) return;

            VideoInfo? info = _decoder.VideoInfo;
            if (info is null)
            {
                throw new InvalidOperationException("Failed to get video information from the decoder");
            }

            Width = info.Width;
            Height = info.Height;
            DurationSeconds = info.DurationSeconds;
            FramesPerSecond = info.FramesPerSecond;

            Breadcrumbs.Drop("VideoSource", "Initialize.VideoInfo",
                $"{info.Width}x{info.Height} {info.PixelFormat} duration={info.DurationSeconds:F2}s");

            if (_disposed) return;

            _decoder.Start();

            if (_disposed) return;

            Breadcrumbs.Drop("VideoSource",
                "CopyLatestFrame loop waiting for first frame (no timeout)", null);

            // Backends without CPU frames only need metadata (Width/Height/Format)
            // on the source so the compositor can size its target.
            if (!_decoder.SupportsCpuFrames)
            {
                _frameWidth = info.Width;
                _frameHeight = info.Height;
                _pixelFormat = info.PixelFormat;
                _currentTimeSeconds = 0;
                _isFirstFrameReady = true;

                Breadcrumbs.Drop("VideoSource", "Initialize.FirstFrame",
                    $"{info.Width}x{info.Height} GPU-only path active");
                OnFirstFrameReady?.Invoke();
            }
            else if (_decoder.CopyLatestFrame(ref _frameBuffer, out _frameWidth, out _frameHeight, out _pixelFormat))
            {
                _currentTimeSeconds = 0;
                _isFirstFrameReady = true;

                Breadcrumbs.Drop("VideoSource", "Initialize.FirstFrame",
                    $"{_frameWidth}x{_frameHeight} {_pixelFormat} buf={_frameBuffer.Length}");
                OnFirstFrameReady?.Invoke();
            }
            else
            {
                Breadcrumbs.Drop("VideoSource",
                    "CopyLatestFrame returned false (disposed during wait?)", null);
            }

            // Readers are told of the new state even when no first frame arrived, unless the
            // source was disposed in the meantime.
            if (!_disposed)
                _stateChanged.Writer.TryWrite(this);

            Breadcrumbs.Drop("VideoSource", "complete", null);
        }
        catch (ObjectDisposedException)
        {
            Breadcrumbs.Drop("VideoSource", "ObjectDisposedException — disposed mid-init", null);
        }
        catch (Exception ex)
        {
            Breadcrumbs.Drop("VideoSource", "Initialize.Error",
                $"{ex.GetType().Name}: {ex.Message}");
            // Other failures are recorded and then rethrown unchanged to the caller or to the
            // awaited task.
            throw;
        }
    }

    /// <summary>
    /// Advances playback time and updates the current video frame.
    /// </summary>
    /// <param name="deltaTime">
    /// Elapsed wall-clock time in seconds since the last update.
    /// This value is scaled by <see cref="PlaybackSpeed"/>.
    /// </param>
    public void Update(double deltaTime)
    {
        // Update does nothing until a first frame exists, so time does not advance before the
        // decoder has produced anything.
        if (_disposed || !_isFirstFrameReady || !IsPlaying)
            return;

        try
        {
            // Time is scaled by PlaybackSpeed; for example, a 0.016 s tick at speed 0.5 advances
            // 0.008 s.
            CurrentTimeSeconds += deltaTime * PlaybackSpeed;

            if (CurrentTimeSeconds >= DurationSeconds)
            {
                // On looping, the time snaps to 0 and any overshoot past the end is dropped, so a
                // 10 s clip at 10.03 s restarts at exactly 0.
                if (Loop)
                {
                    CurrentTimeSeconds = 0.0;
                    _decoder.Seek(0.0);
                }
                else
                {
                    // Without Loop, the time is clamped to the end and playback stops, so Play
                    // later rewinds to the start.
                    CurrentTimeSeconds = DurationSeconds;
                    IsPlaying = false;
                    return;
                }
            }

            // Seek or Dispose may have run on another thread while the end-of-clip check was
            // handled.
            if (_disposed)
                return;

            _decoder.AdvanceTime(CurrentTimeSeconds);

            // Only CPU-capable backends fill the buffer; GPU backends are read through
            // TryAcquireCurrentGpuFrame instead.
            if (_decoder.SupportsCpuFrames)
                _decoder.CopyLatestFrame(ref _frameBuffer, out _frameWidth, out _frameHeight, out _pixelFormat, CurrentTimeSeconds);

            // A notification is queued on every playing tick, even if the decoder had no newer
            // frame to copy.
            _stateChanged.Writer.TryWrite(this);
        }
        catch (ObjectDisposedException)
        {
            // Decoder or Asynchronous decoder is disposed, ignore.
        }
        catch (InvalidOperationException)
        {
            // Decoder not started
        }
    }

    /// <summary>
    /// Gets the latest decoded frame buffer copied from the decoder.
    /// The returned span points to <see cref="_frameBuffer"/>, whose
    /// allocation may exceed <c>Width x Height x 4</c> bytes.
    /// Always use <see cref="_frameWidth"/> and <see cref="_frameHeight"/> to
    /// determine the valid pixel region.
    /// </summary>
    /// <returns>
    /// A read-only pixel frame containing the latest decoded BGRA8 data for
    /// <see cref="CurrentTimeSeconds"/>, or empty if the backend uses a GPU
    /// shared-handle path and has no CPU-side copy available.
    /// </returns>
    public PixelFrame GetCurrentFrame()
    {
        // An empty buffer means either the GPU-only path or no frame yet; the default frame has no
        // pixels.
        if (_frameBuffer.Length == 0)
            return default; // GPU-only decoder path: no CPU frame available.

        // The whole buffer is exposed, which can be larger than the frame, so consumers must rely
        // on the frame's width, height and format.
        return new PixelFrame
        {
            Pixels = _frameBuffer,
            Width = _frameWidth,
            Height = _frameHeight,
            Format = _pixelFormat
        };
    }

    /// <summary>
    /// Signals that the <see cref="PixelFrame"/> obtained from
    /// <see cref="GetCurrentFrame"/> is no longer needed.
    /// </summary>
    public void ReleaseCurrentFrame()
    {
    }

    /// <summary>
    /// Seeks video playback to the specified timestamp and updates the
    /// current decoded frame.
    /// </summary>
    /// <param name="timeSeconds">
    /// Target timestamp, in seconds, within the video.
    /// </param>
    /// <exception cref="ObjectDisposedException">
    /// Thrown if this source has already been disposed.
    /// </exception>
    public void Seek(double timeSeconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Clamping keeps seeks inside the clip; for example, -2 becomes 0, and 50 on a 30 s clip
        // becomes 30.
        timeSeconds = Math.Clamp(timeSeconds, 0.0, DurationSeconds);

        CurrentTimeSeconds = timeSeconds;
        _decoder.Seek(timeSeconds);
        // Copies the frame at the new time right away, so a paused source still shows the seeked
        // frame.
        _decoder.CopyLatestFrame(ref _frameBuffer, out _frameWidth, out _frameHeight, out _pixelFormat, timeSeconds);
        _stateChanged.Writer.TryWrite(this);
    }

    /// <summary>
    /// Starts or resumes video playback.
    /// </summary>
    /// <remarks>
    /// <para>
    /// If the current playback position is at the end of the video
    /// (<see cref="CurrentTimeSeconds"/> &gt;= <see cref="DurationSeconds"/>),
    /// playback will automatically restart from the beginning before resuming.
    /// This applies regardless of the <see cref="Loop"/> flag.
    /// </para>
    /// <para>
    /// Calling this method while playback is already in progress is a no-op
    /// with respect to position: the method sets <see cref="IsPlaying"/> to
    /// <c>true</c> and signals the underlying decoder to resume, but does not
    /// seek or reset the timestamp.
    /// </para>
    /// </remarks>
    public void Play()
    {
        // At or past the end, playing restarts from 0 through Seek, which throws if the source has
        // been disposed.
        if (CurrentTimeSeconds >= DurationSeconds)
            Seek(0.0);

        IsPlaying = true;
        _decoder.Resume();
    }

    /// <summary>
    /// Pauses video playback at the current position.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Unlike <see cref="Stop"/>, this method does not rewind the timestamp.
    /// Playback can be resumed from the current position by calling
    /// <see cref="Play"/>.
    /// </para>
    /// <para>
    /// While paused, <see cref="Update"/> will not advance
    /// <see cref="CurrentTimeSeconds"/> and no new frames will be decoded.
    /// </para>
    /// </remarks>
    public void Pause()
    {
        IsPlaying = false;
        _decoder.Pause();
    }

    /// <summary>
    /// Stops video playback and returns the playback position to the beginning.
    /// </summary>
    /// <remarks>
    /// Equivalent to calling <see cref="Pause"/> followed by seeking to
    /// timestamp 0. After this call, <see cref="CurrentTimeSeconds"/> is
    /// <c>0.0</c> and <see cref="IsPlaying"/> is <c>false</c>.
    /// </remarks>
    public void Stop()
    {
        // IsPlaying is cleared before seeking so that a concurrent Update cannot advance the time
        // past the rewind.
        IsPlaying = false;
        _decoder.Pause(); // Pause the background decoding thread too
        Seek(0.0);
    }

    /// <summary>
    /// Releases resources owned by this video source, including the
    /// decoder implementation.
    /// </summary>
    /// <remarks>
    /// After disposal, this instance should be considered invalid and must not
    /// be used for further playback or frame access.
    /// </remarks>
    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is set first so that in-flight initialisation and Update calls see it and bail
        // out before touching the disposed decoder.
        _disposed = true;
        // Replacing the buffer with an empty one makes GetCurrentFrame return the empty frame
        // after disposal.
        _frameBuffer = [];

        // The wrapper decoder is disposed, and the decoder passed to the constructor is disposed
        // along with it.
        _decoder.Dispose();
        _stateChanged.Writer.Complete();
    }
}
