using System.Runtime.InteropServices;

// The LinuxFrameTimer P/Invokes libc's `clock_gettime` and `clock_nanosleep`
// directly with DllImport; the P/Invoke analyzer flags this.
#pragma warning disable SYSLIB1054

namespace RALBENOR.Rendering.Timing;

/// <summary>
/// Factory for platform-optimal frame timers. Selects the best available timer for the current OS.
/// </summary>
public static class FrameTimer
{
    /// <summary>
    /// Creates the frame timer for the current platform (Windows, macOS or Linux).
    /// Falls back to ManagedFrameTimer if the platform-specific timer fails or the OS is not recognized.
    /// </summary>
    /// <returns>An IFrameTimer for the current platform</returns>
    public static IFrameTimer Create()
    {
        try
        {
            // A constructor that throws, such as LinuxFrameTimer when the monotonic clock is
            // missing, is caught below and falls back to the managed timer.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return new WindowsFrameTimer();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return new MacOsFrameTimer();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return new LinuxFrameTimer();
        }
        catch
        {
            // Platform-specific timer unavailable, fall through to managed timer
        }

        return CreateManaged();
    }

    /// <summary>
    /// Creates a managed frame timer as fallback when platform-specific timers are unavailable.
    /// </summary>
    /// <returns>An IFrameTimer using portable .NET APIs</returns>
    public static IFrameTimer CreateManaged()
    {
        return new ManagedFrameTimer();
    }
}

/// <summary>
/// Linux implementation using clock_nanosleep for high precision timing.
/// Uses CLOCK_MONOTONIC which is immune to system clock adjustments (NTP, DST, etc.).
/// </summary>
public sealed class LinuxFrameTimer : IFrameTimer
{
    private const string LibC = "libc";
    private const int ClockMonotonic = 1;
    private const int TimerAbsTime = 1;
    private const long NanosecondsPerSecond = 1000000000L;
    private const long NanosecondsPerMillisecond = 1000000L;
    /// <summary>
    /// A ring buffer of 60 samples, so ActualFps averages at most the last 60 frames.
    /// </summary>
    private const int SampleCapacity = 60;

    private readonly object _lock = new();
    private readonly double[] _frameTimeSamples = new double[SampleCapacity];

    private int _sampleIndex = 0;
    private int _sampleCount = 0;
    private double _targetFps;
    private long _frameIntervalNs;
    private Timespec _nextFrameTime;
    private Timespec _lastFrameTimestamp;
    private bool _isFirstFrame = true;

    [DllImport(LibC, EntryPoint = "clock_gettime", SetLastError = true)]
    private static extern int clock_gettime(int clockId, ref Timespec time);

    [DllImport(LibC, EntryPoint = "clock_nanosleep", SetLastError = true)]
    private static extern int clock_nanosleep(int clockId, int flags, ref Timespec request, IntPtr remain);

    /// <summary>Initializes a new instance of the <see cref="LinuxFrameTimer"/> class.</summary>
    public LinuxFrameTimer()
    {
        Timespec now = default;
        if (clock_gettime(ClockMonotonic, ref now) != 0)
            throw new PlatformNotSupportedException(
                "clock_gettime(CLOCK_MONOTONIC) failed with errno " + Marshal.GetLastWin32Error());
    }
    /// <summary>
    /// Gets the target frames per second.
    /// </summary>
    /// <value>Frame rate in FPS (e.g., 120.0).</value>
    /// <remarks>Thread-safe.</remarks>
    public double TargetFps
    {
        get
        {
            lock (_lock)
                return _targetFps;
        }
    }

    /// <summary>
    /// Gets the actual measured frames per second.
    /// </summary>
    /// <value>Estimated FPS based on recent frame timing samples.</value>
    /// <remarks>Thread-safe. Returns 0.0 before any sample has been collected.</remarks>
    public double ActualFps
    {
        get
        {
            lock (_lock)
            {
                if (_sampleCount == 0)
                    return 0.0;
                // Until the ring has wrapped, only the filled slots are averaged. After it wraps,
                // all 60 are used.
                var sampleCount = Math.Min(_sampleCount, _frameTimeSamples.Length);
                var totalFrameTimeMs = 0.0;
                for (var i = 0; i < sampleCount; i++)
                    totalFrameTimeMs += _frameTimeSamples[i];
                var averageFrameTimeMs = totalFrameTimeMs / sampleCount;
                // Example: samples averaging 8.33 ms give 1000 / 8.33, roughly 120 FPS.
                return averageFrameTimeMs > 0 ? 1000.0 / averageFrameTimeMs : 0.0;
            }
        }
    }

    /// <summary>
    /// Gets the target frame time in milliseconds.
    /// </summary>
    /// <value>Expected milliseconds per frame (e.g., 8.33ms for 120 FPS).</value>
    /// <remarks>Thread-safe.</remarks>
    public double TargetFrameTimeMs
    {
        get
        {
            lock (_lock)
                return _frameIntervalNs / 1000000.0;
        }
    }

    /// <summary>
    /// Gets the last measured frame interval in milliseconds.
    /// </summary>
    /// <value>Frame time of the most recent completed frame, or 0.0 if no frames yet.</value>
    /// <remarks>Thread-safe.</remarks>
    public double FrameTimeMs
    {
        get
        {
            lock (_lock)
            {
                if (_sampleCount == 0)
                    return 0.0;
                const int capacity = 60;
                // Adding the capacity before the modulo keeps the result non-negative when
                // _sampleIndex is 0, which selects slot 59.
                var latestIndex = (_sampleIndex - 1 + capacity) % capacity;
                return _frameTimeSamples[latestIndex];
            }
        }
    }

