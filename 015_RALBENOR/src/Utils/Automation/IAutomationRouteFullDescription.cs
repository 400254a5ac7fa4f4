/*
 * Joins a live event, action and string description with an IsSelected flag, and supports
 * property-change notification for binding.
 */
using RALBENOR.Utils.Automation.Events;
using System.ComponentModel;

namespace RALBENOR.Utils.Automation;

public interface IAutomationRouteFullDescription : INotifyPropertyChanged
{
    IAutomationEvent AutomationEvent { get; }

    IAutomationAction AutomationAction { get; }

    IAutomationRouteDescription Description { get; }

    bool IsSelected { get; set; }
}
