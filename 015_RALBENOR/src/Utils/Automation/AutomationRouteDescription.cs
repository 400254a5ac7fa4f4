/*
 * Describes an automation route as a value object: the event kind and action kind, plus string
 * settings for channel, note or control, action path, action name and a minimum and maximum. Every
 * property can be set only during initialization, and every string defaults to empty rather than
 * null.
 */
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using System.Collections.Generic;

namespace RALBENOR.Utils.Automation
{
    public sealed class AutomationRouteDescription : ValueObject, IAutomationRouteDescription
    {
        public AutomationRouteEventType EventType { get; init; }

        public AutomationRouteActionType ActionType { get; init; }

        public string Channel { get; init; } = string.Empty;

        public string NoteControl { get; init; } = string.Empty;

        public string ActionPath { get; init; } = string.Empty;

        public string ActionName { get; init; } = string.Empty;

        public string Min { get; init; } = string.Empty;

        public string Max { get; init; } = string.Empty;

        /// <summary>
        /// Equality is built only from the components yielded here. Min and Max are left out, so
        /// two descriptions that differ only in their range count as equal.
        /// </summary>
        protected override IEnumerable<object> GetEqualityComponents()
        {
            yield return EventType;
            yield return ActionType;
            yield return Channel;
            yield return NoteControl;
            yield return ActionPath;
            yield return ActionName;
        }
    }
}
