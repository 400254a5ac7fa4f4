namespace RALBENOR.Data;

/// <summary>
/// The kind of one MIDI message as the program handles it. Older spellings are aliases.
/// Each alias follows its canonical (numbered) member, and the members stand in the order that
/// makes ToString, Enum.GetName and XML give the canonical name of each value.
/// </summary>
public enum MidiEventType
{
    None = 0,
    Unknown = None,
    NoteOn = 1,
    NoteOff = 2,
    ControlChange = 3,
    Undefined = None,
    Note = NoteOn,
    Controller = ControlChange,
    ProgramChange = 4,
    CC = ControlChange,
    PitchBend = 5,
    CONTROL_CHANGE = ControlChange,
    BankSelectFine = 6,
    SysEx = 7,
    MidiTimeClock = 8,
    PC = ProgramChange,
    Clock = MidiTimeClock,
    ActiveSensing = 9,
    Start = 10,
    NONE = None,
    Stop = 11,
    Program = ProgramChange,
    Continue = 12,
    SongPositionPointerMessage = 13,
    Offset = 14,
    NoteOnCalced = 15,
    NoteOffCalced = 16,
}
