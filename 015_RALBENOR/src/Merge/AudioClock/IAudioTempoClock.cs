/*
 * Declares a sample source polled with a try-pattern, and a tempo clock that reports changes to
 * its lock state.
 */
namespace RALBENOR.Merge.AudioClock;

public interface IAudioClockSource
{
    bool TryGetSample(out AudioClockSample sample);
}

public interface IAudioTempoClock
{
    AudioClockLockState LockState { get; }

    event EventHandler<AudioClockLockState> LockStateChanged;

    void RequestRealign();
}
