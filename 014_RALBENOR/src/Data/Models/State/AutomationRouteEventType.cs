namespace RALBENOR.Data.Models.State;

/// <summary>
/// Obsolete. Kept for backward compatibility during migration to
/// <see cref="AutomationSourceType"/>.
/// </summary>
[Obsolete("Use AutomationSourceType instead. This type is retained for backward compatibility.")]
public enum AutomationRouteEventType
{
    /// <summary>
    /// Only here so old state files still deserialize; map to AutomationSourceType on read.
    /// </summary>
    Midi
}
