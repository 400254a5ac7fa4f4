using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Models;

namespace RALBENOR.Rendering.Decoders.Video;

/// <summary>
/// Asynchronous video frame decoder with threading for smooth playback.
/// Decodes frames ahead of time in background thread.
/// </summary>
public sealed class AsyncVideoDecoder : IDisposable, IGpuFrameSource
{
    private readonly IVideoDecoder decoder;
    private readonly Thread decoderThread;
    private readonly AutoResetEvent frameAvailable = new(false);
    private readonly List<DecodedFrame> frameQueue = new();
    private readonly Lock queueLock = new();

    private DecodedFrame? lastDisplayedFrame;

    /// <summary>
    /// At most six decoded frames are held ahead of playback, bounding memory.
    /// </summary>
    private const int MaxQueuedFrames = 6;
    private const double DecodeAheadTime = 0.15;
    /// <summary>
    /// If playback runs more than 0.3 s past the decode position, the loop seeks instead of
    /// decoding frame by frame to catch up.
    /// </summary>
    private const double FrameDropThreshold = 0.3;
    private const int PrimingFrameCount = 2;

    private volatile bool running;
    private volatile bool disposed;
    /// <summary>
    /// Bumped on every seek; frames stamped with an older value are discarded rather than queued.
    /// </summary>
    private volatile int generation;

    // Playback state (main-thread owned, no locking needed except for shared fields)
    private volatile bool paused;
    private volatile bool seekPending;
    private volatile bool needsResume;

    private double currentPlaybackTime;
    private double seekTargetTime;
    private double decodingPosition;

    private readonly object stateLock = new();

    public VideoInfo? VideoInfo { get; private set; }

    public AsyncVideoDecoder(IVideoDecoder decoder)
    {
        this.decoder = decoder ?? throw new ArgumentNullException(nameof(decoder));
        decoderThread = new Thread(DecoderLoop)
        {
            Name = "VideoDecoderThread",
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal
        };
    }

    public bool SupportsGpuFrame => decoder is IGpuFrameSource gpuSource && gpuSource.SupportsGpuFrame;

    public bool SupportsCpuFrames => decoder.SupportsCpuFrames;

    public bool TryAcquireCurrentGpuFrame(
        out nint frameRefHandle,
        out nint nativeTexture,
        out int slice,
        out int width,
        out int height)
    {
        if (decoder is IGpuFrameSource gpuSource)
        {
            return gpuSource.TryAcquireCurrentGpuFrame(
                out frameRefHandle,
                out nativeTexture,
                out slice,
                out width,
                out height);
        }

        frameRefHandle = nint.Zero;
        nativeTexture = nint.Zero;
        slice = 0;
        width = 0;
        height = 0;
        return false;
    }

    public void ReleaseGpuFrameRef(nint frameRefHandle)
    {
        if (decoder is IGpuFrameSource gpuSource)
        {
            gpuSource.ReleaseGpuFrameRef(frameRefHandle);
        }
    }

