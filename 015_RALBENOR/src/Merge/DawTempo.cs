using System.Reactive;
using System.Reactive.Subjects;

namespace RALBENOR.Merge;

/// <summary>
/// Process-wide record of the host DAW's current tempo while the show plays.
/// </summary>
public sealed class DawTempo : IDisposable
{
    /// <summary>
    /// Used by Bpm.
    /// </summary>
    private double _bpm = double.NaN;

    /// <summary>
    /// Used by Changed.
    /// </summary>
    private readonly Subject<Unit> _changes = new();

    /// <summary>
    /// Most recent host BPM, or <see langword="null"/> when stopped / never reported.
    /// </summary>
    public double? Bpm
    {
        get
        {
            // NaN stands for "no tempo". The volatile read gives other threads the latest written
            // value.
            double v = Volatile.Read(in _bpm);
            return double.IsNaN(v) ? null : v;
        }
    }
    /// <summary>
    /// Fires after every published change.
    /// </summary>
    public IObservable<Unit> Changed => _changes;

    /// <summary>
    /// Publishes a new host BPM. No-op on non-positive or unchanged values.
    /// </summary>
    public void Play(double bpm)
    {
        // Written as a negated comparison so that NaN is rejected as well as zero and negative
        // values.
        if (!(bpm > 0)) return;
        // Repeating the same tempo raises no event. The read and the write are separate steps, so
        // concurrent callers can both publish.
        if (Volatile.Read(in _bpm).Equals(bpm)) return;
        Volatile.Write(ref _bpm, bpm);
        _changes.OnNext(Unit.Default);
    }

    /// <summary>
    /// Clears the BPM when the DAW stops. No-op when already stopped.
    /// </summary>
    public void Stop()
    {
        if (double.IsNaN(Volatile.Read(in _bpm))) return;
        Volatile.Write(ref _bpm, double.NaN);
        _changes.OnNext(Unit.Default);
    }
    /// <summary>
    /// After disposal, Play and Stop will throw when they try to publish a change.
    /// </summary>
    public void Dispose() => _changes.Dispose();
}
