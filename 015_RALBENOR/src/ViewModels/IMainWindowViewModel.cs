namespace RALBENOR.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Reactive;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using global::Avalonia.Controls;
    using global::Avalonia.Input;
    using RALBENOR.Audio;
    using RALBENOR.Avalonia;
    using RALBENOR.Avalonia.ViewModels.Show;
    using RALBENOR.Data;
    using RALBENOR.Data.Services;
    using RALBENOR.Models;
    using RALBENOR.Output;
    using RALBENOR.Services;
    using RALBENOR.ViewModels.Show;
    using RALBENOR.VstPlugin;
    using ReactiveUI;

    /// <summary>
    /// Represents the view model for the main window of the application.
    /// </summary>
    public interface IMainWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the application settings.
        /// </summary>
        IAppSettings AppSettings { get; }

        /// <summary>
        /// Gets a value indicating whether automation learning is enabled.
        /// </summary>
        bool AutomationLearning { get; }

        /// <summary>
        /// Gets the oscillation manager view model.
        /// </summary>
        IOscillationManagerViewModel OscillationManager { get; }

        /// <summary>
        /// Gets or sets the type of oscillation.
        /// </summary>
        int OscillationType { get; set; }

        /// <summary>
        /// Gets the output service.
        /// </summary>
        IOutputService OutputService { get; }

        /// <summary>
        /// Gets or sets the full name of the program.
        /// </summary>
        string ProgramFullName { get; set; }

        /// <summary>
        /// Gets or sets the view model for banks and programs.
        /// </summary>
        IBanksProgramsViewModel ProgramViewModel { get; set; }

        /// <summary>
        /// Gets or sets the selected fader view model.
        /// </summary>
        IFaderViewModel SelectedFader { get; set; }

        /// <summary>
        /// Gets or sets the show manager.
        /// </summary>
        IShowManager ShowManager { get; set; }

        /// <summary>
        /// Gets the light mapping page view model.
        /// </summary>
        ILedMappingPageViewModel LedMappingPageViewModel { get; }

        /// <summary>
        /// Gets or sets the status message.
        /// </summary>
        string Status { get; set; }

        /// <summary>
        /// Gets or sets the sound level.
        /// </summary>
        int SoundLevel { get; set; }

        /// <summary>
        /// Gets or sets the audio attack value.
        /// </summary>
        int SoundAttack { get; set; }

        /// <summary>
        /// Gets or sets the audio release value.
        /// </summary>
        int SoundRelease { get; set; }

        /// <summary>
        /// Gets or sets the index of the currently selected sound band.
        /// </summary>
        int SoundBandIndex { get; set; }

        /// <summary>
        /// Applies audio-driven value to all selected faders' PropertiesTransmitter.
        /// </summary>
        void ApplyAudioToSelectedFaders(string property, double value);

        /// <summary>
        /// Gets or sets the selected audio trigger.
        /// </summary>
        AudioTrigger SelectedAudioTrigger { get; set; }

        /// <summary>
        /// Gets the selected tab index.
        /// </summary>
        int TabSelectedIndex { get; }

        /// <summary>
        /// Gets or sets the toggles mapped by instance.
        /// </summary>
        IDictionary<ToggleInstance, RalbenorToggle> Toggles { get; set; }

        /// <summary>
        /// Gets the VST connector.
        /// </summary>
        IVstConnector VstConnector { get; }

        /// <summary>
        /// Gets the fixtures view model.
        /// </summary>
        IFixturesViewModel FixturesViewModel { get; }

        /// <summary>
        /// Settable so the shortcut service can be supplied after construction.
        /// </summary>
        ShortcutService ShortcutService { get; set; }

        // Read by the shortcut service, which takes the main window through this interface.
        IDevicesPageViewModel DevicesPageViewModel { get; }
        bool IsVisualiserVisible { get; }
        bool HasArmedMidiTargetToClear { get; }
        ICommand ClearArmedMidiMappingCommand { get; }
        ICommand? EnterEditCommand { get; }
        ICommand? EnterLiveCommand { get; }
        ICommand? ToggleBlindCommand { get; }
        ReactiveCommand<Unit, Unit> EscapeCommand { get; }
        ReactiveCommand<Unit, Unit> UndoCommand { get; }
        ReactiveCommand<Unit, Unit> RedoCommand { get; }
        ReactiveCommand<Unit, Unit> SelectAllFixturesCommand { get; }
        ReactiveCommand<Unit, Unit> MoveFadersUpCommand { get; }
        ReactiveCommand<Unit, Unit> MoveFadersDownCommand { get; }

        Data.Services.IFixtureLayoutService FixtureLayoutService { get; }

        IVisibleFaderTracker VisibleFaderTracker { get; }

        IAutomationListService AutomationListService { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the Art-Net module is enabled.
        /// </summary>
        bool ArtNetEnabled { get; set; }

        /// <summary>
        /// Gets a value indicating whether the current operating system is Mac OS.
        /// </summary>
        bool IsMacOS { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the USB module is enabled.
        /// </summary>
        bool UsbEnabled { get; set; }

        /// <summary>
        /// Gets or sets a preferences object.
        /// </summary>
        public Preferences Preferences { get; set; }

        /// <summary>
        /// Gets the command to open preference tab.
        /// </summary>
        public ReactiveCommand<int, Unit> OpenPreferences { get; }

        /// <summary>
        /// Saves everything the app needs before it closes; await it before shutting down.
        /// </summary>
        Task SaveForCloseAsync();

        /// <summary>
        /// Save video scenes before closing the app.
        /// </summary>
        void SaveVideoScenesToDisk();

        /// <summary>
        /// Selects the oscillator for editing oscillation parameters.
        /// </summary>
        /// <param name="selected">Selected oscillator.</param>
        void SelectedOscillationChanged(IOscillatorViewModel selected);

        ICommand RemoveAutomationFromAllSelectedItemsCommand { get; }

        ICommand SelectTabCommand { get; }

        ICommand SelectBankFromBreadcrumbCommand { get; }

        ICommand SelectProgramFromBreadcrumbCommand { get; }

        ICommand SaveCommand { get; }

        /// <summary>
        /// True while any part of the show has unsaved changes.
        /// </summary>
        bool IsAnyDirty { get; }

        ICommand ReloadAutomationRoutesCommand { get; }

        ICommand SaveOutputConfigsCommand { get; }

        IEnumerable<IFaderViewModel> GetFadersForOscillation();

        /// <summary>
        /// Returns the faders that adding or removing this one would affect, which may be more than
        /// the one fader.
        /// </summary>
        IEnumerable<IFaderViewModel> GetFadersForAddOrRemoveToOscillation(IFaderViewModel fader);

        bool CanBeAddedToOscillation(IFaderViewModel fader);

        Task GroupNewAsync(string tip, CancellationToken cancellationToken);

        /// <summary>
        /// Group new.
        /// </summary>
        /// <param name="groupName">Group name.</param>
        /// <param name="fixtures">Fixtures array.</param>
        void AddGroup(string groupName, FixturePresenter[] fixtures);

        /// <summary>
        /// Gets groups list.
        /// </summary>
        ObservableCollection<IFixturesLogicalGroupViewModel> FixtureManagerGroups { get; }

        /// <summary>
        /// toIndex is the target position in FixtureManagerGroups.
        /// </summary>
        void MoveGroup(Guid groupId, int toIndex);

        IEnumerable<FixturePresenter> GetFixturesFromGroup(IFixturesLogicalGroupViewModel group);

        void GroupDelete(IEnumerable<IFixturesLogicalGroupViewModel> groups);

        /// <summary>
        /// Find all empty groups.
        /// </summary>
        /// <returns>Groups list.</returns>
        IEnumerable<IFixturesLogicalGroupViewModel> GetEmptyGroups();

        /// <summary>
        /// Remove empty groups if needed.
        /// </summary>
        void RemoveEmptyGroups();

        /// <summary>
        /// Sets variable <see cref="RalbenorGrid.IsVisible"/> to True (or False, if not needed) for the faders grid.
        /// </summary>
        void SetFadersGridVisibility();

        /// <summary>
        /// Asynchronous, so whatever runs when a tab is left or entered finishes before the call
        /// returns.
        /// </summary>
        Task SelectTabAsync(int newTabIndex, CancellationToken cancellationToken);

        void UpdateVisibleFaderTracker(int tabIndex);

        IProgramViewModel GetCurrentProgram();

        /// <summary>
        /// The name is built from the bank and program so each pair gets its own MIDI control.
        /// </summary>
        string GetMidiControlName(IBankViewModel bank, IProgramViewModel program);

        void AddMidiControl(string name, RalbenorKnob knob);

        void AddMidiControl(IBankViewModel bank, IProgramViewModel program);

        /// <summary>
        /// Clearing the old program routes before AddAutomationRoutesForPrograms avoids stacking
        /// duplicate routes.
        /// </summary>
        void ClearProgramsAutomation();

        void AddAutomationRoutesForPrograms();

        /// <summary>
        /// Navigates to the given tab and, if specific view is specified, opens it.
        /// </summary>
        /// <param name="tab">Tab to select.</param>
        /// <param name="view">Name of the view to display (e.g. "Universe", "RawData").</param>
        void NavigateToTab(TabsType tab, string view = null);
    }
}
