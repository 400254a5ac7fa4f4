using System;

namespace RALBENOR.Data.Models;

/// <summary>
/// Flags identifying which individual fields of a <see cref="FaderState"/> were changed.
/// </summary>
[Flags]
public enum FaderFields
{
    /// <summary>
    /// Single-bit flags so several changed fields can be combined; a new field needs its own bit
    /// and must also be added to All.
    /// </summary>
    None        = 0,
    Value       = 1 << 0,
    IsLocked    = 1 << 1,
    Inverted    = 1 << 2,
    Range       = 1 << 3,
    Midi        = 1 << 4,
    Vst         = 1 << 5,
    Audio       = 1 << 6,
    Switches    = IsLocked | Inverted,
    All         = Value | IsLocked | Inverted | Range | Midi | Vst | Audio
}
