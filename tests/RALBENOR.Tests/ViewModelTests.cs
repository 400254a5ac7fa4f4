/*
 * Tests view models and merge adapters with no UI. The fixture browser's search and its
 * free/premium group headers are checked, and notification toasts are driven by a
 * HistoricalScheduler so that timeouts run in virtual time. The oscillator and MIDI adapters read
 * a ConfigurationStore built in memory. The output device table is checked for rescan
 * highlighting, search and name ordering. Helpers build immutable lists with value semantics and
 * small shows, so the records in state compare by content.
 */
using System;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Merge;
using RALBENOR.Merge.Contributors;
using RALBENOR.Output.MidiInput;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Dialogs.Preferences;
using RALBENOR.ViewModels.Models;
using Xunit;

namespace RALBENOR.Tests;

public class ViewModelTests
{
    /// <summary>
    /// Active stands for a fixture being free here; the browser groups active nodes ahead of
    /// inactive ones.
    /// </summary>
    private static Node Fixture(string name, bool free) => new(name) { Name = name, Active = free };

    [Fact]
    public void FixtureBrowser_search_keeps_the_matching_fixtures_and_reports_an_empty_result()
    {
        // Two free fixtures and one locked fixture, in that order, feed both browser tests.
        var browser = new FixtureBrowserViewModel("Mode", "Search", "Search tip",
            [Fixture("Spot 150", true), Fixture("Wash 300", true), Fixture("Beam 7R", false)]);

        // "wash" matches "Wash 300", so the filter ignores case.
        browser.ApplyFilter("wash");
        Assert.Equal(["Wash 300"], browser.Nodes.Select(n => n.Name));
        Assert.False(browser.HasNoSearchResults);

        browser.ApplyFilter("zzz");
        Assert.Empty(browser.Nodes);
        Assert.True(browser.HasNoSearchResults);

        // A null filter restores the full list of three.
        browser.ApplyFilter(null);
        Assert.Equal(3, browser.Nodes.Count);
    }

    [Fact]
    public void FixtureBrowser_marks_the_free_and_premium_groups_only_when_unfiltered()
    {
        var nodes = new[] { Fixture("Spot 150", true), Fixture("Wash 300", true), Fixture("Beam 7R", false) };
        var browser = new FixtureBrowserViewModel("Mode", "Search", "Search tip", nodes);

        // Two free (licensed) fixtures open the list; the first locked one starts the premium group.
        Assert.True(nodes[0].ShowGroupHeader);
        // The header count is a string; "2" covers the two free fixtures before the first locked
        // one.
        Assert.Equal("2", nodes[0].GroupHeaderCount);
        Assert.True(nodes[2].ShowGroupHeader);
        Assert.True(nodes[2].GroupHeaderIsPremium);

        browser.ApplyFilter("beam");
        // Any search hides every group header, including those computed for the unfiltered list.
        Assert.All(nodes, n => Assert.False(n.ShowGroupHeader));
    }

    [Fact]
    public void Notification_toast_runs_its_primary_action_then_dismisses_itself()
    {
        // Virtual time means no timer fires until the test advances it.
        var time = new HistoricalScheduler();
        var ran = false;
        var dismissed = false;
        using var toast = new NotificationItemViewModel("Saved", "Show saved", NotificationLevel.Success,
            TimeSpan.FromSeconds(5), [new NotificationAction("Open", () => ran = true, IsPrimary: true)], time,
            postAfterPaint: action => action());
        toast.DismissRequested.Subscribe(_ => dismissed = true);

        // The command runs the action marked IsPrimary and then raises DismissRequested.
        toast.OpenCommand.Execute().Subscribe();

        Assert.True(ran);
        Assert.True(dismissed);
    }

