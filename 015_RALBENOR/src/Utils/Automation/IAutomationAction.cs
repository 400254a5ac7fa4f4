/*
 * A named action run with an automation event, comparable to other actions through IEquatable.
 */
using RALBENOR.Utils.Automation.Events;
using System;

namespace RALBENOR.Utils.Automation;

public interface IAutomationAction : IEquatable<IAutomationAction>
{
    string Name { get; }

    void DoAction(IAutomationEvent automationEvent);

    void SetAutomationInfo(IAutomationEvent automationEvent);
}
