namespace RALBENOR.Utils.Automation;

/// <summary>An event that can trigger an automation route; events compare by what they carry.</summary>
public interface IAutomationEvent : IEquatable<IAutomationEvent>
{
}
