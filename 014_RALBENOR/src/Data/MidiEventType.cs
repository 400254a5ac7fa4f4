namespace RALBENOR.Data;

/// <summary>
/// The kind of one MIDI message as the program handles it. Older spellings are aliases.
/// </summary>
public enum MidiEventType
{
    None,
    NoteOn,
    NoteOff,
    ControlChange,
    ProgramChange,
    PitchBend,
    BankSelectFine,
    SysEx,
    MidiTimeClock,
    ActiveSensing,
    Start,
    Stop,
    Continue,
    SongPositionPointerMessage,
    Offset,
    NoteOnCalced,
    NoteOffCalced,
    Unknown = None,
    Undefined = None,
    NONE = None,
    Note = NoteOn,
    CC = ControlChange,
    Controller = ControlChange,
    CONTROL_CHANGE = ControlChange,
    PC = ProgramChange,
    Program = ProgramChange,
    Clock = MidiTimeClock,
}
