/*
 * Settings view model contract that raises INotifyPropertyChanged and wraps IAppSettings. Each
 * enum choice list (MIDI providers, programmer modes) is paired with a settable selected
 * LocalizedValue. OnUseDefaultArtNetSendFromPortChanged is public and takes the new flag value, so
 * a change handler can be called with an explicit value.
 */
using System.ComponentModel;
using System.Windows.Input;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Enums;

namespace RALBENOR.ViewModels.Controls
{
    public interface IAppSettingsViewModel : INotifyPropertyChanged
    {
        ICommand LoadFromSettingsCommand { get; }
        IAppSettings Settings { get; }
        bool ShowListOfDevicesAtStartup { get; set; }
        bool UseDefaultArtNetSendFromPort { get; set; }
        System.Collections.ObjectModel.ReadOnlyObservableCollection<LocalizedValue<MidiProviderType>> MidiProviders { get; }
        LocalizedValue<MidiProviderType> SelectedMidiProvider { get; set; }
        System.Collections.ObjectModel.ReadOnlyObservableCollection<LocalizedValue<RalbenorMode>> ProgrammerModes { get; }
        LocalizedValue<RalbenorMode> SelectedProgrammerMode { get; set; }

        void OnUseDefaultArtNetSendFromPortChanged(bool useDefaultArtNetSendFromPort);
    }
}