    [Fact]
    public void Notification_toast_expires_and_an_update_restarts_its_timer()
    {
        var time = new HistoricalScheduler();
        var dismissed = false;
        using var toast = new NotificationItemViewModel("Device", "Connected", NotificationLevel.Information,
            TimeSpan.FromSeconds(5), [], time);
        toast.DismissRequested.Subscribe(_ => dismissed = true);

        // Worked timing: the toast would expire at 5 s, but Update at 4 s restarts a 5 s timer, so
        // at 8 s it is alive and at 10 s (6 s after the restart) it is dismissed.
        time.AdvanceBy(TimeSpan.FromSeconds(4));
        toast.Update("Device", "Still connected", NotificationLevel.Information, TimeSpan.FromSeconds(5), []);
        time.AdvanceBy(TimeSpan.FromSeconds(4));
        Assert.False(dismissed);

        time.AdvanceBy(TimeSpan.FromSeconds(2));
        Assert.True(dismissed);
        Assert.Equal("Still connected", toast.Message);
    }

    /// <summary>
    /// Wraps items in an immutable list with value semantics, so the state records built from it
    /// compare by content.
    /// </summary>
    private static ImmutableListWithValueSemantics<T> List<T>(params T[] items) => ImmutableList.Create(items).WithValueSemantics();

    /// <summary>
    /// The fader takes its id from the first oscillator's first fader id, so that oscillator drives
    /// it; the fader sits at DMX address 5 with value 120.
    /// </summary>
    private static (ConfigurationStore Store, FaderState Fader) ShowWithOscillators(params OscillatorState[] oscillators)
    {
        var fader = new FaderState { Id = oscillators[0].FadersIds[0], DmxAddress = 5, Value = 120 };
        var store = new ConfigurationStore();
        store.SetState(new ShowState
        {
            Banks = List(new BankState { Programs = List(new ProgramState { States = List(fader), GroupManager = new OscillationManagerState { Oscillators = List(oscillators) } }) }),
        });
        return (store, fader);
    }

    [Fact]
    public void Oscillator_adapter_hands_the_merge_the_running_oscillators_of_the_active_program()
    {
        var faderId = Guid.NewGuid();
        // A phase of 50 comes out as PhaseNormalized 0.5 in the snapshot.
        var running = new OscillatorState { Id = Guid.NewGuid(), IsRunning = true, Func = OscillationFunc.RampDn, Speed = 2, Phase = 50, FadersIds = List(faderId) };
        // This copy still has IsRunning set, but its function is Off, and the adapter must leave
        // it out.
        var off = running with { Id = Guid.NewGuid(), Func = OscillationFunc.Off };
        var (store, fader) = ShowWithOscillators(running, off);
        var adapter = new OscillatorDataSourceAdapter(store);

        Assert.True(adapter.HasActiveOscillators);
        var snapshot = Assert.Single(adapter.GetOscillators());
        Assert.Equal(running.Id, snapshot.Id);
        Assert.Equal(OscillatorFunc.RampDn, snapshot.Func);
        Assert.Equal(0.5, snapshot.PhaseNormalized);
        var data = Assert.Single(snapshot.Faders);
        // The merge addresses channels from zero; the show counts them from one.
        Assert.Equal(fader.DmxAddress - 1, data.DmxAddress);
        Assert.Equal(fader.Value, data.BaseValue);
    }

    [Fact]
    public void Oscillator_adapter_is_idle_when_oscillators_are_switched_off_in_the_show()
    {
        var running = new OscillatorState { Id = Guid.NewGuid(), IsRunning = true, Func = OscillationFunc.Sine, FadersIds = List(Guid.NewGuid()) };
        var (store, _) = ShowWithOscillators(running);
        var adapter = new OscillatorDataSourceAdapter(store);

        // Turning oscillators off at show level makes the adapter idle even though one oscillator
        // is still marked running.
        store.SetState(store.Current with { IsOscillatorEnabled = false });

        Assert.False(adapter.HasActiveOscillators);
    }

