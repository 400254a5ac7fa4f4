using RALBENOR.Mutations;

namespace RALBENOR.Data.Services;

// The provenance of a programmer value: edit-origin (pasted from an
// existing program for editing) is discardable when the PROGRAMMER MODEL TOGGLE goes back
// to LIVE; live-origin (operator knob grabbed) is user intent and persists across toggles.
public enum ProgrammerEntryOrigin : byte
{
    /// <summary>
    /// A knob grab by the operator; it is kept across mode toggles.
    /// </summary>
    Live,
    /// <summary>
    /// Pasted in from a program for editing; it is dropped on the way back to Live.
    /// </summary>
    Edit,
    /// <summary>A knob value received over Art-Net (Artnet mode).</summary>
    ReceivedArtNet,
    /// <summary>A knob grab in the browser UI (any mode but Artnet).</summary>
    Browser,
    /// <summary>An entry the operator set on the programmer; the same as <see cref="Live"/>.</summary>
    Programmer = Live,
}
