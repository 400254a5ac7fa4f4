namespace RALBENOR.Data.Models.State;

/// <summary>
/// Obsolete. Kept for backward compatibility during migration to <see cref="AutomatableKind"/>.
/// </summary>
[Obsolete("Use AutomatableKind instead. This type is retained for backward compatibility.")]
public enum AutomationRouteActionType
{
    /// <summary>
    /// Only here so old state files still deserialize; map to AutomatableKind on read.
    /// </summary>
    Control,
    Fader
}
