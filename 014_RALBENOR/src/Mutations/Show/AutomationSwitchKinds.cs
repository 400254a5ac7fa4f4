/*
 * Maps the four automation switch kinds to their enable flags in ShowState and to their display
 * words. All lists them in enum order. IsOn and Name throw for any other kind, so call Is first
 * when a kind may be something else.
 */
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public static class AutomationSwitchKinds
{
    public static IReadOnlyList<AttributeKind> All { get; } = [
        AttributeKind.AutomationOscillators,
        AttributeKind.AutomationAudio,
        AttributeKind.AutomationMidi,
        AttributeKind.AutomationVst,
    ];

    /// <summary>
    /// The range test depends on the four kinds sitting next to each other in the enum, so any kind
    /// declared between them would also pass.
    /// </summary>
    public static bool Is(AttributeKind kind) => kind >= AttributeKind.AutomationOscillators && kind <= AttributeKind.AutomationVst;

    public static bool IsOn(AttributeKind kind, ShowState state) =>
        kind switch
        {
            AttributeKind.AutomationOscillators => state.IsOscillatorEnabled,
            AttributeKind.AutomationAudio => state.IsAudioEnabled,
            AttributeKind.AutomationMidi => state.IsMidiEnabled,
            AttributeKind.AutomationVst => state.IsVstEnabled,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not an Automation switch."),
        };

    public static ReviewText Name(AttributeKind kind) =>
        kind switch
        {
            AttributeKind.AutomationOscillators => ReviewWords.Oscillators,
            AttributeKind.AutomationAudio => ReviewWords.Audio,
            AttributeKind.AutomationMidi => ReviewWords.Midi,
            AttributeKind.AutomationVst => ReviewWords.Vst,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not an Automation switch."),
        };
}
