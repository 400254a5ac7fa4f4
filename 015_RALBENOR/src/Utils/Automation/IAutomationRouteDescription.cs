/*
 * Describes a route as strings for channel, note or control, action path and name, Min and Max,
 * plus event and action types.
 */
using RALBENOR.Data.Models.State;

namespace RALBENOR.Utils.Automation;

public interface IAutomationRouteDescription
{
    string Channel { get; }

    string NoteControl { get; }

    string ActionPath { get; }

    string ActionName { get; }

    string Min { get; }

    string Max { get; }

    AutomationRouteEventType EventType { get; }

    AutomationRouteActionType ActionType { get; }
}
