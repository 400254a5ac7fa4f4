/*
 * Base MIDI service that keeps the input port list, the chosen input and the channel settings as
 * reactive properties. It turns incoming MIDI events into tempo updates and program or bank change
 * notifications. The constructor fills the port list with a placeholder, runs the subclass's
 * Initialize and applies the given MidiConfig. It then wires observers that write each later
 * setting change back into that config and the app settings. Events from an opened device go
 * through ProcessEvent, which first hands each one to MessageHandler. Clock messages then feed a
 * throttled rolling BPM estimate, while control and program changes are routed by channel to
 * ProgramChanged or the tempo calculator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using CircularBuffer;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
namespace RALBENOR.Midi;
public abstract partial class MidiServiceBase : ReactiveObject, IMidiService, IMidiMessageSource
{
    /// <summary>
    /// Controller number that ProcessEvent treats as a tap-tempo button; only values above zero
    /// count as a beat.
    /// </summary>
    public const int TAP_TEMPO_CC = 103;
    /// <summary>
    /// Placeholder port shown when no device is chosen; IsChosenInput compares SelectedInput with
    /// it by reference, so this same instance must be used.
    /// </summary>
    public static readonly MidiPortItem NO_INPUT = new()
    {
        Id = string.Empty,
        Name = "NO MIDI INPUT DEVICE"
    };
    
    [Reactive]
    private ObservableCollection<MidiPortItem> _inputs;
    [Reactive]
    private MidiPortItem _selectedInput;
    [Reactive]
    private bool _midiLearn;
    [Reactive]
    private MidiConfig _midiConfig;
    /// <summary>
    /// Channel choices for the pickers, filled in the constructor so that a list index equals the
    /// stored channel value.
    /// </summary>
    [Reactive]
    private ObservableCollection<string> _programBankChangeChannels;
    [Reactive] private bool _syncMidiClock;
    /// <summary>
    /// For bank and program change, 0 means OMNI (any channel); the tap tempo channel has no such
    /// case and must equal the event's converted channel.
    /// </summary>
    [Reactive] private int _selectedBankChangeChannel;
    [Reactive] private int _selectedProgramChangeChannel;
    [Reactive] private int _selectedTapTempoChannel;
    
    public ITempoCalculator TempoCalculator { get; }
    public Action<MidiEventRalbenor>? MessageHandler { get; set; }
    
    /// <summary>
    /// Subclasses push raw event text here through OnRawMidiEventReceived; outside code only sees
    /// the read-only observable.
    /// </summary>
    private readonly Subject<string> rawMidiEvents = new();
    public IObservable<string> RawMidiEvents => rawMidiEvents.AsObservable();

    protected void OnRawMidiEventReceived(string midiEventString)
    {
        rawMidiEvents.OnNext(midiEventString);
    }

    /// <summary>
    /// Protected so subclasses can raise program changes too; ProcessEvent emits here for bank
    /// select and program change events.
    /// </summary>
    protected readonly Subject<ProgramChange> _programChanged = new();

    public IObservable<ProgramChange> ProgramChanged => _programChanged.AsObservable();

    protected RALBENOR.Data.Logger.IRalbenorLogger Logger { get; }

    protected RALBENOR.Utils.IFilesystemProvider FilesystemProvider { get; }
    public ICommand ScanForDevicesCommand { get; }

    public MidiServiceBase(MidiConfig config, RALBENOR.Data.Logger.IRalbenorLogger logger, RALBENOR.Utils.IFilesystemProvider filesystemProvider, IAppSettings appSettings, IMidiDeviceProvider midiDeviceProvider, ITempoCalculator tempoCalculator)
    {
        Guard.IsNotNull(config);
        Guard.IsNotNull(tempoCalculator);
        
        TempoCalculator = tempoCalculator;
        Guard.IsNotNull(logger);
        Guard.IsNotNull(filesystemProvider);
        Guard.IsNotNull(appSettings);
        Guard.IsNotNull(midiDeviceProvider);

        Logger = logger;
        FilesystemProvider = filesystemProvider;
        this.midiDeviceProvider = midiDeviceProvider;
        
        Inputs = new ObservableCollection<MidiPortItem>();
        ProgramBankChangeChannels = new ObservableCollection<string>();
        // Builds 35 choices: index 0 is OMNI and indexes 1 to 34 are shown as their numbers.
        Enumerable.Range(0, 35)
            .ForEach(a => ProgramBankChangeChannels.Add(a == 0 ? "OMNI" : a.ToString()));
        // The placeholder goes in first so the picker has a valid item before any scan.
        Inputs.Add(NO_INPUT);
        SelectedInput = NO_INPUT;
        
        // Runs before the command, MidiConfig and observers are set up, so the subclass's
        // Initialize cannot rely on them.
        Initialize();
        
        var scanForDevices = CreateScanForDevicesCommand();
        ScanForDevicesCommand = scanForDevices;
        MidiConfig = config;
        
        //apply settings when the config changes
        this.WhenAnyValue(x => x.MidiConfig)
            .Skip(1)
            .Where(x => x != null)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(t =>
            {
                LoadConfig(t);
            });
        if(config != null)
            LoadConfig(config);
        
        // Observers are wired after LoadConfig, so the loaded values are already in the properties
        // when they first fire.
        CreateConfigSaver(appSettings);
        midiDeviceProvider.InputDeviceChanged += MidiDeviceProvider_InputDeviceChanged;
    }
    
    private readonly Subject<MidiInputSelection> inputSelected = new();
    public IObservable<MidiInputSelection> InputSelected => inputSelected.AsObservable();

    private MidiPortItem selectedPort = NO_INPUT;
    
    private MidiPortItem? allowedInput;
    private IMidiDevice? device;
    private IEnumerable<MidiPortItem> inputs = Array.Empty<MidiPortItem>();

    /// <summary>
    /// With the placeholder selected every port is accepted; otherwise only the port whose name
    /// matches the chosen input.
    /// </summary>
    protected bool IsChosenInput(string portName)
    {
        if (SelectedInput != NO_INPUT)
            return SelectedInput.Name == portName;
        return true;
    }

    protected abstract void Initialize();
    public abstract void SelectInput(MidiPortItem input);
    private void CreateConfigSaver(IAppSettings settings)
    {
        // Each observer here also fires once on subscription with the current value, so the loaded
        // values are written back straight away.
        this.WhenAnyValue(x => x.SelectedInput)
            .Where(x => x != null)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(t => SaveConfig(settings, t!));

        this.WhenAnyValue(x => x.SyncMidiClock)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(t =>
            {
                // Mutates the current config in place and then reassigns it to settings, so the
                // app settings receive the updated object.
                var config = MidiConfig;
                if (config != null)
                {
                    config.SyncMidiClock = t;
                    if (settings != null)
                        settings.MidiConfig = config;
                }
            });
        this.WhenAnyValue(x => x.SelectedTapTempoChannel)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(t =>
            {
                // Same write-back as for SyncMidiClock, for the tap tempo channel.
                var config = MidiConfig;
                if (config != null)
                {
                    config.SelectedTapTempoChannel = t;
                    if (settings != null)
                        settings.MidiConfig = config;
                }
            });
        this.WhenAnyValue(x => x.SelectedBankChangeChannel)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(t =>
            {
                var config = MidiConfig;
                if (config != null)
                {
                    config.SelectedBankChangeChannel = t;
                    if (settings != null)
                        settings.MidiConfig = config;
                }
            });
        this.WhenAnyValue(x => x.SelectedProgramChangeChannel)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(t =>
            {
                var config = MidiConfig;
                if (config != null)
                {
                    config.SelectedProgramChangeChannel = t;
                    if (settings != null)
                        settings.MidiConfig = config;
                }
            });
    }
    
    /// <summary>
    /// Rescans whenever the provider reports a device change; exceptions are logged instead of
    /// escaping the event handler.
    /// </summary>
    private void MidiDeviceProvider_InputDeviceChanged(object? sender, System.EventArgs e)
    {
        try
        {
            ScanForDevices();
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
        }
    }
    
    private void Close()
    {
        var dev = device; // Capture for thread safety
        if (dev != null)
        {
            // The handler is detached before Dispose so this service stops receiving that device's
            // events; ClosePort then lets the subclass release its own port.
            dev.MidiEvent -= Device_MidiEvent;
            dev.Dispose();
            device = null;
        }

        ClosePort();
    }

    protected abstract void ClosePort();

    /// <summary>
    /// Close runs first in both branches. Only a port found in the last scan result (compared with
    /// ==) gets a device opened, and any other item is passed to the subclass's SelectInput.
    /// </summary>
    private void OpenInputDevice(MidiPortItem input)
    {
        Close();

        if (inputs.Any(p => p == input))
        {
            device = midiDeviceProvider.CreateDevice(input);
            device.MidiEvent += Device_MidiEvent;
        }
        else
        {
            SelectInput(input);
        }
    }
    
    private void Device_MidiEvent(object? sender, MidiEventRalbenor e)
    {
        Logger.LogInfo($"Event: {e.Type}, received from {this.GetMethodName()}");

        ProcessEvent(e);
    }

    public virtual void ScanForDevices()
    {
        // inputs is replaced by the fresh result, but Inputs only grows: a port is added when no
        // item with the same name exists, and none are removed.
        var devices = midiDeviceProvider.GetInputDevices();
        
        inputs = devices;
        
        foreach (var midiPortItem in devices)
        {
            if (!Inputs.Any(p => p.Name == midiPortItem.Name))
            {
                Inputs.Add(midiPortItem);
            }
        }
    }

    private void LoadConfig(MidiConfig config)
    {
        //apply settings
        Logger.LogInfo($"Selecting input device {config.SelectedInputName}...");

        // Matches by name; if the saved input isn't among the current ports, SelectedInput stays
        // as it was.
        var device = Inputs.FirstOrDefault(p => p.Name == config.SelectedInputName);
        if (device != null)
        {
            SelectedInput = device;
        }

        // Setting these properties triggers the write-back observers, which store the same values
        // into the current MidiConfig.
        SyncMidiClock = config.SyncMidiClock;
        SelectedTapTempoChannel = config.SelectedTapTempoChannel;
        SelectedProgramChangeChannel = config.SelectedProgramChangeChannel;
        SelectedBankChangeChannel = config.SelectedBankChangeChannel;
    }

    protected void CalculateClock()
    {
        // Nothing is measured while sync is off, so the counter and timestamp keep their last
        // values.
        if (!SyncMidiClock)
            return;

        if (++_calcClockCallCount % 9 != 0) // Throttle calculations
            return;

        // Elapsed time covers the nine counted calls since the last sample.
        long elapsed = Environment.TickCount64 - _lastCalcClockTime;
        _lastCalcClockTime = Environment.TickCount64;
        _calcClockCallCount = 0;

        // Gaps of 3 seconds or more are not averaged; the timestamp and counter are still reset,
        // so the next sample measures from here.
        if (elapsed < 3000)
        {
            // Worked example: at 120 BPM a pulse lasts about 20.83 ms, nine pulses 187.5 ms, and
            // 540000 / (24 * 187.5) = 120. The three-entry tempo buffer then smooths successive
            // rounded values.
            _stampBuffer.PushBack(elapsed);

            // Calculate BPM using rolling average of clock timings
            // Each sampled interval spans nine clock pulses; a quarter note spans 24.
            _tempoBuffer.PushBack(Math.Round(60000.0 * 9 / (24 * _stampBuffer.Average())));
            double averageBpm = _tempoBuffer.Average();

            // The with expression copies the record, changing only bpm and ppq; ppq 24 matches
            // MIDI clock's 24 pulses per quarter note.
            _midiTimeInfo = _midiTimeInfo with
            {
                bpm = averageBpm,
                ppq = 24
            };
            
            TempoCalculator.SetTempo(_midiTimeInfo);
        }
    }

    /// <summary>
    /// Averages the last 17 interval samples, each spanning nine counted calls.
    /// </summary>
    private readonly CircularBuffer<long> _stampBuffer = new(17); // For clock timing averages
    /// <summary>
    /// Holds the last 3 rounded BPM values.
    /// </summary>
    private readonly CircularBuffer<double> _tempoBuffer = new(3); // For BPM averaging
    /// <summary>
    /// Starts at construction time, so the first sample measures from then.
    /// </summary>
    private long _lastCalcClockTime = Environment.TickCount64;
    private int _calcClockCallCount = 0;

    /// <summary>
    /// Updated only with with-expressions, so fields other than bpm and ppq keep their values.
    /// </summary>
    protected TimeInfo _midiTimeInfo = new TimeInfo();
    private readonly IMidiDeviceProvider midiDeviceProvider;

    public void ProcessEvent(MidiEventRalbenor midiEvent)
    {
        // Every event reaches MessageHandler first, even those handled or ignored below.
        MessageHandler?.Invoke(midiEvent);

        // Start and song position messages count toward the nine-call throttle just like clock
        // pulses.
        if (midiEvent.Type is MidiEventType.Clock or MidiEventType.SongPositionPointerMessage or MidiEventType.Start)
        {
            CalculateClock();
            return;
        }
        
        if (midiEvent.Type is MidiEventType.Continue or MidiEventType.Stop)
        {
            // Stop and Continue set ppq to 1 and keep the last bpm.
            _midiTimeInfo = _midiTimeInfo with
            {
                ppq = 1
            };

            TempoCalculator.SetTempo(_midiTimeInfo);
            
            return;
        }
        
        // The channel is converted once and compared with the selected channels, where 0 is the
        // OMNI entry.
        var humanReadableIndex = MidiUtils.ConvertOffsetToHumanReadableIndex(midiEvent.Channel);

        // BankSelectFine is routed by exact channel only, so with 0 selected it matches just when
        // the converted channel is 0. If the bank and program channels are equal, one event emits
        // both a BankSelect and a ProgramChange, each carrying the event's Id.
        if (midiEvent.Type == MidiEventType.BankSelectFine
            && SelectedBankChangeChannel == humanReadableIndex)
        {
            _programChanged.OnNext(new ProgramChange
            {
                ProgramChangeType = ProgramChangeType.BankSelect,
                Value = midiEvent.Id
            });
        }

        if (midiEvent.Type == MidiEventType.BankSelectFine &&
            SelectedProgramChangeChannel == humanReadableIndex)
        {
            _programChanged.OnNext(new ProgramChange()
                { ProgramChangeType = ProgramChangeType.ProgramChange, Value = midiEvent.Id });
        }

        //Program change
        if (midiEvent.Type == MidiEventType.ControlChange
            && midiEvent.Id == 0
            && (SelectedBankChangeChannel is 0 || SelectedBankChangeChannel == humanReadableIndex))
        {
            // Controller 0 carries the bank number in Value; the return skips the later checks.
            _programChanged.OnNext(new ProgramChange
            {
                ProgramChangeType = ProgramChangeType.BankSelect,
                Value = midiEvent.Value
            });
            return;
        }

        if (midiEvent.Type == MidiEventType.ControlChange
            && midiEvent.Id == MidiServiceBase.TAP_TEMPO_CC
            && SelectedTapTempoChannel == humanReadableIndex)
        {
            // A value of 0 adds no beat; the return skips the program change check either way.
            if (midiEvent.Value > 0)
                TempoCalculator.AddOneBeat();
            return;
        }

        // A program change is taken on the chosen program change channel, or on any with OMNI (0).
        if (midiEvent.Type == MidiEventType.ProgramChange
            && (SelectedProgramChangeChannel is 0 || SelectedProgramChangeChannel == humanReadableIndex))
        {
            // Value carries the program number.
            _programChanged.OnNext(new ProgramChange
            {
                ProgramChangeType = ProgramChangeType.ProgramChange,
                Value = midiEvent.Value
            });
        }
    }
}
