/*
 * Exposes the MIDI, audio and VST automation entries as read-only lists, alongside writable
 * selection collections and removal by target id. The service is disposable.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace RALBENOR.Data.Services;

public interface IAutomationListService : IDisposable
{
    ReadOnlyObservableCollection<IAutomationEntry> MidiMappings { get; }
    ReadOnlyObservableCollection<IAutomationEntry> AudioMappings { get; }
    ReadOnlyObservableCollection<IAutomationEntry> VstMappings { get; }

    /// <summary>
    /// Selections are mutable ObservableCollections, unlike the read-only mapping lists above, so
    /// entries can be added and removed directly.
    /// </summary>
    ObservableCollection<IAutomationEntry> SelectedEntries { get; }
    ObservableCollection<IAutomationEntry> SelectedMidiEntries { get; }
    ObservableCollection<IAutomationEntry> SelectedAudioEntries { get; }
    ObservableCollection<IAutomationEntry> SelectedVstEntries { get; }

    void RemoveMidiMapping(IEnumerable<Guid> targetIds);
    void RemoveAudioAutomation(IEnumerable<Guid> targetIds);
    /// <summary>
    /// VST removal returns a Task, while MIDI and audio removal are synchronous. The task must
    /// complete before the VST entries can be taken as removed.
    /// </summary>
    Task RemoveVstAutomationAsync(IEnumerable<Guid> targetIds);
}
