/*
 * Declares a read-only view of analysed audio: four band levels, an active flag, per-index trigger
 * levels, an optional spectrum snapshot and beat-detection state.
 */
using RALBENOR.Audio.Interop;

namespace RALBENOR.Audio;

public enum TriggerMode
{
    Level = 0,
    Beat = 1
}

public interface IAudioLevelSource
{
    double AudioSub { get; }
    double AudioLow { get; }
    double AudioMid { get; }
    double AudioHi { get; }
    bool IsActive { get; }

    double GetTriggerLevel(int triggerIndex);

    ReadOnlyMemory<float>? GetSpectrumSnapshot();

    IBeatDetectorOutput BeatDetection { get; }
}
