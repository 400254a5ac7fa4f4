using System.Collections.ObjectModel;
using RALBENOR.Data;

namespace RALBENOR.Midi;

/// <summary>The MIDI input service: port list and selection, learn mode, program changes and raw traffic.</summary>
public interface IMidiService
{
    ObservableCollection<MidiPortItem> Inputs { get; }

    MidiPortItem SelectedInput { get; set; }

    /// <summary>One emission per selection, telling whether the port could be opened.</summary>
    IObservable<MidiInputSelection> InputSelected { get; }

    IObservable<ProgramChange> ProgramChanged { get; }

    IObservable<string> RawMidiEvents { get; }

    bool MidiLearn { get; set; }

    MidiConfig MidiConfig { get; set; }
}
