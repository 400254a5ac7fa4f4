/*
 * Stores MIDI settings as plain get/set properties backed by fields, which a serializer can read
 * and write. They cover whether to sync to MIDI clock, the selected input by name, and the
 * channels for tap tempo, bank change and program change. The input name starts empty and all
 * channels start at zero.
 */
using System.Text.Json.Serialization;

namespace RALBENOR.Data;

public class MidiConfig
{
    private bool _syncMidiClock;
    private string _selectedInputName = string.Empty;
    private int _selectedTapTempoChannel;
    private int _selectedBankChangeChannel;
    private int _selectedProgramChangeChannel;

    public bool SyncMidiClock
    {
        get => _syncMidiClock;
        set => _syncMidiClock = value;
    }


    public string SelectedInputName
    {
        get => _selectedInputName;
        set => _selectedInputName = value;
    }

    public int SelectedTapTempoChannel
    {
        get => _selectedTapTempoChannel;
        set => _selectedTapTempoChannel = value;
    }

    public int SelectedBankChangeChannel
    {
        get => _selectedBankChangeChannel;
        set => _selectedBankChangeChannel = value;
    }

    public int SelectedProgramChangeChannel
    {
        get => _selectedProgramChangeChannel;
        set => _selectedProgramChangeChannel = value;
    }
}
