/*
 * Pairs one automation event with one automation action as a fixed, read-only route; both are
 * checked at construction, so the two getters never return null.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Utils.Automation.Events;

namespace RALBENOR.Utils.Automation
{
    public sealed class AutomationRoute : IAutomationRoute
    {
        private readonly IAutomationEvent automationEvent;
        private readonly IAutomationAction automationAction;

        public AutomationRoute(IAutomationEvent automationEvent, IAutomationAction automationAction)
        {
            // Guard.IsNotNull throws ArgumentNullException, so a route is never built with one
            // side missing.
            Guard.IsNotNull(automationEvent);
            Guard.IsNotNull(automationAction);

            this.automationEvent = automationEvent;
            this.automationAction = automationAction;
        }

        public IAutomationEvent AutomationEvent => automationEvent;

        public IAutomationAction AutomationAction => automationAction;
    }
}
