using System.Diagnostics;

namespace RALBENOR.Rendering.Timing;

/// <summary>
/// Frame timer on <see cref="Stopwatch"/> time: it sleeps for most of the remaining frame and
/// spins the last stretch, so deadlines hold on any platform. The platform timers derive from
/// it and only replace the coarse sleep.
/// </summary>
public class ManagedFrameTimer : IFrameTimer
{
    private const int SampleCapacity = 60;

    /// <summary>The part of the wait left to spinning, because a sleep can overshoot by this much.</summary>
    private static readonly long SpinTicks = Stopwatch.Frequency / 500;

    private readonly object _lock = new();
    private readonly double[] _frameTimeSamples = new double[SampleCapacity];
    private int _sampleIndex;
    private int _sampleCount;
    private long _frameIntervalTicks = Stopwatch.Frequency / 60;
    private long _nextFrameTime;
    private long _lastFrameTime;
    private bool _isFirstFrame = true;

    public double ActualFps
    {
        get
        {
            lock (_lock)
            {
                if (_sampleCount == 0)
                    return 0.0;
                int count = Math.Min(_sampleCount, SampleCapacity);
                double total = 0;
                for (int i = 0; i < count; i++)
                    total += _frameTimeSamples[i];
                double average = total / count;
                return average > 0 ? 1000.0 / average : 0.0;
            }
        }
    }

    public double FrameTimeMs
    {
        get
        {
            lock (_lock)
                return _sampleCount == 0 ? 0.0 : _frameTimeSamples[(_sampleIndex - 1 + SampleCapacity) % SampleCapacity];
        }
    }

    public double TargetFrameTimeMs
    {
        get
        {
            lock (_lock)
                return _frameIntervalTicks * 1000.0 / Stopwatch.Frequency;
        }
    }

    public TimeSpan TimeUntilNextFrame
    {
        get
        {
            long next;
            lock (_lock)
                next = _nextFrameTime;
            long remaining = next - Stopwatch.GetTimestamp();
            return remaining <= 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(0, remaining);
        }
    }

    public void SetTargetFps(double fps)
    {
        if (fps <= 0)
            throw new ArgumentOutOfRangeException(nameof(fps), "Target FPS must be positive.");
        lock (_lock)
        {
            _frameIntervalTicks = (long)(Stopwatch.Frequency / fps);
            _isFirstFrame = true;
        }
    }

    public void BeginFrame()
    {
        long now = Stopwatch.GetTimestamp();
        lock (_lock)
        {
            long last = _lastFrameTime;
            _lastFrameTime = now;
            if (_isFirstFrame)
            {
                _nextFrameTime = now + _frameIntervalTicks;
                _isFirstFrame = false;
                return;
            }

            // The time since the previous frame began.
            _frameTimeSamples[_sampleIndex] = (now - last) * 1000.0 / Stopwatch.Frequency;
            _sampleIndex = (_sampleIndex + 1) % SampleCapacity;
            _sampleCount++;
        }
    }

    public void WaitForNextFrame()
    {
        long deadline, interval;
        lock (_lock)
        {
            deadline = _nextFrameTime;
            interval = _frameIntervalTicks;
        }

        long remaining = deadline - Stopwatch.GetTimestamp();
        if (remaining > SpinTicks)
            Sleep(Stopwatch.GetElapsedTime(0, remaining - SpinTicks));
        while (Stopwatch.GetTimestamp() < deadline)
            Thread.SpinWait(64);

        lock (_lock)
        {
            _nextFrameTime += interval;
            // After a long stall the deadline restarts from now instead of racing to catch up.
            long now = Stopwatch.GetTimestamp();
            if (_nextFrameTime < now)
                _nextFrameTime = now + interval;
        }
    }

    /// <summary>Coarse wait for the bulk of the remaining frame time.</summary>
    protected virtual void Sleep(TimeSpan duration) => Thread.Sleep(duration);

    public virtual void Dispose()
    {
    }
}
