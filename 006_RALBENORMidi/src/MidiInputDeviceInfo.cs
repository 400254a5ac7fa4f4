namespace RALBENOR.Midi {
    /// <summary>
    /// Informationen zu einem MIDI-Eingabegerät.
    /// </summary>
    /// <param name="Id">Eindeutige ID des MIDI-Eingabegeräts.</param>
    /// <param name="Name">Bezeichnung des MIDI-Eingabegeräts.</param>
    public sealed record MidiInputDeviceInfo(string Id, string Name);
}
