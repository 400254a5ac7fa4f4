namespace RALBENOR.Midi;

/// <summary>
/// A record structure for holding information about the result of selecting/selection a midi input device.
/// </summary>
/// <param name="Port">The midi input device that has been selected.</param>
/// <param name="Succeeded">A value indicating if selecting the midi port input device ultimately succeeded or not.</param>
public sealed record MidiInputSelection(MidiPortItem Port, bool Succeeded);
