/*
 * Exercises MIDI input handling: the device watcher that lists inputs and reports hot-plug, the
 * raw-byte converter, clock-driven tempo, and the plug-in toasts raised from the service's input
 * list. Watcher tests either use MidiDeviceWatcherFactory over devices plugged with
 * StandInInputDevices.Plug, or a DryWetMidiDeviceWatcher built on a delegate that can be made to
 * throw. Service tests build DryWetMidiService with Nothing proxies for each dependency the test
 * does not exercise.
 */
using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Melanchall.DryWetMidi.Multimedia;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Services;
using RALBENOR.Midi;
using RALBENOR.Services;
using RALBENOR.Utils;
using Xunit;

namespace RALBENOR.Tests.Midi;

/// <summary>MIDI inputs listed and followed through hot-plug, over the DryWetMidi stand-in's devices.</summary>
public class MidiInputTests
{
    [Fact]
    public void Watcher_ListsInputs_AndReportsPlugAndUnplug()
    {
        // The keyboard is plugged before the watcher exists, so it must appear in the list that
        // Start reads.
        using var keyboard = StandInInputDevices.Plug("Keyboard");
        using var watcher = MidiDeviceWatcherFactory.Create(TimeProvider.System);
        var changes = new List<IReadOnlyList<MidiInputDeviceInfo>>();
        watcher.InputsChanged += changes.Add;

        watcher.Start();
        Assert.Contains(new MidiInputDeviceInfo("Keyboard", "Keyboard"), watcher.CurrentInputs);

        // Plugging and unplugging raise InputsChanged before the next line runs, so the last list
        // is asserted without waiting. Start itself raises nothing, which is why the count is 2.
        var pads = StandInInputDevices.Plug("Pads");
        Assert.Contains(new MidiInputDeviceInfo("Pads", "Pads"), changes.Last());
        pads.Dispose();
        Assert.DoesNotContain(new MidiInputDeviceInfo("Pads", "Pads"), changes.Last());
        Assert.Equal(2, changes.Count);
    }

    [Fact]
    public void Watcher_KeepsLastList_WhenEnumerationFailsOrNothingChanged()
    {
        bool fail = false;
        var inputs = new[] { new MidiInputDeviceInfo("A", "A") };
        // The delegate replaces system enumeration; flipping fail makes the next Refresh throw
        // inside the watcher.
        using var watcher = new DryWetMidiDeviceWatcher(() => fail ? throw new InvalidOperationException() : inputs);
        int raised = 0;
        watcher.InputsChanged += _ => raised++;
        watcher.Start();

        watcher.Refresh();
        fail = true;
        // Neither a Refresh that returns the same list nor one whose enumeration throws raises
        // InputsChanged. The failing Refresh does not pass its exception on, and CurrentInputs
        // still holds the list from Start.
        watcher.Refresh();

        Assert.Equal(0, raised);
        Assert.Equal(inputs, watcher.CurrentInputs);
    }

    [Fact]
    public void Watcher_StartedAgainAfterAFailedEnumeration_FollowsHotPlug()
    {
        bool fail = true;
        using var watcher = new DryWetMidiDeviceWatcher(() => fail ? throw new InvalidOperationException() : MidiInputList.ReadFromSystem());
        var changes = new List<IReadOnlyList<MidiInputDeviceInfo>>();
        watcher.InputsChanged += changes.Add;

        // A failing first enumeration makes Start throw. The second Start must still hook
        // hot-plug, which the test checks by Drums showing up in some reported list.
        Assert.Throws<InvalidOperationException>(watcher.Start);
        fail = false;
        watcher.Start();

        using var drums = StandInInputDevices.Plug("Drums");
        Assert.Contains(changes, list => list.Contains(new MidiInputDeviceInfo("Drums", "Drums")));
    }

