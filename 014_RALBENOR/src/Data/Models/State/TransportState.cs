/*
 * Immutable transport snapshot: tempo defaults to 120 BPM, position to zero and playback to
 * stopped.
 */
namespace RALBENOR.Data.Models.State;

[GenerateImmutable]
public sealed partial record TransportState
{
    private readonly double bpm = 120;

    public double Bpm
    {
        get => bpm;
        init => bpm = value;
    }

    public double PpqPosition { get; init; } = 0.0;
    public bool IsPlaying { get; init; } = false;
}
