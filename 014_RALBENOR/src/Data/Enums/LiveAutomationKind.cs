namespace RALBENOR.Data.Enums;

/// <summary>
/// The source of a live automation binding.
/// </summary>
public enum LiveAutomationKind
{
    Midi,
    Vst,
    Audio,
    Fader,
    Take,
}