    [Fact]
    public void Midi_adapter_passes_a_controller_move_to_its_mapped_fader()
    {
        var fader = new FaderState { Id = Guid.NewGuid(), DmxAddress = 3, MidiEventType = MidiEventType.ControlChange, MidiEventChannel = 1, MidiEventId = 7 };
        var store = new ConfigurationStore();
        store.SetState(new ShowState { Banks = List(new BankState { Programs = List(new ProgramState { States = List(fader) }) }) });
        using var midi = new MidiInputService();
        // The adapter receives a factory for the MIDI service, not the service itself.
        using var adapter = new MidiDataSourceAdapter(() => midi, store);

        Assert.True(adapter.HasActiveMidiFaders);
        // A mapped fader is listed before any MIDI arrives, but it has no MIDI value yet.
        Assert.False(Assert.Single(adapter.GetMidiFaders()).HasMidiValue);

        // The show state is unchanged, so only the live value is refreshed.
        midi.Inject(new MidiEventRalbenor { Type = MidiEventType.ControlChange, Channel = 1, Id = 7, Value = 127 });
        var moved = Assert.Single(adapter.GetMidiFaders());
        Assert.True(moved.HasMidiValue);
        Assert.Equal(MidiValueMath.Scale(127), moved.MidiValue);
        // DMX address 3 in the show becomes 2 in the merge.
        Assert.Equal(fader.DmxAddress - 1, moved.DmxAddress);
    }

    /// <summary>
    /// Every test device is marked connected, with its name used as both device name and display
    /// name.
    /// </summary>
    private static OutputConfig Output(string id, string name) => new() { DeviceId = id, DeviceName = name, Name = name, IsConnected = true };

    [Fact]
    public void Output_table_rescan_highlights_the_device_that_appeared_and_then_rests()
    {
        var outputs = new ObservableCollection<OutputConfig> { Output("usb-1", "Pro 1") };
        var scanning = new BehaviorSubject<bool>(false);
        var time = new HistoricalScheduler();
        // The translator returns the key itself, so RescanText can be compared with the resource
        // keys.
        using var table = new OutputDeviceTableViewModel(new ReadOnlyObservableCollection<OutputConfig>(outputs), scanning, key => key, time);

        // The device added while scanning is the one flagged new once scanning ends.
        scanning.OnNext(true);
        outputs.Add(Output("usb-2", "Pro 2"));
        scanning.OnNext(false);
        // Virtual time moves 300 ms before the rows are checked.
        time.AdvanceBy(TimeSpan.FromMilliseconds(300));

        Assert.Equal(2, table.Rows.Count);
        Assert.Equal(["usb-2"], table.Rows.Where(r => r.IsNew).Select(r => r.Config.DeviceId));
        Assert.Equal("OutputsRescanNewFound", table.RescanText);

        // After 3 s more of virtual time the highlight ends and the button text returns to its
        // resting key.
        time.AdvanceBy(TimeSpan.FromSeconds(3));
        Assert.Equal("RescanForDevicesButton", table.RescanText);
    }

    [Fact]
    public void Output_table_search_filters_the_rows_and_reports_no_match()
    {
        var outputs = new ObservableCollection<OutputConfig> { Output("usb-1", "Pro 1"), Output("usb-2", "Node 2") };
        using var table = new OutputDeviceTableViewModel(new ReadOnlyObservableCollection<OutputConfig>(outputs), new BehaviorSubject<bool>(false), key => key, new HistoricalScheduler());

        // "node" matches "Node 2", so the search ignores case.
        table.SearchText = "node";
        Assert.Equal(["usb-2"], table.Rows.Select(r => r.Config.DeviceId));

        table.SearchText = "nothing like it";
        Assert.Empty(table.Rows);
        Assert.True(table.HasNoMatches);
    }

    [Fact]
    public void Output_table_sorts_a_name_with_a_long_serial_number_after_a_short_one()
    {
        // The 20-digit serial is beyond the range of long, yet "Pro 2" must still sort first, so
        // numbers in names are compared by value without overflowing.
        var outputs = new ObservableCollection<OutputConfig> { Output("usb-1", "Pro 12345678901234567890"), Output("usb-2", "Pro 2") };
        using var table = new OutputDeviceTableViewModel(new ReadOnlyObservableCollection<OutputConfig>(outputs), new BehaviorSubject<bool>(false), key => key, new HistoricalScheduler());

        Assert.Equal(["usb-2", "usb-1"], table.Rows.Select(r => r.Config.DeviceId));
    }
}
