using System;
using System.ComponentModel;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Data.Services;

/// <summary>
/// Row model; Name, Path and Details are display text, and TargetId keys removal.
/// </summary>
public interface IAutomationEntry : INotifyPropertyChanged
{
    Guid TargetId { get; }
    string Name { get; }
    string Path { get; }
    AutomatableKind Kind { get; }
    AutomationSourceType SourceType { get; }
    string Details { get; }

    /// <summary>
    /// Only this property is writable; the list service mirrors it into its selection collections.
    /// </summary>
    bool IsSelected { get; set; }

    /// <summary>
    /// True shortly after the controlling MIDI/DMX message arrives — drives the visual pulse
    /// on the corresponding mapping row.
    /// </summary>
    bool IsReceiving { get; }

    /// <summary>
    /// True when the mapping persists a live action rather than a captured state.
    /// </summary>
    bool IsLiveChange { get; }
}
