/*
 * Receives MIDI input through RtMidi and turns each incoming message into a display string and an
 * application-level event. SelectInput closes any open port, saves the chosen name in the config
 * and reopens the matching RtMidi input, attaching the delegate that Initialize stored. Received
 * bytes flow from MidiEventReceivedCallback through HandleMidiMessage and HandleMidiEvent into the
 * base class's OnRawMidiEventReceived and ProcessEvent, while clock bytes go only to
 * CalculateClock. ScanForDevices rebuilds the Inputs collection from a fresh RtMidi enumeration
 * and, when the native library fails to load, logs the folder contents before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text;
using Commons.Music.Midi;
using Commons.Music.Midi.RtMidi;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using ReactiveUI;
using Serilog;

namespace RALBENOR.Midi;

/// <summary>
/// MIDI service that uses RtMidi.
/// </summary>
/// <param name="config">The MIDI configuration data structure used in this MIDI service.</param>
/// <param name="logger">The logger to use instead of the logging mechanism using the Serilog logger.</param>
/// <param name="filesystemProvider">The implementation filesystem provider.</param>
/// <param name="appSettings">The application settings.</param>
/// <param name="midiDeviceProvider">The device provider, for a safer MIDI scan.</param>
/// <param name="tempoCalculator">The clock tempo calculator.</param>
public unsafe class MidiService(
    MidiConfig config,
    IRalbenorLogger logger,
    IFilesystemProvider filesystemProvider,
    IAppSettings appSettings,
    IMidiDeviceProvider? midiDeviceProvider,
    ITempoCalculator tempoCalculator)
    : MidiServiceBase(config, logger, filesystemProvider, appSettings, midiDeviceProvider, tempoCalculator), IMidiService
{
    // The native callback
    private RtMidiCCallback? _nativeCallback;

    // The input port
    private RtMidiInputDevice? _inputPort;

    /// <inheritdoc/>
    protected override void Initialize()
    {
        // Storing the delegate in a field keeps it reachable for the service's lifetime, which is
        // what protects it while native code can still call it through the pointer passed to
        // SetCallback.
        _nativeCallback = MidiEventReceivedCallback;
        GC.KeepAlive(_nativeCallback);
    }

    /// <summary>
    /// RtMidi calls this for each received message. The double timing is truncated when stored as
    /// Timestamp, so 0.75 becomes 0.
    /// </summary>
    private void MidiEventReceivedCallback(double timing, byte* messageNative, long length, IntPtr userData)
    {
        // A one-byte MIDI clock message is treated as a clock tick and only feeds tempo tracking;
        // nothing is converted or logged for it.
        if (length == 1 && messageNative[0] == MidiEvent.MidiClock)
        {
            CalculateClock();
            return;
        }

        // The bytes are copied into a managed array so the rest of the pipeline never touches the
        // native pointer; length is narrowed to int for Marshal.Copy.
        var message = new byte[length];
        Marshal.Copy((IntPtr)messageNative, message, 0, (int)length);
        MidiReceivedEventArgs args = new()
        {
            Data = message,
            Start = 0,
            Length = message.Length,
            Timestamp = (long)timing
        };
        HandleMidiMessage(this, args);
    }

    /// <inheritdoc/>
    protected override void ClosePort()
    {
        // With no open port there is nothing to close, so ClosePort can be called repeatedly, as
        // SelectInput does before every change.
        if (_inputPort is null)
            return;

        Log.Debug("ClosePort()");
        try
        {
            // The callback is cancelled first so no further messages are delivered through it
            // while the port is being closed.
            _inputPort.CancelCallback();
            _inputPort.Close();
        }
        catch (Exception ex)
        {
            Log.Error("[SETTING] MainViewModel: Can't close connection to 'MIDI IN': " + ex.Message);
        }
        finally
        {
            // Clearing the field in finally means even a failed close leaves no port recorded, so
            // the next SelectInput opens a fresh one.
            _inputPort = null;
        }
    }

    /// <inheritdoc/>
    public override void SelectInput(MidiPortItem input)
    {
        if (MidiConfig is null)
            return;

        // Close
        ClosePort();

        // Save current setting
        MidiConfig.SelectedInputName = input.Name;

        // A port item with an empty Id only updates the saved name and leaves the input closed.
        if (input.Id == string.Empty)
            return;
        // The device is matched by name, not by Id, against a new RtMidi enumeration taken at this
        // moment.
        IMidiPortDetails? inputPort = GetInputDevices().FirstOrDefault(IsSelectedInput);

        // A port opens only when the saved name appears both in Inputs and in the live device
        // list; the RtMidi Id string is then parsed as an integer port index.
        if (Inputs.Any(IsSelectedInputItem)
            && inputPort is not null)
        {
            // Open
            _inputPort = MidiDeviceManager.OpenInput(int.Parse(inputPort.Id));
            // Passing false for all three types lets SysEx, timing and active-sensing messages
            // through, which the clock path in the callback depends on.
            _inputPort.SetIgnoredTypes(false, false, false);
            _inputPort.SetCallback(_nativeCallback!, IntPtr.Zero);
            Log.Debug("Message recognized on : " + MidiConfig.SelectedInputName);
        }
    }

    private void HandleMidiMessage(object? sender, MidiReceivedEventArgs e)
    {
        // One buffer can yield several events; each is logged and handled in order.
        foreach (MidiEvent midiEvent in MidiEvent.Convert(e.Data, e.Start, e.Length))
        {
            Log.Debug($"{e.Timestamp}, {e.Start}, {e.Length}");
            HandleMidiEvent(midiEvent);
        }
    }

    ///<inheritdoc/>
    public MidiEventRalbenor ConvertToMidiEventRalbenor(MidiEvent midiEvent)
    {
        // Event types not matched below come back with the default Type and all fields zero.
        var midiEventRalbenor = new MidiEventRalbenor
        {
            Type = default,
            Channel = 0,
            Id = 0,
            Value = 0
        };

        if (midiEvent.EventType == MidiEvent.SysEx2
            || midiEvent.EventType == MidiEvent.SysEx1)
        {
            midiEventRalbenor.Type = MidiEventType.SysEx;
        }
        else if (midiEvent.EventType == MidiEvent.MidiStart)
        {
            midiEventRalbenor.Type = MidiEventType.Start;
        }
        else if (midiEvent.EventType == MidiEvent.MidiStop)
        {
            midiEventRalbenor.Type = MidiEventType.Stop;
        }
        else if (midiEvent.EventType == MidiEvent.NoteOn)
        {
            midiEventRalbenor.Type = MidiEventType.NoteOn;
            midiEventRalbenor.Channel = midiEvent.Channel;
            // For note messages Msb carries the note number and Lsb the velocity.
            midiEventRalbenor.Id = midiEvent.Msb;
            midiEventRalbenor.Value = midiEvent.Lsb;
        }
        else if (midiEvent.EventType == MidiEvent.NoteOff)
        {
            midiEventRalbenor.Type = MidiEventType.NoteOff;
            midiEventRalbenor.Channel = midiEvent.Channel;
            midiEventRalbenor.Id = midiEvent.Msb;
            midiEventRalbenor.Value = midiEvent.Lsb;
        }
        else if (midiEvent.EventType == MidiEvent.CC)
        {
            midiEventRalbenor.Type = MidiEventType.ControlChange;
            midiEventRalbenor.Channel = midiEvent.Channel;
            // For control change Msb is the controller number and Lsb its value.
            midiEventRalbenor.Id = midiEvent.Msb;
            midiEventRalbenor.Value = midiEvent.Lsb;
        }
        else if (midiEvent.EventType == MidiEvent.Program)
        {
            midiEventRalbenor.Type = MidiEventType.ProgramChange;
            midiEventRalbenor.Channel = midiEvent.Channel;
            // Program change has a single data byte, so it goes into Value. For example, program 5
            // on channel offset 0 gives Channel 0, Id 0, Value 5.
            midiEventRalbenor.Id = 0;
            midiEventRalbenor.Value = midiEvent.Msb;
        }

        return midiEventRalbenor;
    }

    ///<inheritdoc/>
    public string ConvertMidiEventToString(MidiEvent midiEvent)
    {
        string eventAsString = "_";

        // Start, Stop and SysEx map to fixed strings and program change uses FormatChannelMessage;
        // every other type, including types not listed, goes through FormatMidiEvent.
        if (midiEvent.EventType == MidiEvent.MidiStart)
            eventAsString = "NoteOn@";

        else if (midiEvent.EventType == MidiEvent.MidiStop)
            eventAsString = "NoteOff@";

        else if (midiEvent.EventType == MidiEvent.SysEx2
                 || midiEvent.EventType == MidiEvent.SysEx1)
        {
            eventAsString = "PC##_@";
        }

        else if (midiEvent.EventType == MidiEvent.NoteOn)
            eventAsString = FormatMidiEvent(midiEvent);

        else if (midiEvent.EventType == MidiEvent.NoteOff)
            eventAsString = FormatMidiEvent(midiEvent);

        else if (midiEvent.EventType == MidiEvent.CC)
            eventAsString = FormatMidiEvent(midiEvent);

        else if (midiEvent.EventType == MidiEvent.Program)
            eventAsString = FormatChannelMessage(midiEvent.Channel, midiEvent.Msb);
        else
            eventAsString = FormatMidiEvent(midiEvent);

        return eventAsString;
    }

    private void HandleMidiEvent(MidiEvent midiEvent)
    {
        // The display string is raised before the converted event is processed.
        var eventAsString = ConvertMidiEventToString(midiEvent);
        OnRawMidiEventReceived(eventAsString);

        var midiEventRalbenor = ConvertToMidiEventRalbenor(midiEvent);
        ProcessEvent(midiEventRalbenor);
    }

    private static IEnumerable<IMidiPortDetails> GetInputDevices()
    {
        // A new RtMidiAccess is created on each call, so the list reflects the devices present at
        // that moment.
        var access = new RtMidiAccess();
        IEnumerable<IMidiPortDetails> MidiInputPortDetails = access.Inputs;

        return MidiInputPortDetails;
    }

    /// <inheritdoc/>
    public override void ScanForDevices()
    {
        try
        {
            // Get devices
            IEnumerable<IMidiPortDetails> inputPortDetails = GetInputDevices();

            // Entries whose names appear in the current device list are removed and re-added below
            // with their current Id. Entries for devices that are no longer listed remain in
            // Inputs.
            Inputs.RemoveWhere(input => inputPortDetails.FirstOrDefault(c => c.Name == input.Name) is not null);

            // Add available devices
            inputPortDetails.ForEach(input =>
            {
                // Adding only names not already present keeps each name at most once, even when a
                // device reports the same name twice.
                if (Inputs.FirstOrDefault(c => c.Name == input.Name) is null)
                {
                    Inputs.Add(new()
                    {
                        Id = input.Id,
                        Name = input.Name
                    });
                }
            });

            // The base scan runs after Inputs has been rebuilt.
            base.ScanForDevices();

            Log.Debug("Inputs: " + string.Join(", ", Inputs));

            // Only the names of devices present now are passed on, without their Ids.
            FollowChosenInput(inputPortDetails.Select(static c => c.Name).ToList());
        }
        catch (TypeInitializationException)
        {
            // Output error message along with the filesystem structure
            var parentFolder = FilesystemProvider.CurrentFolder;
            // The "**" pattern asks the filesystem provider for every file under the current
            // folder, which is attached as debug info.
            var searchPattern = "**";
            IEnumerable<string> fileList =
                FilesystemProvider.GetAllFiles(ref parentFolder, ref searchPattern);
            var fileListString = fileList.Any() ? string.Join("\n", fileList) : "No files found.";
            var debugInfo = new Dictionary<string, string>
            {
                { "Debug info", fileListString },
            };
            Logger.LogInfo("The librtmidi.so library couldn't load.", debugInfo);

            // A bare throw rethrows the original exception with its stack trace after the log
            // entry is written.
            throw;
        }
    }

    /// <summary>
    /// Both comparisons use string equality, which is exact and case-sensitive, so a renamed device
    /// no longer matches the saved selection.
    /// </summary>
    private bool IsSelectedInput(IMidiPortDetails device) => device.Name == MidiConfig.SelectedInputName;
    private bool IsSelectedInputItem(MidiPortItem device) => device.Name == MidiConfig.SelectedInputName;

    internal static string FormatMidiEvent(MidiEvent midiEvent)
    {
        var eventTypeName = GetEventTypeName(midiEvent.EventType);
        var channel = MidiUtils.ConvertOffsetToHumanReadableIndex(midiEvent.Channel);
        var msb = midiEvent.Msb;
        var lsb = midiEvent.Lsb;
        // For example, a Note On with note 60 and velocity 100 is rendered as "Note On ch"
        // followed by the converted channel, then "60 100".
        return $"{eventTypeName} ch{channel} {msb} {lsb}";
    }

    internal static string GetEventTypeName(byte eventType)
    {
        // Any byte not listed is rendered with its decimal value, for example "Unknown event type
        // (0)".
        return eventType switch
        {
            MidiEvent.NoteOff => "Note Off",
            MidiEvent.NoteOn => "Note On",
            MidiEvent.PAf => "Polyphonic Aftertouch",
            MidiEvent.CC => "Control Change",
            MidiEvent.Program => "Program Change",
            MidiEvent.CAf => "Channel Aftertouch",
            MidiEvent.Pitch => "Pitch Bend",
            MidiEvent.SysEx1 => "SysEx",
            MidiEvent.MtcQuarterFrame => "MTC Quarter Frame",
            MidiEvent.SongPositionPointer => "Song Position Pointer",
            MidiEvent.SongSelect => "Song Select",
            MidiEvent.TuneRequest => "Tune Request",
            MidiEvent.SysEx2 => "End of SysEx",
            MidiEvent.MidiClock => "Clock",
            MidiEvent.MidiTick => "Tick",
            MidiEvent.MidiStart => "Start",
            MidiEvent.MidiContinue => "Continue",
            MidiEvent.MidiStop => "Stop",
            MidiEvent.ActiveSense => "Active Sensing",
            MidiEvent.Reset => "Reset",
            _ => $"Unknown event type ({eventType})"
        };
    }

    internal static string FormatChannelMessage(byte channel, byte value)
    {
        // The channel is passed through the same conversion FormatMidiEvent uses, so both formats
        // show a channel the same way.
        var humanReadableChannel = MidiUtils.ConvertOffsetToHumanReadableIndex(channel);
        return $"Channel {humanReadableChannel}: {value}";
    }
}
