/*
 * Record holding nine Oscillator slots; record equality compares the array reference, not its
 * contents.
 */
using RALBENOR.Data.Models;

namespace RALBENOR.Data;

public sealed record OscillationManager
{
    public Oscillator[] Oscillators { get; init; } = new Oscillator[9];
}
