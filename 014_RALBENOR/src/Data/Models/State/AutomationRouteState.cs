/*
 * Immutable record describing an automation route as event and action types plus string fields for
 * channel, note or control, action path and name, and range bounds.
 */
namespace RALBENOR.Data.Models.State;

/// <summary>
/// Any reference to this type is flagged as obsolete in favour of AutomationMapping.
/// </summary>
[Obsolete("Use AutomationMapping instead. This type is retained for backward compatibility with legacy show files.")]
public record AutomationRouteState
{
    public AutomationRouteEventType EventType { get; init; }

    public AutomationRouteActionType ActionType { get; init; }

    public string Channel { get; init; } = string.Empty;

    public string NoteControl { get; init; } = string.Empty;

    public string ActionPath { get; init; } = string.Empty;

    public string ActionName { get; init; } = string.Empty;

    /// <summary>
    /// Min and Max are stored as strings rather than numbers, and every string field defaults to
    /// empty.
    /// </summary>
    public string Min { get; init; } = string.Empty;

    public string Max { get; init; } = string.Empty;
}
