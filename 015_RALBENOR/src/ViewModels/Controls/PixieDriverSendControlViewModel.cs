/*
 * Drives a Pixie driver from one of two sources the user picks: live Art-Net universes from the
 * first Art-Net input device, or generated test patterns. Changing the source first runs the
 * cleanup command, which stops any running pattern or receiver, sends black and turns the shared
 * output configuration back on if this view model turned it off. A test pattern runs as a
 * background loop tied to the current `SendTestPatternCts`; replacing or cancelling that source
 * stops the loop. Every send goes through `SendToDriverAsync`, which drops frames while
 * `SendingDisabled` is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Models.Network;
using RALBENOR.DependencyInjection;
using RALBENOR.Dialogs;
using RALBENOR.Models.Universe;
using RALBENOR.Output;
using RALBENOR.Output.Network;
using RALBENOR.Output.ProManaged.DinPixie;
using RALBENOR.Utils;
using RALBENOR.Utils.DmxPatternsGenerator;
using RALBENOR.Utils.Extensions;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls;

public sealed partial class PixieDriverSendControlViewModel : RalbenorBaseViewModel, IPixieDriverSendControlViewModel, IDisposable
{
    private readonly OutputConfig _outputConfig;
    private readonly IPixieDriver _pixieDriver;
    private readonly IOutputService _outputService;
    private readonly IPixieDriverAssistant _driverAssistant;

    [Reactive]
    private LocalizedValue<PixieDriverSendSources> _selectedSource;

    /// <summary>
    /// Kept so the view can compare the selection against the Live Art-Net entry without searching
    /// `Sources`.
    /// </summary>
    private readonly LocalizedValue<PixieDriverSendSources> _liveArtNetSource;

    [Reactive]
    private LocalizedValue<PixieDriverOutputSections> _selectedOutputSection;

    [Reactive]
    private LocalizedValue<PixieDriverOutputs> _selectedOutput;

    [Reactive]
    private LocalizedValue<PatternGeneratorPatterns> _selectedTestPattern;

    /// <summary>
    /// Fixed bounds for `UniverseId`, set in the constructor to 0 and 32767.
    /// </summary>
    private readonly ushort _universeIdMin;
    private readonly ushort _universeIdMax;

    [Reactive]
    private ushort _universeId;

    [Reactive]
    private string _mappingDescription;

    [Reactive]
    private string _artNetStatus = string.Empty;

    [Reactive]
    private string _outputDisabledMessage = string.Empty;

    [Reactive]
    private bool _wasOutputEnabled;

    [Reactive]
    private bool _sendingDisabled;

    /// <summary>
    /// The "Listening: address: port" text from the last receiver start; each status line for a
    /// received universe is appended to it.
    /// </summary>
    private string _flattenedStatus = string.Empty;
    /// <summary>
    /// A cancelled source means no pattern loop is running. Cleanup relies on this to decide
    /// whether black must be sent.
    /// </summary>
    private CancellationTokenSource _sendTestPatternCts = new();

    public PixieDriverSendControlViewModel(
        ViewModelServices services,
        IPixieDriverDialogViewModel pixieDriverViewModel,
        IOutputService outputService,
        OutputConfig outputConfig
    )
        : base(services)
    {
        Guard.IsNotNull(pixieDriverViewModel);
        Guard.IsNotNull(outputService);
        Guard.IsNotNull(outputConfig);
        PixieDriverViewModel = pixieDriverViewModel;
        _driverAssistant = new PixieDriverAssistant();
        _outputService = outputService;
        _outputConfig = outputConfig;
        // Cancelled at once so the first cleanup does not take the unused source for a running
        // pattern and send black before anything was sent.
        SendTestPatternCts.Cancel();
        Sources = LocalizeAllValues<PixieDriverSendSources>(true);
        Outputs = LocalizeAllValues<PixieDriverOutputs>(true);
        OutputSections = LocalizeAllValues<PixieDriverOutputSections>(true);
        TestPatterns = LocalizeAllValues<PatternGeneratorPatterns>(true);
        SelectedSource = Sources.Single(s => s.InitialValue.Equals(PixieDriverSendSources.SelectSource));
        _liveArtNetSource = Sources.Single(s => s.InitialValue.Equals(PixieDriverSendSources.LiveArtNet));
        SelectedTestPattern = TestPatterns.Single(p => p.InitialValue.Equals(PatternGeneratorPatterns.ColorFades));
        _pixieDriver = PixieDriverViewModel.Device;
        // The initial output and section come from the device, so the first
        // `SetOutputParamsForDevice` run writes back the same values.
        SelectedOutput = Outputs.Single(o => o.InitialValue.Equals(_pixieDriver.Output));
        SelectedOutputSection = OutputSections.Single(os => os.InitialValue.Equals(_pixieDriver.OutputSection));
        MappingDescription = string.Empty;
        _universeIdMin = 0;
        _universeIdMax = 32767;
        // Nothing clamps later assignments to this range.
        UniverseId = UniverseIdMin;
        // Commands are built before `InitializeSubscriptions` because `WhenAnyValue` emits the
        // current value on subscribe, so each subscribed command runs once at construction.
        CleanOpenedResourcesCommand = BuildCleanOpenedResourcesCommand();
        SelectedSourceChangedCommand = BuildSelectedSourceChangedCommand();
        SendBlackToOutputCommand = BuildSendBlackToOutputCommand();
        SendTestPatternCommand = BuildSendTestPatternCommand();
        SetOutputParamsForDeviceCommand = BuildSetOutputParamsForDeviceCommand();
        SetMappingDescriptionCommand = BuildSetMappingDescriptionCommand();
        StartReceivingArtNetCommand = BuildStartReceivingArtNetCommand();
        InitializeSubscriptions();
    }

    public IPixieDriverDialogViewModel PixieDriverViewModel { get; }

    public ReadOnlyObservableCollection<LocalizedValue<PixieDriverSendSources>> Sources { get; }

    public LocalizedValue<PixieDriverSendSources> LiveArtNetSource => _liveArtNetSource;

    public ReadOnlyObservableCollection<LocalizedValue<PixieDriverOutputSections>> OutputSections { get; }

    public ReadOnlyObservableCollection<LocalizedValue<PixieDriverOutputs>> Outputs { get; }

    public ReadOnlyObservableCollection<LocalizedValue<PatternGeneratorPatterns>> TestPatterns { get; }

    public ushort UniverseIdMin => _universeIdMin;

    public ushort UniverseIdMax => _universeIdMax;

    private void InitializeSubscriptions()
    {
        // The mapping text depends on both output and section, so a change to either one rebuilds
        // it.
        this.WhenAnyValue(o => o.SelectedOutput, o => o.SelectedOutputSection).Subscribe(_ => CommandExecutor.ExecuteCommand(SetMappingDescriptionCommand)).AddToCompositeDisposable(Disposables);
        this
            .WhenAnyValue(o => o.SelectedSource)
            .Subscribe(_ => CommandExecutor.ExecuteCommand(SelectedSourceChangedCommand))
            .AddToCompositeDisposable(Disposables);
        this
            .WhenAnyValue(o => o.SelectedTestPattern)
            .Subscribe(_ => CommandExecutor.ExecuteCommand(SendTestPatternCommand))
            .AddToCompositeDisposable(Disposables);
        // Output and section are watched separately here, so one change reaches the device even if
        // the other never changes.
        this
            .WhenAnyValue(o => o.SelectedOutput)
            .Subscribe(_ => CommandExecutor.ExecuteCommand(SetOutputParamsForDeviceCommand))
            .AddToCompositeDisposable(Disposables);
        this
            .WhenAnyValue(o => o.SelectedOutputSection)
            .Subscribe(_ => CommandExecutor.ExecuteCommand(SetOutputParamsForDeviceCommand))
            .AddToCompositeDisposable(Disposables);
        // Either flag changing recomputes the banner. The tuple values are ignored and the flags
        // are read again.
        this
            .WhenAnyValue(o => o.WasOutputEnabled, o => o.SendingDisabled)
            .Subscribe(UpdateOutputDisabledMessage)
            .DisposeWith(Disposables);
    }

    /// <summary>
    /// The tuple's element names do not match the flags it carries. Only the parameterless overload
    /// reads the state.
    /// </summary>
    public void UpdateOutputDisabledMessage((bool hasOutputSections, bool hasOutputSectionsPerOutput) value) => UpdateOutputDisabledMessage();

    public void UpdateOutputDisabledMessage()
    {
        var message = string.Empty;

        // The uploading message takes priority: when both flags are true, only it is shown.
        if (SendingDisabled)
        {
            message = Localization.FindLocalizedStringOrReturnTheKey("SendingDisabledDuringStandaloneShowUploading");
        }
        else if (WasOutputEnabled)
        {
            message = Localization.FindLocalizedStringOrReturnTheKey("ShowOutputHasBeenDisabled");
        }

        OutputDisabledMessage = message;
    }

    public void OnSelectedSourceChanged(LocalizedValue<PixieDriverSendSources> source)
    {
        Guard.IsNotNull(source);

        // Choosing a real source takes over from normal show output. The flag records that this
        // view model switched it off, so cleanup turns it back on only then. If output was already
        // off, nothing is recorded.
        if (_outputConfig.IsEnabled)
        {
            if (!source.InitialValue.Equals(PixieDriverSendSources.SelectSource))
            {
                WasOutputEnabled = true;
                _outputConfig.IsEnabled = false;
            }
        }
    }

    public IUniverseReceiver? ArtNetReceiver { get; set; }

    /// <summary>
    /// Reached with universes from the receiver. The listener created in
    /// `StartReceivingArtNetAsync` is handed this view model. Exceptions here are logged and not
    /// rethrown.
    /// </summary>
    public void SendUniverse(IUniverse universe)
    {
        Guard.IsNotNull(universe);

        try
        {
            var outputDevice = PixieDriverViewModel.Device;
            outputDevice.Output = SelectedOutput.InitialValue;
            outputDevice.OutputSection = SelectedOutputSection.InitialValue;
            // Art-Net forwarding uses the user's `UniverseId` as the start universe, while the
            // pattern loop forces 0.
            outputDevice.StartUniverseId = UniverseId;

            // Firing off async fire-and-forget in here. Glhf
            SendUniverseAsync(universe, outputDevice);

            string sent = FindLocalizedStringOrReturnTheKey("Sent");
            string universeId = FindLocalizedStringOrReturnTheKey("UniverseId");
            string channels = FindLocalizedStringOrReturnTheKey("Channels");
            string at = FindLocalizedStringOrReturnTheKey("At");
            var receivedAtLocalTime = TimingProvider.ConvertToLocalTime(universe.ReceivedAtUtc);
            // Example: universe 3 with 512 channels gives "Sent. UniverseId: 3. Channels: 512 At
            // <local time>". Localized words fall back to their keys.
            var universeStatus = $"{sent}. {universeId}: {universe.Id}. {channels}: {universe.Channels.Length} {at} {receivedAtLocalTime}";
            ArtNetStatus = $"{_flattenedStatus}. {universeStatus}";
        }
        catch (Exception exception)
        {
            UiLogger.LogException(exception);
        }
    }

    /// <summary>
    /// `async void` has no caller to observe errors, so every exception is caught and logged here.
    /// </summary>
    private async void SendUniverseAsync(IUniverse universe, IPixieDriver driver)
    {
        try
        {
            // No token is passed, so an Art-Net send in progress is not stopped by cleanup. Only
            // `SendingDisabled` suppresses it.
            await SendToDriverAsync(driver, universe.Id, universe.Channels, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            UiLogger.LogException(exception);
        }
    }

    public ICommand SetOutputParamsForDeviceCommand { get; }

    private ICommand BuildSetOutputParamsForDeviceCommand() => BuildReactiveCommand(SetOutputParamsForDevice);

    private void SetOutputParamsForDevice()
    {
        var pixieDriver = PixieDriverViewModel.Device;
        pixieDriver.Output = SelectedOutput.InitialValue;
        pixieDriver.OutputSection = SelectedOutputSection.InitialValue;
    }

    public ICommand SetMappingDescriptionCommand { get; }

    private ICommand BuildSetMappingDescriptionCommand() => BuildReactiveCommand(
        SetMappingDescriptionAsync
    );

    private Task SetMappingDescriptionAsync(CancellationToken ct = default)
    {
        string outputName = Enum.GetName(SelectedOutput.InitialValue)!;
        string outputSectionName = Enum.GetName(SelectedOutputSection.InitialValue)!;
        // Example: the output and section enum member names are joined after
        // "PixieDriverMappings". When no localized text exists, the key itself becomes the
        // description.
        string key = $"PixieDriverMappings{outputName}{outputSectionName}";
        string localizedKey = FindLocalizedStringOrReturnTheKey(key);
        // The property is set on the UI thread because the command may finish on another thread.
        return TimingProvider.ExecuteInUIThreadAsync(() => MappingDescription = localizedKey, ct);
    }

    public ICommand SelectedSourceChangedCommand { get; }

    private ICommand BuildSelectedSourceChangedCommand() => BuildReactiveCommand(OnSelectedSourceChangedAsync);

    private async Task OnSelectedSourceChangedAsync(CancellationToken ct = default)
    {
        // Cleanup is awaited first so the old receiver or pattern loop is stopped before the new
        // source starts. Otherwise both could send to the driver at once.
        await CommandExecutor.ExecuteCommandAsync(CleanOpenedResourcesCommand).ConfigureAwait(false);
        // Disables show output if needed. This runs after cleanup because cleanup re-enables
        // output that was previously taken over.
        OnSelectedSourceChanged(SelectedSource);

        // The SelectSource placeholder matches neither branch, so choosing it only cleans up.
        if (PixieDriverSendSources.LiveArtNet.Equals(SelectedSource.InitialValue))
        {
            CommandExecutor.ExecuteCommand(StartReceivingArtNetCommand);
        }
        else if (PixieDriverSendSources.TestPatterns.Equals(SelectedSource.InitialValue))
        {
            CommandExecutor.ExecuteCommand(SendTestPatternCommand);
        }
    }

    public ICommand CleanOpenedResourcesCommand { get; }

    private ICommand BuildCleanOpenedResourcesCommand() => BuildReactiveCommand(OpenCleanOpenedResources);

    private void OpenCleanOpenedResources()
    {
        // Captured into a local so the receiver disposed here is the one read before the field is
        // cleared.
        var driver = ArtNetReceiver;

        // Black is sent only when something was actually sending: a receiver exists or the pattern
        // source is still live.
        if (driver is not null || !SendTestPatternCts.IsCancellationRequested)
        {
            SendTestPatternCts.Cancel();
            driver?.Dispose();
            // This starts a new black pattern loop, which `SendBlackToOutput` limits to about one
            // second.
            CommandExecutor.ExecuteCommand(SendBlackToOutputCommand);
        }

        ArtNetReceiver = null;

        // Restores the show output only when this view model disabled it, then clears the flag so
        // a second cleanup does not enable it again.
        if (WasOutputEnabled)
        {
            _outputConfig.IsEnabled = true;
            WasOutputEnabled = false;
        }
    }

    public ICommand StartReceivingArtNetCommand { get; }

    private ICommand BuildStartReceivingArtNetCommand() => BuildReactiveCommand(StartReceivingArtNetAsync);

    private async Task StartReceivingArtNetAsync(CancellationToken ct = default)
    {
        IEnumerable<IDeviceDescription> inputDevicesSource = _outputService.GetArtNetInputDevices();

        // With no Art-Net input device the method returns quietly. The receiver stays null and the
        // status is unchanged.
        if (inputDevicesSource.Any())
        {
            // Only the first device reported is used.
            IDeviceDescription inputDeviceSource = inputDevicesSource.First();

            if (inputDeviceSource is not ArtNetDeviceDescription artNetDeviceSource)
            {
                throw new InvalidCastException($"input should be of type {nameof(ArtNetDeviceDescription)}");
            }

            var industrialInputDevice = _outputService.CreateReceiver(artNetDeviceSource);
            var testPatternUniverseListener = new PixieDriverSendControlUniverseListener(this);
            // The listener is attached before `StartAsync` so universes arriving right after start
            // are not missed.
            industrialInputDevice.UniverseListener = testPatternUniverseListener;
            var broadcastDescription = $"{artNetDeviceSource.NetworkAddress}: {artNetDeviceSource.Port}";
            // The context is kept so the property updates below resume on the calling context.
            await industrialInputDevice.StartAsync(ct).ConfigureAwait(true);
            // Assigned only after a successful start, so a failed start leaves nothing for cleanup
            // to dispose.
            ArtNetReceiver = industrialInputDevice;
            _flattenedStatus = $"{FindLocalizedStringOrReturnTheKey("Listening")}: {broadcastDescription}";
            ArtNetStatus = _flattenedStatus;
        }
    }

    public ICommand SendTestPatternCommand { get; }

    private ICommand BuildSendTestPatternCommand() => BuildReactiveCommand(StartSendingTestPatterns);

    public CancellationTokenSource SendTestPatternCts
    {
        get => _sendTestPatternCts;
        set => _sendTestPatternCts = value;
    }

    private void StartSendingTestPatterns()
    {
        // The pattern subscription fires for every pattern change. This check ignores it unless
        // the test pattern source is active.
        if (!PixieDriverSendSources.TestPatterns.Equals(SelectedSource.InitialValue))
        {
            return;
        }

        var patternType = SelectedTestPattern.InitialValue;
        SendTestPatterns(patternType);
    }

    private void SendTestPatterns(PatternGeneratorPatterns patternType)
    {
        var pixelOrdering = PixieDriverViewModel.ParametersDevice.Parameters.CommonParameters.OutputPixelOrder;
        var pixieDriver = PixieDriverViewModel.Device;
        // The slot count and pixel size follow the device's pixel order. An RGB order gives RGB
        // pixels, and any other order gives RGBW.
        var dmxSlotLimit = _driverAssistant.GetLastDmxSlot(pixieDriver, pixelOrdering);
        var pixelMode = PixieDriverViewModel.Device.IsRgb(pixelOrdering) ? PixelMode.RGB : PixelMode.RGBW;
        var pixelSize = _driverAssistant.GetPixelSize(pixelMode);
        var patternGenerator = new PatternGenerator(dmxSlotLimit, pixelSize, patternType);
        // The previous loop is cancelled before the source is replaced, so at most one loop is
        // tied to the current source.
        SendTestPatternCts.Cancel();
        SendTestPatternCts = new CancellationTokenSource();
        // Not awaited: the loop runs until its token is cancelled, and its errors are logged
        // inside the loop.
        _ = SendTestPatternContinuouslyAsync(patternGenerator, pixieDriver, UiLogger, SendTestPatternCts.Token);
    }

    public ICommand SendBlackToOutputCommand { get; }

    private ICommand BuildSendBlackToOutputCommand() => BuildReactiveCommand(SendBlackToOutput);

    private void SendBlackToOutput()
    {
        SendTestPatterns(PatternGeneratorPatterns.AllLedsToBlack);
        // The black loop gets the new source from `SendTestPatterns`. Cancelling it after one
        // second sends black frames for about that long. Once it is cancelled, cleanup treats the
        // pattern as stopped.
        SendTestPatternCts.CancelAfter(TimeSpan.FromSeconds(1));
    }

    private async Task SendTestPatternContinuouslyAsync(
        IPatternGenerator generator,
        IPixieDriver pixieDriver,
        IRalbenorLogger logger,
        CancellationToken ct
    )
    {
        // Elapsed time comes from a monotonic tick count, so clock changes do not disturb animated
        // patterns.
        long startTime = Environment.TickCount64;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var currentTime = Environment.TickCount64 - startTime;
                var data = generator.GetNextDmxFrame(currentTime);
                // Output and section are read on every frame, so selection changes reach a running
                // pattern without restarting it.
                var outputConfiguration = SelectedOutput.InitialValue;
                pixieDriver.Output = outputConfiguration;
                var outputSectionConfiguration = SelectedOutputSection.InitialValue;
                pixieDriver.OutputSection = outputSectionConfiguration;
                pixieDriver.StartUniverseId = 0;

                // The same frame goes to data universes 0 to 3. A control byte of 255 from the
                // assistant skips that universe for the current output and section.
                for (int i = 0; i < 4; i++)
                {
                    ushort dataUniverseId = Convert.ToUInt16(i);
                    var universeAssignment = _driverAssistant.CalculateControlByte(dataUniverseId, outputConfiguration, outputSectionConfiguration);

                    if (universeAssignment == 255)
                    {
                        continue;
                    }

                    await SendToDriverAsync(pixieDriver, dataUniverseId, data, ct).ConfigureAwait(false);
                }
            }
            catch (Exception exc)
            {
                logger.LogException(exc);
            }

            // Frames are paced about 12 ms apart. The token also interrupts this wait when the
            // loop is cancelled.
            await TimingProvider.DelayAsync(TimeSpan.FromMilliseconds(12), ct).ConfigureAwait(false);
        }
    }

    private async Task SendToDriverAsync(IPixieDriver pixieDriver, ushort universeId, byte[] data, CancellationToken ct)
    {
        // Checked on every send, so starting an upload stops output from both sources immediately
        // without cancelling them.
        if (!SendingDisabled)
        {
            await pixieDriver.SendDmxAsync(universeId, data, ct).ConfigureAwait(false);
        }
    }

    public override void Dispose()
    {
        // Cleanup runs after the base disposal, so it still stops the receiver and pattern, sends
        // black and restores show output.
        base.Dispose();
        CommandExecutor.ExecuteCommand(CleanOpenedResourcesCommand);
    }
}
