namespace RALBENOR.Data.Models.State;

/// <summary>
/// Stable serialization discriminator. Values are persisted in state files — never reorder or
/// reuse numbers; extend only by appending new members at the tail.
/// </summary>
public enum AutomatableKind
{
    /// <summary>
    /// Persisted discriminators; the explicit numbers must never change.
    /// </summary>
    Fader = 0,
    Knob = 1,
    Group = 2,
    AttributeRange = 3,
    /// <summary>
    /// Program = 5 follows; any new kind takes 6.
    /// </summary>
    Button = 4,

    /// <summary>
    /// Drives program selection on the playlist rather than a fader. The MIDI event-type
    /// fields are repurposed here (no <see cref="MidiEventType"/> exposes the playlist):
    ///   <see cref="AutomationTarget.MidiChannel"/>      → playlist-slot index (0-7),
    ///                                                    later reused for MIDI Learn bind state
    ///   <see cref="AutomationTarget.MidiId"/>           → trigger mode: 0 = positional, 1 = snapshot-id
    ///   <see cref="AutomationTarget.MidiValue"/>        → ignored
    ///   <see cref="AutomationTarget.IsInverted"/>       → ignored
    ///   <see cref="AutomationTarget.SnapshotId"/> (new) → captured Program.SnapshotId;
    ///                                                    used by mode 1, ignored by mode 0
    /// </summary>
    Program = 5,

    /// <summary>A migrated target whose kind its path does not tell.</summary>
    Unknown = 6,
}