    /// <summary>
    /// Initializes the decoder with a video file.
    /// </summary>
    public void Initialize(string filePath)
    {
        ObjectDisposedException.ThrowIf(disposed, nameof(AsyncVideoDecoder));

        decoder.Initialize(filePath);
        if (disposed)
        {
            return;
        }

        VideoInfo = decoder.GetVideoInfo();
        if (disposed)
        {
            return;
        }

        // Preload the first frame so the first visible transition does not start with an empty queue.
        PixelFrame firstFrame;
        try
        {
            // The frame at 0 is decoded synchronously here, before Start, so the first copy has
            // content.
            firstFrame = decoder.DecodeFrame(0);
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        if (disposed)
        {
            return;
        }

        if (firstFrame.Width > 0 && firstFrame.Height > 0 && !firstFrame.Pixels.IsEmpty)
        {
            lock (queueLock)
            {
                if (disposed)
                {
                    return;
                }

                // Stamped with the current generation so a seek issued before Start still
                // invalidates it.
                DecodedFrame? gpuFrame = DecodedFrame.FromPixelFrame(firstFrame, 0, generation);
                frameQueue.Add(gpuFrame);
            }

            // Decoding resumes one frame interval after zero, e.g. at 1/30 s for 30 fps.
            decodingPosition = CalculateNextFrameTime();
        }
    }

    /// <summary>
    /// Starts the async decoder thread.
    /// </summary>
    public void Start()
    {
        if (disposed)
        {
            return;
        }

        if (running)
        {
            return;
        }

        running = true;
        decoderThread.Start();
    }

    /// <summary>
    /// Stops the decoder thread.
    /// </summary>
    public void Stop()
    {
        running = false;
        frameAvailable.Set();
    }

    /// <summary>
    /// Pauses playback and prevents further decoding.
    /// </summary>
    public void Pause()
    {
        paused = true;
    }

    /// <summary>
    /// Resumes playback and restarts decoding from the current queue state.
    /// </summary>
    public void Resume()
    {
        paused = false;
        // Restart decoding for the current playback time.
        needsResume = false;
        frameAvailable.Set();
    }

    /// <summary>
    /// Updates the current playback time without waiting on the decoder thread.
    /// Used during seeking to prevent stalls when user is dragging the seek bar.
    /// </summary>
    public void AdvanceTime(double newTime)
    {
        lock (stateLock)
        {
            currentPlaybackTime = newTime;
        }
        frameAvailable.Set();
    }

    /// <summary>
    /// Seeks to a specific time and clears the frame queue.
    /// </summary>
    public void Seek(double timeSeconds)
    {
        if (disposed)
        {
            return;
        }

        // Incremented before the state change so a decode already in flight sees a new generation
        // when it tries to enqueue.
        Interlocked.Increment(ref generation);

        lock (stateLock)
        {
            seekTargetTime = timeSeconds;
            seekPending = true;
            currentPlaybackTime = timeSeconds;
        }

        // Clear the end-of-stream hold so decoding continues after the seek.
        needsResume = false;

        frameAvailable.Set();
    }

    /// <summary>
    /// Copies the frame due at the target time to the provided buffer.
    /// Falls back to the last displayed frame; returns false if there is none.
    /// </summary>
    public bool CopyLatestFrame(ref byte[] destBuffer, out int width, out int height, out PixelFormat format, double targetTime)
    {
        lock (queueLock)
        {
            // Pick the newest frame that is due and evict the stale frames in front of it.
            const double playbackSlack = 0.02;

            DecodedFrame? bestFrame = null;
            int removeCount = -1;

            for (int i = 0; i < frameQueue.Count; i++)
            {
                var frame = frameQueue[i];
                if (frame.PresentationTime > targetTime + playbackSlack)
                {
                    break;
                }

                bestFrame = frame;
                removeCount = i;
            }

            // Only frames before the best one are disposed here; the best frame stays queued until
            // it becomes lastDisplayedFrame below.
            if (removeCount > 0)
            {
                for (int i = 0; i < removeCount; i++)
                {
                    frameQueue[i].Dispose();
                }
                frameQueue.RemoveRange(0, removeCount);
            }

            var selectedFrame = bestFrame ?? lastDisplayedFrame;
            if (selectedFrame is null)
            {
                width = 0;
                height = 0;
                format = default;
                return false;
            }

            width = selectedFrame.Width;
            height = selectedFrame.Height;
            format = selectedFrame.Format;

            // Copy to destination buffer
            int frameSize = selectedFrame.TotalBytes;
            // The buffer is reused when large enough and only grown, so callers should pass the
            // same array each time.
            if (destBuffer is null || destBuffer.Length < frameSize)
            {
                destBuffer = new byte[frameSize];
            }

            Buffer.BlockCopy(selectedFrame.Pixels, 0, destBuffer, 0, frameSize);

            // Keep the shown frame as the fallback for refreshes without a new frame.
            if (bestFrame is not null && !ReferenceEquals(bestFrame, lastDisplayedFrame))
            {
                if (frameQueue.Count > 0 && ReferenceEquals(frameQueue[0], bestFrame))
                {
                    frameQueue.RemoveAt(0);
                }

                lastDisplayedFrame?.Dispose();
                lastDisplayedFrame = bestFrame;
            }

            return true;
        }
    }

    public bool CopyLatestFrame(ref byte[] destBuffer, out int width, out int height, out PixelFormat format)
    {
        double currentTime;
        lock (stateLock)
        {
            currentTime = currentPlaybackTime;
        }

        return CopyLatestFrame(ref destBuffer, out width, out height, out format, currentTime);
    }

    // ------------------------------------------------------------------
    // Decoder thread (background loop)
    // ------------------------------------------------------------------

    /// <summary>
    /// Decoder thread main loop.
    /// </summary>
    private void DecoderLoop()
    {
        while (running)
        {
            try
            {
                // Wait for work.
                frameAvailable.WaitOne(2);

                if (!running)
                {
                    break;
                }

                if (paused)
                {
                    frameAvailable.WaitOne(50);

                    continue;
                }

                // Snapshot the pending seek state
                bool pendingSeek;
                double seekTarget;

                lock (stateLock)
                {
                    // Reading and clearing the flag under one lock means a seek is handled once
                    // even if Seek runs concurrently.
                    pendingSeek = seekPending;
                    seekTarget = seekTargetTime;
                    if (pendingSeek)
                    {
                        seekPending = false;
                    }
                }

                if (pendingSeek)
                {
                    SeekAndDecode(seekTarget);
                }
                else
                {
                    double targetTime;
                    lock (stateLock)
                    {
                        targetTime = currentPlaybackTime;
                    }

                    // The next-frame interval is subtracted so the lag check compares against the
                    // last decoded frame rather than the next one.
                    double decodingAhead = decodingPosition - CalculateNextFrameTime();

                    // Check if we need to jump ahead
                    if (targetTime - decodingAhead > FrameDropThreshold)
                    {
                        // Playback is way ahead of decoding - need to seek
                        SeekAndDecode(targetTime);
                    }
                    else
                    {
                        // Normal decode-ahead mode
                        if (needsResume)
                        {
                            frameAvailable.WaitOne(50);

                            continue;
                        }

                        // Check if we should decode more frames
                        if (ShouldDecodeMore(targetTime))
                        {
                            DecodeNextFrame();
                        }
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception)
            {
                // Keep the loop running after a failed decode step.
            }
        }
    }

    /// <summary>
    /// Determines if we should decode more frames ahead.
    /// </summary>
    private bool ShouldDecodeMore(double currentTime)
    {
        lock (queueLock)
        {
            // Don't decode if queue is full
            if (frameQueue.Count >= MaxQueuedFrames)
            {
                return false;
            }
        }

        // Decode if we're getting close to the decoding position
        return decodingPosition - currentTime < DecodeAheadTime;
    }

    /// <summary>
    /// Decodes the next frame in sequence.
    /// </summary>
    private void DecodeNextFrame()
    {
        if (VideoInfo is null)
        {
            return;
        }

        // Captured before decoding so a seek during the slow decode call is detected on enqueue.
        int currentGeneration = generation;
        double timeToDecode = decodingPosition;

        // Reaching the duration stops decoding rather than decoding past the end.
        if (timeToDecode >= VideoInfo.DurationSeconds)
        {
            // Reached end of video
            needsResume = true;

            return;
        }

        try
        {
            // Decode frame
            PixelFrame pixelFrame = decoder.DecodeFrame(timeToDecode);

            if (pixelFrame.Width == 0 || pixelFrame.Height == 0 || pixelFrame.Pixels.IsEmpty)
            {
                // Failed to decode this frame, skip forward and continue.
                decodingPosition += CalculateNextFrameTime();

                return;
            }

            DecodedFrame? gpuFrame = DecodedFrame.FromPixelFrame(pixelFrame, timeToDecode, currentGeneration);

            // Add to queue
            lock (queueLock)
            {
                // Check if we've been invalidated by a seek while decoding
                if (currentGeneration != generation)
                {
                    gpuFrame.Dispose();

                    return;
                }

                frameQueue.Add(gpuFrame);
            }

            // Advance decoding position
            decodingPosition += CalculateNextFrameTime();
        }
        catch (ObjectDisposedException)
        {
            // Decoder disposed during playback, stop decoding
        }
    }

    /// <summary>
    /// Seeks to a time and preloads frames.
    /// </summary>
    private void SeekAndDecode(double timeSeconds)
    {
        // The generation is read before the queue is cleared, so a newer seek arriving mid-call
        // discards this call's preload.
        int currentGeneration = generation;

        // Clear queue
        lock (queueLock)
        {
            foreach (DecodedFrame frame in frameQueue)
            {
                frame.Dispose();
            }

            frameQueue.Clear();
        }

        // Seek decoder
        try
        {
            decoder.Seek(timeSeconds);
            // Preload at least one frame immediately so first play transition has content.
            PixelFrame firstFrame = decoder.DecodeFrame(timeSeconds);

            if (firstFrame.Width > 0 && firstFrame.Height > 0 && !firstFrame.Pixels.IsEmpty)
            {
                DecodedFrame gpuFrame = DecodedFrame.FromPixelFrame(firstFrame, timeSeconds, currentGeneration);

                lock (queueLock)
                {
                    if (currentGeneration == generation)
                    {
                        frameQueue.Add(gpuFrame);
                    }
                    else
                    {
                        gpuFrame.Dispose();
                    }
                }
            }

            // Decoding continues one interval after the seek point, since the seek point frame is
            // already queued.
            decodingPosition = timeSeconds + CalculateNextFrameTime();
            needsResume = false;
        }
        catch (ObjectDisposedException)
        {
            // Decoder disposed during playback, stop decoding
        }
    }

    /// <summary>
    /// Calculates the time between frames based on video FPS.
    /// </summary>
    private double CalculateNextFrameTime()
    {
        // A missing or non-positive frame rate falls back to 1/60 s, which also avoids dividing by
        // zero.
        return VideoInfo is not null && VideoInfo.FramesPerSecond > 0
            ? 1.0 / VideoInfo.FramesPerSecond
            : 1.0 / 60.0; // Default to 60 FPS
    }

    /// <summary>
    /// Disposes of the decoder and its resources.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set before stopping the thread so Initialize, Start and Seek running elsewhere stop
        // early.
        disposed = true;
        running = false;
        frameAvailable.Set();

        // Wait for thread to finish
        if (decoderThread.IsAlive)
        {
            // The join waits at most 500 ms; the queue lock below still guards the frames if the
            // thread has not exited.
            decoderThread.Join(500);
        }

        // Dispose queued frames
        lock (queueLock)
        {
            foreach (DecodedFrame frame in frameQueue)
            {
                frame.Dispose();
            }

            frameQueue.Clear();

            lastDisplayedFrame?.Dispose();
            lastDisplayedFrame = null;
        }

        // The wrapped decoder is disposed last; a decode still running may then throw
        // ObjectDisposedException, which the loop and decode paths catch.
        decoder.Dispose();
        frameAvailable.Dispose();
    }
}
