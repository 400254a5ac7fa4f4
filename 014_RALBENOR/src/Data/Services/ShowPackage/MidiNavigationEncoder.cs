/*
 * Serialises MIDI navigation bindings as 12 bytes: ProgramNext, ProgramPrev, BankNext, BankPrev in
 * that fixed order, each written as EventType, Channel, NoteOrCc. Default leaves all four
 * disabled.
 */
using System.IO;

namespace RALBENOR.Data.Services.ShowPackage;

public static class MidiNavigationEncoder
{
    public static MidiNavigationSettings Default => new()
    {
        ProgramNext = MidiBinding.Disabled,
        ProgramPrev = MidiBinding.Disabled,
        BankNext = MidiBinding.Disabled,
        BankPrev = MidiBinding.Disabled
    };

    public static void Write(BinaryWriter bw, MidiNavigationSettings s)
    {
        WriteBinding(bw, s.ProgramNext);
        WriteBinding(bw, s.ProgramPrev);
        WriteBinding(bw, s.BankNext);
        WriteBinding(bw, s.BankPrev);
    }

    private static void WriteBinding(BinaryWriter bw, MidiBinding b)
    {
        bw.Write(b.EventType);
        bw.Write(b.Channel);
        bw.Write(b.NoteOrCc);
    }
}
