namespace RALBENOR.Utils.Automation.Events;

/// <summary>
/// Triggers automation Control to select/unselect
/// </summary>
public sealed class ChangeSelectionEvent : IAutomationEvent
{
    /// <summary>
    /// Carries no data, so any two instances compare equal.
    /// </summary>
    public bool Equals(IAutomationEvent? other)
    {
        return other is ChangeSelectionEvent;
    }
}
