/*
 * Bundles an automation event, its action and the route description that produced them into one
 * object that a view can bind to. IsSelected is the only mutable state and raises change
 * notifications. The other three references are fixed at construction.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Utils.Automation.Events;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Utils.Automation
{
    public sealed partial class AutomationRouteFullDescription : ReactiveObject, IAutomationRouteFullDescription
    {
        private readonly IAutomationEvent automationEvent;
        private readonly IAutomationAction automationAction;
        private readonly IAutomationRouteDescription automationRouteDescription;

        public AutomationRouteFullDescription(
            IAutomationEvent automationEvent,
            IAutomationAction automationAction,
            IAutomationRouteDescription automationRouteDescription)
        {
            // Only the event and description are guarded. The action is stored as given, so
            // AutomationAction may return null.
            Guard.IsNotNull(automationEvent);
            Guard.IsNotNull(automationRouteDescription);

            this.automationEvent = automationEvent;
            this.automationAction = automationAction;
            this.automationRouteDescription = automationRouteDescription;
        }

        public IAutomationEvent AutomationEvent => automationEvent;

        public IAutomationAction AutomationAction => automationAction;

        public IAutomationRouteDescription Description => automationRouteDescription;

        /// <summary>
        /// The ReactiveUI source generator implements this partial property with a backing field
        /// and a PropertyChanged notification when the value changes.
        /// </summary>
        [Reactive]
        public partial bool IsSelected { get; set; }
    }
}
