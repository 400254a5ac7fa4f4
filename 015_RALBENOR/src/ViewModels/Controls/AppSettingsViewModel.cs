/*
 * Binds the application settings page to IAppSettings: the constructor fills the page's properties
 * from the stored settings through LoadFromSettingsCommand, then RegisterSubscriptions writes
 * later edits back into Settings. The ArtNet port and UI frame-rate edits are also pushed to the
 * assistant so output and rendering pick them up. The page also offers commands to open a folder,
 * reinstall the VST plugins and broadcast an ESP factory reset after confirmation. Command
 * failures are logged or reported through Message, which StatusMessage mirrors.
 */
using RALBENOR.Utils.Extensions;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.DependencyInjection;
using RALBENOR.Enums;
using RALBENOR.Output;
using RALBENOR.Services;
using RALBENOR.Utils;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;

namespace RALBENOR.ViewModels.Controls;

public sealed partial class AppSettingsViewModel : RalbenorBaseViewModel, IAppSettingsViewModel
{
    private readonly IRalbenorAssistant _ralbenorAssistant;
    private readonly IOutputService _outputService;
    private IOutputFabric _outputFabric;
    private readonly ReadOnlyObservableCollection<LocalizedValue<MidiProviderType>> _midiProviders;
    /// <summary>
    /// The Reactive attribute generates a public property with change notification from each marked
    /// field; the subscriptions listen to those properties.
    /// </summary>
    [Reactive] private LocalizedValue<MidiProviderType> _selectedMidiProvider;
    private readonly ReadOnlyObservableCollection<LocalizedValue<RalbenorMode>> _programmerModes;
    [Reactive] private LocalizedValue<RalbenorMode> _selectedProgrammerMode;
    private readonly IAppSettings _settings;
    [Reactive] private bool _showListOfDevicesAtStartup;
    [Reactive] private byte _uiRenderingFps;
    [Reactive] private bool _useDefaultArtNetSendFromPort;
    private readonly ICommand _loadFromSettingsCommand;

    public AppSettingsViewModel(ViewModelServices services, IOutputFabric outputFabric) : base(services)
    {
        Guard.IsNotNull(outputFabric);
        _outputFabric = outputFabric;
        _outputService = Services.OutputService;
        _ralbenorAssistant = Services.RalbenorAssistant;
        _midiProviders = LocalizeAllValues<MidiProviderType>(true);
        _programmerModes = LocalizeAllValues<RalbenorMode>(true);
        _settings = Services.AppSettings;
        _loadFromSettingsCommand = BuildReactiveCommand(Load);
        _broadcastEspResetCommand = BuildBroadcastEspResetCommand();
        ReinstallVstPluginsCommand = BuildReactiveCommand(InstallSupportingAppAsync);
        // Load runs before RegisterSubscriptions, and each subscription that writes back to
        // Settings skips its first value, so filling the page does not write the same values back.
        CommandExecutor.ExecuteCommand(LoadFromSettingsCommand);
        // StatusMessage is computed from Message, so its change has to be raised by hand whenever
        // Message changes.
        this.WhenAnyValue(x => x.Message).Subscribe(_ => this.RaisePropertyChanged(nameof(StatusMessage))).AddToCompositeDisposable(Disposables);
        RegisterSubscriptions();
    }

    public ICommand ReinstallVstPluginsCommand { get; }

    /// <summary>Opens a folder (the page's Open logs: the logs folder) as the program opens its other folders.</summary>
    public ICommand OpenFolderCommand => _openFolderCommand ??= BuildOpenFolderCommand();
    private ICommand? _openFolderCommand;

    /// <summary>The page's status line: the view model's message.</summary>
    public string StatusMessage => Message;

    private ReactiveCommand<string, Unit> BuildOpenFolderCommand()
    {
        var cmd = ReactiveCommand.CreateFromTask<string>((folder, ct) => Services.DialogManager.OpenUriWithPlatformBrowserAsync(new Uri(folder).AbsoluteUri, ct));
        // A folder that cannot be opened is logged and told on the status line, as the page's other command does.
        cmd.ThrownExceptions.ObserveOn(RxApp.MainThreadScheduler).Subscribe(exception =>
        {
            UiLogger?.LogException(exception);
            Message = FindLocalizedStringOrReturnTheKey("ErrorFindDetailsInLogs");
        });
        return cmd;
    }

    private Task InstallSupportingAppAsync(CancellationToken _)
    {
        return App.ServiceProvider.GetRequiredService<VstPluginInstall>().InstallAsync();
    }
    private readonly ICommand _broadcastEspResetCommand;


    private void Load()
    {
        ShowListOfDevicesAtStartup = Settings.ShowListOfDevicesAtStartup;
        var midiProvider = Settings.MidiProvider;
        // First throws if the stored value has no matching entry in the localized list.
        SelectedMidiProvider = MidiProviders.First(x => x.InitialValue.Equals(midiProvider));
        SelectedProgrammerMode = ProgrammerModes.First(x => x.InitialValue.Equals(Settings.DefaultProgrammerMode));
        UiRenderingFps = Settings.UiRenderingFps;
        // The checkbox is ticked only when the stored port is exactly 6454, the standard Art-Net
        // port; any other port, including 0, shows it unticked.
        UseDefaultArtNetSendFromPort = Settings.ArtNetSendFromPort == 6454;
    }

