/*
 * Immutable records describe an oscillator library: the library starts with an empty oscillator
 * list, and each entry carries numeric parameters, a name that defaults to empty, and a function.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State;

public sealed record OscillationLibraryState {
    public OscillationLibraryState() {
        Oscillators = [];
    }

    public ImmutableArrayWithValueSemantics<OscillatorInLibraryState> Oscillators { get; init; }
}

public sealed record OscillatorInLibraryState {
    public OscillatorInLibraryState() {
        Name = string.Empty;
    }

    public double Amount { get; init; }
    public double Chase { get; init; }
    public string Name { get; init; }
    public double Phase { get; init; }
    public double Shape { get; init; }
    public double Speed { get; init; }
    /// <summary>
    /// Unlike the other members, Func has a public setter, so it can be changed after the record is
    /// built.
    /// </summary>
    public OscillationFunc Func { get; set; } = default!;
}
