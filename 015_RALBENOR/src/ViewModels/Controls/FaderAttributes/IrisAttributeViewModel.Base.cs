/*
 * Sets up the iris attribute view model. The constructor stores the MIDI learn service, the
 * configuration store and the localization. It builds the read-only modes view over the mutable
 * mode list and creates the mode-selection command. It then registers both MIDI learn callback
 * sets, whose subscriptions go into the shared disposables.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using RALBENOR.Data.Services;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public sealed partial class IrisAttributeViewModel
{
    private readonly IMidiLearnService midiLearnService;
    private readonly IConfigurationStore configStore;
    private readonly ILocalizationViewModel localization;
    /// <summary>
    /// Replaced as a whole by ChangeFaders. It starts empty, so the helpers see no fixtures before
    /// the first call.
    /// </summary>
    private List<FixturePresenter> fixtures;
    private readonly CompositeDisposable disposables;
    private bool disposed;
    private bool isLoading;

    public MidiZoneState MidiLow { get; } = new();

    public MidiZoneState MidiMedium { get; } = new();

    public MidiZoneState MidiHi { get; } = new();

    public IrisAttributeViewModel(
        IMidiLearnService midiLearnService,
        IConfigurationStore configStore,
        ILocalizationViewModel localization)
    {
        this.midiLearnService = midiLearnService;
        this.configStore = configStore;
        this.localization = localization;
        fixtures = [];
        disposables = [];
        _availableModesView = new ReadOnlyObservableCollection<IrisModeOption>(_availableModes);
        selectModeCommand = ReactiveCommand.Create<IrisModeOption>(SelectMode);
        RegisterMidiLearnCallbacks();
        RegisterPersistMidiLearnCallbacks();
    }
}
