/*
 * Pairs one automation event with one automation action.
 */
using RALBENOR.Utils.Automation.Events;

namespace RALBENOR.Utils.Automation;

public interface IAutomationRoute
{
    IAutomationEvent AutomationEvent { get; }

    IAutomationAction AutomationAction { get; }
}
