// Stand-in for the "HiResolutionTimer" package: a periodic timer whose WaitForTrigger blocks until
// the next period boundary, measured on a Stopwatch (blocking wait for most of the time, spinning
// for the last millisecond).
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
        private long _periodTicks;
        private long _nextTrigger;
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
            _stopped.Reset();
            _stopwatch.Restart();
            _nextTrigger = _periodTicks;
        }

        public void Stop()
        {
            _stopwatch.Stop();
            _stopped.Set();
        }

        /// <summary>
        /// Blocks until the next period boundary; returns at once when the timer is stopped. A late
        /// caller skips the boundaries already passed.
        /// </summary>
        public void WaitForTrigger()
        {
            if (_stopped.IsSet)
                return;
            long now = _stopwatch.ElapsedTicks;
            if (now >= _nextTrigger)
                _nextTrigger += ((now - _nextTrigger) / _periodTicks + 1) * _periodTicks;
            while (true)
            {
                long remaining = _nextTrigger - _stopwatch.ElapsedTicks;
                if (remaining <= 0 || _stopped.IsSet)
                    break;
                int milliseconds = (int)(remaining * 1000 / Stopwatch.Frequency);
                if (milliseconds > 1)
                    _stopped.Wait(milliseconds - 1);
                else
                    Thread.SpinWait(50);
            }
            _nextTrigger += _periodTicks;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            Stop();
            _stopped.Dispose();
            _disposed = true;
        }
    }
}
