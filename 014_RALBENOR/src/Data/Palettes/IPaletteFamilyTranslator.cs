using System;
using System.Collections.Generic;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Data.Palettes;

/// <summary>
/// One palette family's byte↔inner mapping: raw DMX bytes in, a <see cref="PaletteValue"/>
/// out, and back. A small, fixture-keyed, pure translator, no global state.
/// </summary>
public interface IPaletteFamilyTranslator
{
    /// <summary>
    /// Each translator serves exactly one attribute family, and this value is its key.
    /// </summary>
    AttributeCategory Family { get; }

    /// <summary>Whether a value of this family can be shared across a selection.</summary>
    bool CanShare { get; }

    /// <summary>
    /// Reads a fixture's live DMX for this family and decodes it to a state.
    /// <paramref name="dmxOf"/> abstracts the byte source.
    /// </summary>
    PaletteValue Capture(FixtureRecord fixture, Func<Guid, byte> dmxOf);

    /// <summary>The shared value — the highest state the whole selection has in common. Only
    /// meaningful when <see cref="CanShare"/> is true; computed at apply time, never stored.</summary>
    PaletteValue SharedOf(IReadOnlyList<PaletteValue> captured);

    /// <summary>Encodes <paramref name="value"/> to each fixture's channel bytes. Best-effort: a state the
    /// fixture's machine doesn't reach lands at the deepest available one and <paramref name="quality"/>
    /// says so.</summary>
    IReadOnlyDictionary<Guid, byte> Apply(PaletteValue value, FixtureRecord fixture, out ApplyQuality quality);
}
