/*
 * Read-only beat-tracking state: phase, tempo, confidence, frame count, dominant and trigger
 * frequency bands, with onset strengths copied into a caller-supplied span.
 */
namespace RALBENOR.Audio;

public interface IBeatDetectorOutput
{
    double BeatPhase { get; }

    double TempoBpm { get; }

    double Confidence { get; }

    long FramesProcessed { get; }

    int DominantBandIndex { get; }

    double DominantBandFreqLow { get; }

    double DominantBandFreqHigh { get; }

    double TriggerFreqLow { get; }

    double TriggerFreqHigh { get; }

    double TriggerConvergence { get; }

    void GetOnsetStrengths(Span<double> output);
}