    [Fact]
    public void Converter_MapsRawBytesToEvents()
    {
        var converter = new MidiConverter();

        // The status byte's high nibble picks the type and its low nibble the channel: 0xB2 is a
        // control change on channel 2, with controller 7 and value 100.
        var cc = converter.ParseMidiData(new byte[] { 0xB2, 7, 100 }).Single();
        Assert.Equal((MidiEventType.ControlChange, (byte)2, (byte)7, (byte)100), (cc.Type, cc.Channel, cc.Id, cc.Value));
        var note = converter.ParseMidiData(new byte[] { 0x90, 60, 127 }).Single();
        Assert.Equal((MidiEventType.NoteOn, (byte)0, (byte)60, (byte)127), (note.Type, note.Channel, note.Id, note.Value));
        Assert.Equal(MidiEventType.Clock, converter.ParseMidiData(new byte[] { 0xF8, 0, 0 }).Single().Type);
        // 0xF8 maps to Clock even with trailing data bytes, while 0xE0, pitch bend in MIDI, comes
        // out as Unknown.
        Assert.Equal(MidiEventType.Unknown, converter.ParseMidiData(new byte[] { 0xE0, 0, 64 }).Single().Type);
    }

    /// <summary>Answers every call with its return type's default: the services the clock does not use.</summary>
    public class Nothing : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Value types get a default instance, and void and reference types get null, so a
            // Task-returning member hands back null.
            var type = method!.ReturnType;
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }

    [Fact]
    public void ClockSync_TakesTheTempoFromTwentyFourPulsesABeat()
    {
        var tempo = new TempoCalculator(TimeProvider.System);
        var bpms = new List<double>();
        using var updates = tempo.TimeUpdated.Subscribe(t => bpms.Add(t.bpm));
        var midi = new DryWetMidiService(new MidiConfig { SyncMidiClock = true }, DispatchProxy.Create<IRalbenorLogger, Nothing>(),
            DispatchProxy.Create<IFilesystemProvider, Nothing>(), DispatchProxy.Create<IAppSettings, Nothing>(),
            DispatchProxy.Create<IMidiDeviceProvider, Nothing>(), tempo);

        // A pulse every 20 ms or a little more: 24 pulses a beat make 125 BPM at most.
        for (var pulse = 0; pulse < 27; pulse++)
        {
            Thread.Sleep(20);
            midi.ProcessEvent(new MidiEventRalbenor { Type = MidiEventType.Clock });
        }

        // LastOrDefault with NaN makes the range check fail when no tempo was published; the wide
        // range allows for Sleep running past 20 ms.
        Assert.InRange(bpms.LastOrDefault(double.NaN), 30, 150);
    }

    [AvaloniaFact]
    public void PlugInToasts_OfferOnlyTheNewDevice_WhenTheRefreshTakesEveryPortOutAndInAgain()
    {
        var midi = new DryWetMidiService(new MidiConfig(), DispatchProxy.Create<IRalbenorLogger, Nothing>(),
            DispatchProxy.Create<IFilesystemProvider, Nothing>(), DispatchProxy.Create<IAppSettings, Nothing>(),
            DispatchProxy.Create<IMidiDeviceProvider, Nothing>(), new TempoCalculator(TimeProvider.System));
        midi.Inputs.Add(new MidiPortItem { Id = "0", Name = "Keyboard" });
        midi.Inputs.Add(new MidiPortItem { Id = "1", Name = "Pads" });
        using var notifications = new NotificationService();
        var offers = new List<AppNotification>();
        using var posted = notifications.Notifications.Subscribe(offers.Add);
        using var toasts = new MidiPlugInToasts(midi, notifications, () => { });

        // A hot-plug as the RtMidi service's scan lists it, in one UI job: every listed port
        // out, in again with the scan's id, then the new one.
        var listed = midi.Inputs.Where(i => i != MidiServiceBase.NO_INPUT).ToList();
        // The ports to re-add exclude NO_INPUT, and with { } adds a copy rather than the same
        // instance.
        listed.ForEach(port => midi.Inputs.Remove(port));
        listed.ForEach(port => midi.Inputs.Add(port with { }));
        midi.Inputs.Add(new MidiPortItem { Id = "2", Name = "Drums" });
        // RunJobs processes the queued UI work in one go, so the toasts see the whole remove,
        // re-add and add sequence and offer only Drums.
        Dispatcher.UIThread.RunJobs();

        // MessageArgs[0] holds each offer's device name.
        Assert.Equal(new[] { "Drums" }, offers.Select(o => (string)o.MessageArgs![0]));
    }

    [Fact]
    public void Converter_RejectsMessagesThatAreNotThreeBytes()
    {
        // ToList enumerates the result, so the ArgumentException shows even if parsing happens
        // only during enumeration.
        Assert.Throws<ArgumentException>(() => new MidiConverter().ParseMidiData(new byte[] { 0x90, 60 }).ToList());
    }
}
