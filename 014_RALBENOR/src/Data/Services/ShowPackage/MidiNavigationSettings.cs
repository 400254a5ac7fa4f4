/*
 * Four navigation bindings, each all-zero Disabled unless set, written by MidiNavigationEncoder in
 * declaration order.
 */
namespace RALBENOR.Data.Services.ShowPackage;

public sealed record MidiNavigationSettings
{
    public MidiBinding ProgramNext { get; init; } = MidiBinding.Disabled;
    public MidiBinding ProgramPrev { get; init; } = MidiBinding.Disabled;
    public MidiBinding BankNext { get; init; } = MidiBinding.Disabled;
    public MidiBinding BankPrev { get; init; } = MidiBinding.Disabled;
}
