namespace RALBENOR.Utils.Automation.Events;

/// <summary>
/// Triggers automation Control to be select
/// </summary>
public sealed class SelectEvent : IAutomationEvent
{
    /// <summary>
    /// Carries no data, so any two instances compare equal.
    /// </summary>
    public bool Equals(IAutomationEvent? other)
    {
        return other is SelectEvent;
    }
}
