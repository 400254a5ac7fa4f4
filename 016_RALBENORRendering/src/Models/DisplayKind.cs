namespace RALBENOR.Rendering.Models;

/// <summary>
/// How a physical display is attached; Unknown is the first member and so the default value.
/// </summary>
public enum DisplayKind
{
    Unknown,
    /// <summary>Onboard display.</summary>
    Builtin,
    /// <summary>Extended or mirrored external monitor.</summary>
    External,
    /// <summary>Projector.</summary>
    Projector,
}
