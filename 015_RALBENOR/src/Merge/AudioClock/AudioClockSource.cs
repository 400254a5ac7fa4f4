using System;
using System.Threading;
using RALBENOR.Audio;
using RALBENOR.Utils.Analytics;

namespace RALBENOR.Merge.AudioClock;

/// <summary>
/// Lock states for the audio clock's music-lock machine.
/// </summary>
public enum AudioClockLockState
{
    /// <summary>Watching for a confident, stable tempo. No clock yet.</summary>
    Searching,

    /// <summary>Clock engaged on confident music; tempo and phase being tracked.</summary>
    Locked,

    /// <summary>Music stopped or became noise; clock holds the last good tempo and phase.</summary>
    Freewheeling,

    /// <summary>Clock engaged and converging on a changed tempo; treated like Locked.</summary>
    Slewing
}

/// <summary>
/// One block of the audio clock consumed by the clock generator.
/// </summary>
/// <param name="Engaged">True when the clock should drive output this block.</param>
/// <param name="Bpm">Detected tempo in beats per minute.</param>
/// <param name="BeatPhase">Fractional beat position in [0, 1): 0 is a beat, 0.5 is the offbeat.</param>
/// <param name="CorrectPhase">True when the clock should hard-correct its phase to BeatPhase;
/// false when it should coast on its own tempo.</param>
/// <param name="RealignRequested">True once after an operator re-align request.</param>
public readonly record struct AudioClockSample(
    bool Engaged,
    double Bpm,
    double BeatPhase,
    bool CorrectPhase,
    bool RealignRequested);

/// <summary>
/// Music-lock state machine over beat detector output.
/// Search, then Lock on confident stable tempo; Freewheel on music loss, coasting on the
/// held tempo and phase until music returns, at which point it re-locks immediately.
/// </summary>
public sealed class AudioClockSource : IAudioClockSource, IAudioTempoClock
{
    /// <summary>
    /// Hysteresis: locking needs 0.55, but once locked the clock holds down to 0.35, so confidence
    /// wavering between the two does not flap the state.
    /// </summary>
    private const double lockConfidence = 0.55;
    private const double holdConfidence = 0.35;
    /// <summary>
    /// Inclusive range; a tempo outside 60 to 200 BPM counts as unusable regardless of confidence.
    /// </summary>
    private const double minTempoBpm = 60.0;
    private const double maxTempoBpm = 200.0;

    // FramesProcessed stops advancing once the capture source is torn down or replaced.
    // After this many consecutive blocks with no FramesProcessed advancement, treat the
    // detector as stale and freewheel.
    private const int staleFramesThreshold = 8;

    private readonly Func<IAudioLevelSource> audioProvider;
    private readonly Func<bool> isEnabled;

    // LockState is mutated on the audio thread inside TryGetSample and may be read from
    // other threads; volatile keeps that cross-thread read current with the write.
    private volatile AudioClockLockState state;
    private double lastTempoBpm;
    private double lastBeatPhase;
    private int reAlignRequested;

    // Stale-detection state: fields are mutated on the audio thread inside TryGetSample only.
    private long lastFramesProcessed = -1L;
    private int staleCount;

    /// <summary>Current lock state.</summary>
    public AudioClockLockState LockState => state;

    private EventHandler<AudioClockLockState> lockStateChanged;

    /// <summary>
    /// Fires when the music-lock state changes. Raised on the audio thread.
    /// </summary>
    public event EventHandler<AudioClockLockState> LockStateChanged
    {
        // Lock-free add and remove: the loop retries until no other thread changed the delegate
        // between reading and swapping it.
        add
        {
            EventHandler<AudioClockLockState> currentHandler;
            EventHandler<AudioClockLockState> updatedHandler;
            do
            {
                currentHandler = lockStateChanged;
                updatedHandler = (EventHandler<AudioClockLockState>)Delegate.Combine(currentHandler, value);
            }

            while (Interlocked.CompareExchange(ref lockStateChanged, updatedHandler, currentHandler) != currentHandler);
        }
        remove
        {
            EventHandler<AudioClockLockState> currentHandler;
            EventHandler<AudioClockLockState> updatedHandler;
            do
            {
                currentHandler = lockStateChanged;
                updatedHandler = (EventHandler<AudioClockLockState>)Delegate.Remove(currentHandler, value);
            }

            while (Interlocked.CompareExchange(ref lockStateChanged, updatedHandler, currentHandler) != currentHandler);
        }
    }

    /// <summary>
    /// Creates a clock source.
    /// </summary>
    /// <param name="audioProvider">Supplier of the shared capture source; null when audio is off.</param>
    /// <param name="isEnabled">Gate read on the audio thread; defaults to always enabled.</param>
    public AudioClockSource(Func<IAudioLevelSource> audioProvider, Func<bool> isEnabled = null)
    {
        this.audioProvider = audioProvider ?? throw new ArgumentNullException(nameof(audioProvider));
        this.isEnabled = isEnabled ?? (() => true);
    }

    /// <summary>
    /// Re-aligns the clock's beat to the next detected accent on the next block (operator
    /// "re-sync to music now" control). Thread-safe; consumed once on the audio thread.
    /// </summary>
    public void RequestRealign()
    {
        // Repeated requests before the next block collapse into one.
        _ = Interlocked.Exchange(ref reAlignRequested, 1);
    }