    /// <summary>
    /// Sets the target frame rate for frame timing measurements.
    /// </summary>
    /// <param name="fps">Target frame rate in frames per second.</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if fps is not positive.</exception>
    /// <remarks>Thread-safe. Changing target resets the initialized state.</remarks>
    public void SetTargetFps(double fps)
    {
        if (fps <= 0)
            throw new ArgumentOutOfRangeException(nameof(fps), "Target FPS must be positive.");
        lock (_lock)
        {
            _targetFps = fps;
            // 1 / fps seconds == 1e9 / fps nanoseconds.
            _frameIntervalNs = (long)(1000000000.0 / fps);
            // The next BeginFrame re-anchors the deadline to the current time instead of measuring
            // against the old interval.
            _isFirstFrame = true;
        }
    }

    /// <summary>
    /// Marks the beginning of a frame for FPS measurement.
    /// </summary>
    /// <remarks>
    /// Call at the start of each frame to track actual frame timing.
    /// ActualFps will reflect the measured frame rate based on recent samples.
    /// </remarks>
    public void BeginFrame()
    {
        // The clock is read outside the lock, so waiting for the lock does not delay the
        // timestamp.
        var now = ReadMonotonicTimeNs();

        lock (_lock)
        {
            if (_isFirstFrame)
            {
                // The first frame only sets the deadline and records no sample, so ActualFps stays
                // 0 until the second frame.
                _nextFrameTime = AddNanoseconds(now, _frameIntervalNs);
                _isFirstFrame = false;
            }
            else
            {
                // The sample measures the time since the previous frame began.
                var deltaNs = SubtractTimespec(now, _lastFrameTimestamp);
                var frameTimeMs = deltaNs / (double)NanosecondsPerMillisecond;

                _frameTimeSamples[_sampleIndex] = frameTimeMs;
                _sampleIndex = (_sampleIndex + 1) % SampleCapacity;
                _sampleCount++;
            }

            _lastFrameTimestamp = now;
        }
    }

    /// <summary>
    /// Gets the time until the next frame should be rendered.
    /// </summary>
    /// <value>TimeSpan remaining before next frame deadline, or TimeSpan.Zero if the frame is overdue.</value>
    /// <remarks>Thread-safe. Use this to determine if frame rate limiting is needed.</remarks>
    public TimeSpan TimeUntilNextFrame
    {
        get
        {
            Timespec next;
            lock (_lock)
                next = _nextFrameTime;
            var remainingNs = SubtractTimespec(next, ReadMonotonicTimeNs());
            return remainingNs <= 0
                ? TimeSpan.Zero
                : TimeSpan.FromTicks(remainingNs / 100);
        }
    }

    /// <summary>
    /// Waits until the next frame deadline using clock_nanosleep for precise timing.
    /// </summary>
    /// <remarks>
    /// Sleeps until the monotonic deadline (TIMER_ABSTIME), so late returns from a
    /// previous sleep are absorbed rather than accumulated. No busy-wait.
    /// </remarks>
    public void WaitForNextFrame()
    {
        Timespec deadline;
        long frameIntervalNs;
        lock (_lock)
        {
            deadline = _nextFrameTime;
            frameIntervalNs = _frameIntervalNs;
        }

        // The return code is ignored. If the sleep is interrupted or fails, the deadline still
        // advances and this frame simply returns early.
        clock_nanosleep(ClockMonotonic, TimerAbsTime, ref deadline, IntPtr.Zero);

        // Advance the deadline by one frame interval for the next frame.
        lock (_lock)
            _nextFrameTime = AddNanoseconds(_nextFrameTime, frameIntervalNs);
    }

    /// <summary>
    /// Releases resources. No-op on Linux.
    /// </summary>
    public void Dispose()
    {
    }

    private Timespec ReadMonotonicTimeNs()
    {
        Timespec ts = default;
        if (clock_gettime(ClockMonotonic, ref ts) != 0)
            throw new InvalidOperationException(
                "clock_gettime failed with errno " + Marshal.GetLastWin32Error());
        return ts;
    }

    private Timespec SubtractNanoseconds(Timespec a, long ns)
    {
        return AddNanoseconds(a, -ns);
    }

    private static Timespec AddNanoseconds(Timespec a, long ns)
    {
        var newNsec = a.Nanoseconds + ns;
        var newSec = a.Seconds;
        // The loops normalise the nanosecond field into 0 to 999,999,999. For example, 0 s and
        // 1,200,000,000 ns becomes 1 s and 200,000,000 ns.
        while (newNsec >= NanosecondsPerSecond)
        {
            newNsec -= NanosecondsPerSecond;
            newSec++;
        }

        while (newNsec < 0)
        {
            newNsec += NanosecondsPerSecond;
            newSec--;
        }

        return new Timespec {Seconds = newSec, Nanoseconds = newNsec};
    }

    private static long SubtractTimespec(Timespec a, Timespec b)
    {
        var diffSec = a.Seconds - b.Seconds;
        var diffNsec = a.Nanoseconds - b.Nanoseconds;
        // The result is signed. A negative value means a is earlier than b.
        return diffSec * NanosecondsPerSecond + diffNsec;
    }

    private struct Timespec
    {
        public long Seconds;
        public long Nanoseconds;
    }
}
