namespace RALBENOR.Data.Models.State;

/// <summary>
/// How incoming bytes get translated into <c>Fader.Value</c>. The enum layout is stable so
/// new members can be added by appending. Never reorder or delete members.
///
/// Wire format: serialized as its member-name string in <c>show.state.json</c>
/// (matches the codebase's <c>JsonStringEnumConverter</c> convention). Removing a
/// prefix or renaming a member changes the wire value.
/// </summary>
public enum AutomationSourceType
{
    /// <summary>
    /// Stored by name, so a rename breaks saved shows while the numbers can still be moved.
    /// </summary>
    None = 0,
    Midi = 1,
    Audio = 2,
    Vst = 3,
    Dmx = 4,
}
