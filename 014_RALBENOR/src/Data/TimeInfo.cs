/*
 * Immutable init-only record of three doubles, bpm, bar and ppq, compared by value like any
 * record.
 */
namespace RALBENOR.Data;

/// <summary>
/// Represents a time information record containing a BPM (beats per minute),
/// bar, and ppq (pulses per quarter note).
/// </summary>
public record TimeInfo
{
    public double bpm { get; init; }

    public double bar { get; init; }

    public double ppq { get; init; }
}