    private ReactiveCommand<Unit, Unit> BuildBroadcastEspResetCommand()
    {
        var cmd = BuildReactiveCommand(async ct =>
        {
            var confirmed = await Services.DialogManager
                .ShowConfirmationAsync(
                    FindLocalizedStringOrReturnTheKey("ContinueQuestion"),
                    FindLocalizedStringOrReturnTheKey("ItCanBreakYourSetup"),
                    TimingProvider,
                    ct,
                    null,
                    false,
                    "Ok").ConfigureAwait(false);
            // Only after the user confirms is the reset sent; cancelling leaves devices untouched.
            if (confirmed)
            {
                _outputFabric.GetEspDeviceDetector(UiLogger).BroadcastEspFactoryReset();
            }
        });
        // Errors are observed on the main thread because Message feeds the bound status line, and
        // the await above may resume off it.
        cmd.ThrownExceptions.ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => Message = FindLocalizedStringOrReturnTheKey("ErrorFindDetailsInLogs"));
        return cmd;
    }

    public void OnUseDefaultArtNetSendFromPortChanged(bool useDefaultArtNetSendFromPort)
    {
        // Ticked stores 6454 and unticked stores 0, which Load maps back to the same checkbox
        // state.
        var value = Convert.ToUInt16(useDefaultArtNetSendFromPort ? 6454 : 0);
        Settings.ArtNetSendFromPort = value;
        _ralbenorAssistant.UpdateArtNetSendFromPort(_outputService, Settings);
    }
    public ReadOnlyObservableCollection<LocalizedValue<MidiProviderType>> MidiProviders => _midiProviders;

    public ReadOnlyObservableCollection<LocalizedValue<RalbenorMode>> ProgrammerModes => _programmerModes;

    public IAppSettings Settings => _settings;

    /// <summary>
    /// These bounds are exposed for the view; nothing here clamps UiRenderingFps to them.
    /// </summary>
    public byte UiRenderingFpsMin { get; } = 3;
    public byte UiRenderingFpsMax { get; } = 30;

    public ICommand LoadFromSettingsCommand => _loadFromSettingsCommand;

    public ICommand BroadcastEspResetCommand => _broadcastEspResetCommand;

    private void RegisterSubscriptions()
    {
        this.WhenAnyValue(o => o.ShowListOfDevicesAtStartup).Skip(1)
            .Subscribe(OnProperty).DisposeWith(Disposables);

        this.WhenAnyValue(o => o.SelectedProgrammerMode).Skip(1)
            .Subscribe(OnProperty).DisposeWith(Disposables);

        this.WhenAnyValue(o => o.SelectedMidiProvider).Skip(1)
            .Subscribe(OnProperty).DisposeWith(Disposables);

        this.WhenAnyValue(o => o.UseDefaultArtNetSendFromPort)
            .Skip(1)
            .Subscribe(OnUseDefaultArtNetSendFromPortChanged)
            .DisposeWith(Disposables);

        // With a positive throttle, only the last frame-rate value after the user pauses for that
        // interval is applied, so dragging a slider does not push every step.
        var throttle = AppConstraints.UserInteractionThrottle;
        var uiRenderingFps = this.WhenAnyValue(o => o.UiRenderingFps);
        if (throttle > TimeSpan.Zero)
            uiRenderingFps = uiRenderingFps.Throttle(throttle);
        // Unlike the other properties, the frame rate is not skipped, so its current value reaches
        // OnProperty once at subscription and the assistant is updated at start.
        uiRenderingFps
            .Subscribe(OnProperty)
            .DisposeWith(Disposables);
    }

    private void OnProperty(LocalizedValue<RalbenorMode>? lvalue)
    {
        // A null selection or one equal to the stored mode leaves Settings unchanged.
        if (lvalue?.InitialValue is { } value && !Settings.DefaultProgrammerMode.Equals(value))
            Settings.DefaultProgrammerMode = value;
    }
    private void OnProperty(LocalizedValue<MidiProviderType>? lvalue)
    {
        var current = Settings.MidiProvider;
        if (lvalue?.InitialValue is { } value && !current.Equals(value))
            Settings.MidiProvider = value;
    }

    /// <summary>
    /// Writing only on a difference avoids redundant setter calls on Settings.
    /// </summary>
    private void OnProperty(bool showList)
    {
        if (Settings.ShowListOfDevicesAtStartup != showList)
            Settings.ShowListOfDevicesAtStartup = showList;
    }

    private void OnProperty(byte value)
    {
        if (Settings.UiRenderingFps != value)
            Settings.UiRenderingFps = value;

        // The assistant is told even when the value was already stored.
        _ralbenorAssistant.UpdateUiRenderingFps(Settings);
    }
}
