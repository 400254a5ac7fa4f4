// Stand-in for the "HiResolutionTimer" package: a periodic timer whose WaitForTrigger blocks until
// the next period boundary, measured on a Stopwatch (blocking wait for most of the time, spinning
// for the last millisecond); Start, Stop and SetPeriod may come from another thread than the waits.
using System.Diagnostics;

namespace HiResolutionTimer
{
    public interface IHighResolutionTimer : IDisposable
    {
        void SetPeriod(int milliseconds);
        void Start();
        void Stop();
        void WaitForTrigger();
    }

    public sealed class HighResolutionTimer : IHighResolutionTimer
    {
        private readonly Stopwatch _stopwatch = new();
        private readonly ManualResetEventSlim _stopped = new(true);
        // Set by each Start and Stop, so a wait begun before either ends at once (a restart on
        // another thread would otherwise leave it waiting for a boundary of the old run).
        private readonly ManualResetEventSlim _changed = new(false);
        private readonly object _gate = new();
        private long _periodTicks;
        private long _nextTrigger;
        private int _run;
        private bool _disposed;

        public void SetPeriod(int milliseconds)
        {
            if (milliseconds <= 0)
                throw new ArgumentOutOfRangeException(nameof(milliseconds), "The period must be above zero.");
            _periodTicks = milliseconds * Stopwatch.Frequency / 1000;
        }

        public void Start()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_periodTicks <= 0)
                throw new InvalidOperationException("SetPeriod must be called before Start.");
            lock (_gate)
            {
                _stopped.Reset();
                _stopwatch.Restart();
                _nextTrigger = _periodTicks;
                _run++;
                _changed.Set();
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                _stopwatch.Stop();
                _stopped.Set();
                _run++;
                _changed.Set();
            }
        }

        /// <summary>
        /// Blocks until the next period boundary; returns at once when the timer is stopped, or when
        /// the boundary has already passed.
        /// </summary>
        public void WaitForTrigger()
        {
            long trigger;
            int run;
            lock (_gate)
            {
                if (_stopped.IsSet)
                    return;
                // A caller late for its ticks (its thread held off the processor) gets each one at once, one
                // a call, so a run triggers once a period on average however late its thread was scheduled.
                trigger = _nextTrigger;
                _nextTrigger += _periodTicks;
                run = _run;
                _changed.Reset();
            }
            while (true)
            {
                long remaining = trigger - _stopwatch.ElapsedTicks;
                if (remaining <= 0 || Volatile.Read(ref _run) != run)
                    break;
                int milliseconds = (int)(remaining * 1000 / Stopwatch.Frequency);
                if (milliseconds > 1)
                    _changed.Wait(milliseconds - 1);
                else
                    Thread.SpinWait(50);
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            Stop();
            _stopped.Dispose();
            _changed.Dispose();
            _disposed = true;
        }
    }
}