    // Raised on the audio thread; reads of LockState are safe there.
    private void setLockState(AudioClockLockState value, string reason)
    {
        if (state == value)
        {
            return;
        }

        // The breadcrumb is dropped before the state changes, so its text records the old and new
        // state.
        Breadcrumbs.Drop("Audio", "AudioClockState", $"{state}->{value} {reason}");
        state = value;
        // Handlers run synchronously on the audio thread, so slow work in a handler delays the
        // block.
        lockStateChanged?.Invoke(this, value);
    }

    /// <summary>
    /// Produces the current clock sample.
    /// Must be called on the audio thread once per captured block.
    /// </summary>
    /// <returns>True when a sample was produced (always in the current design).</returns>
    public bool TryGetSample(out AudioClockSample sample)
    {
        // Consumed before the detector checks so the request is delivered even on a disengaged
        // sample.
        bool realign = Interlocked.Exchange(ref reAlignRequested, 0) == 1;

        // Both the gate and the provider are queried each block, so turning audio off takes effect
        // on the next block.
        IBeatDetectorOutput detector = isEnabled() ? audioProvider()?.BeatDetection : null;
        if (detector is null)
        {
            // Audio or clock disengaged: clear any lock and emit the null sample.
            lastFramesProcessed = -1L;
            staleCount = 0;
            // Zeroing the held tempo makes a later stale run emit disengage instead of
            // freewheeling on an old tempo.
            lastTempoBpm = 0.0;
            lastBeatPhase = 0.0;
            setLockState(AudioClockLockState.Searching, "clock off or no detector");
            sample = new AudioClockSample(false, 0.0, 0.0, false, realign);
            return true;
        }

        // Stale-frame watchdog: if we see no FramesProcessed advancement for
        // staleFramesThreshold consecutive blocks, treat the detector as stale and
        // freewheel from the last known-good tempo.
        long currentFrames = detector.FramesProcessed;
        if (currentFrames != lastFramesProcessed)
        {
            lastFramesProcessed = currentFrames;
            staleCount = 0;
        }
        else if (staleCount < staleFramesThreshold)
        {
            // Capped at the threshold so the count cannot overflow during a long silence.
            staleCount++;
        }

        if (staleCount >= staleFramesThreshold)
        {
            // Example: the detector stalls before any lock, so the held tempo is 0 and output
            // stays off.
            if (lastTempoBpm <= 0.0)
            {
                // Never locked — nothing to hold; emit disengage.
                sample = new AudioClockSample(false, 0.0, 0.0, false, realign);
                return true;
            }

            setLockState(AudioClockLockState.Freewheeling, "music stopped");
            sample = new AudioClockSample(true, lastTempoBpm, lastBeatPhase, false, realign);
            return true;
        }

        double confidence = detector.Confidence;
        double tempoBpm = detector.TempoBpm;
        double beatPhase = detector.BeatPhase;
        bool tempoConfident = tempoBpm >= minTempoBpm && tempoBpm <= maxTempoBpm;

        switch (state)
        {
            case AudioClockLockState.Searching:
                if (confidence >= lockConfidence && tempoConfident)
                {
                    lastTempoBpm = tempoBpm;
                    lastBeatPhase = beatPhase;
                    setLockState(AudioClockLockState.Locked, $"engaged conf={confidence:F2} bpm={tempoBpm:F1}");

                    // Hard-correct to the first beat so the clock starts on-beat, not coasting from 0.
                    sample = new AudioClockSample(true, tempoBpm, beatPhase, true, realign);
                    return true;
                }

                sample = new AudioClockSample(false, 0.0, 0.0, false, realign);
                return true;
            case AudioClockLockState.Locked:
                if (confidence < holdConfidence || !tempoConfident)
                {
                    setLockState(AudioClockLockState.Freewheeling, $"confidence drop conf={confidence:F2} bpm={tempoBpm:F1}");
                    sample = new AudioClockSample(true, lastTempoBpm, lastBeatPhase, false, realign);
                    return true;
                }

                // Between 0.35 and 0.55 the live tempo is still output, but not saved as the held
                // value, so freewheel falls back to the last high-confidence reading.
                if (confidence >= lockConfidence)
                {
                    lastTempoBpm = tempoBpm;
                    lastBeatPhase = beatPhase;
                }

                sample = new AudioClockSample(true, tempoBpm, beatPhase, true, realign);
                return true;
            case AudioClockLockState.Freewheeling:
            default:
                if (confidence >= lockConfidence && tempoConfident)
                {
                    lastTempoBpm = tempoBpm;
                    lastBeatPhase = beatPhase;
                    setLockState(AudioClockLockState.Locked, $"re-locked conf={confidence:F2} bpm={tempoBpm:F1}");
                    sample = new AudioClockSample(true, tempoBpm, beatPhase, true, realign);
                    return true;
                }

                // Freewheel stays engaged indefinitely, coasting without phase correction, until
                // confidence reaches 0.55 or the detector goes away.
                sample = new AudioClockSample(true, lastTempoBpm, lastBeatPhase, false, realign);
                return true;
        }
    }
}
