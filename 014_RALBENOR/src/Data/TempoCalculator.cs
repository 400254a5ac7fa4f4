using System.Reactive.Linq;
using System.Reactive.Subjects;
using CircularBuffer;

namespace RALBENOR.Data;

/// <summary>
/// Estimates the live tempo (BPM) by observing intervals between successive
/// taps — typically driven by a tap-tempo button or a host beat signal.
/// </summary>
public sealed class TempoCalculator : ITempoCalculator
{
    /// <summary>
    /// Stream of TimeInfo values. Subscribers receive a new TimeInfo each time AddOneBeat()
    /// produces a new BPM or SetTempo() is called.
    /// </summary>
    public IObservable<TimeInfo> TimeUpdated => _timeUpdatedSubject.AsObservable();

    /// <summary>
    /// Pushes happen on the calling thread, so subscribers run synchronously inside AddOneBeat and
    /// SetTempo.
    /// </summary>
    private readonly Subject<TimeInfo> _timeUpdatedSubject = new();

    private readonly CircularBuffer<double> _tapSpeeds;
    private readonly TimeProvider _timeProvider;
    private long? _lastTapTicks;

    private const int BufferSize = 16;
    /// <summary>
    /// Taps closer than 50 ms are ignored and gaps over 3000 ms reset the average, which bounds
    /// accepted tempos to 60000/3000 = 20 BPM and 60000/50 = 1200 BPM.
    /// </summary>
    private const long MillisecondsBarrierLow = 50;
    private const long MillisecondsBarrierHigh = 3000;

    public TempoCalculator(TimeProvider clock)
    {
        _timeProvider = clock ?? throw new ArgumentNullException(nameof(clock));
        _tapSpeeds = new CircularBuffer<double>(capacity: BufferSize);
    }

    public double AddOneBeat()
    {
        var nowTicks = _timeProvider.GetTimestamp();
        
        // First beat - initialize
        if (_lastTapTicks == null)
        {
            _lastTapTicks = nowTicks;
            return 0; // No BPM to calculate yet
        }
        
        // Truncated to whole milliseconds; this can never reach the division as zero, because
        // anything under 50 returns first.
        var millisecondsDelta = (long)_timeProvider.GetElapsedTime(_lastTapTicks.Value, nowTicks).TotalMilliseconds;
        
        var barrierLow = MillisecondsBarrierLow;
        var barrierHigh =  MillisecondsBarrierHigh;

        // Too fast - accumulating jitter, return current BPM without resetting
        if (millisecondsDelta < barrierLow)
        {
            // The last tap time is deliberately left alone, so the next interval is measured from
            // the last accepted tap; nothing is emitted.
            return _tapSpeeds.IsEmpty ? 0 : _tapSpeeds.Sum() / _tapSpeeds.Size;
        }

        // Updated before the slow check, so a too-slow tap becomes the first tap of a new
        // sequence.
        _lastTapTicks = nowTicks;
        
        // Too slow - gap between taps is too large, start over
        if (millisecondsDelta > barrierHigh)
        {
            _tapSpeeds.Clear();
            return 0;
        }

        // A 500 ms interval gives 120 BPM.
        var tapSpeed = 60000d / millisecondsDelta;
        
        _tapSpeeds.PushBack(tapSpeed);
        // Averages the per-tap BPM values of the last 16 accepted intervals, not the intervals
        // themselves.
        var beatSpeed = _tapSpeeds.Sum() / _tapSpeeds.Size;
        
        // Emit TimeInfo with the new BPM
        var timeInfo = new TimeInfo
        {
            bpm = beatSpeed,
            ppq = 0
        };
        
        _timeUpdatedSubject.OnNext(timeInfo);
        
        return beatSpeed;
    }

    public void SetTempo(TimeInfo timeInfo)
    {
        _timeUpdatedSubject.OnNext(timeInfo);
    }
}
