namespace RALBENOR.Data;

/// <summary>
/// What an incoming MIDI program change selects: a program, or a bank (bank select).
/// </summary>
public enum ProgramChangeType
{
    ProgramChange,
    BankSelect,
    Program = ProgramChange,
    Bank = BankSelect,
}
