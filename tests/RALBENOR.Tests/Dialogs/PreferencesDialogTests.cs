/*
 * Headless Avalonia tests that open the main view model over the program's services and show a
 * dialog owner. They open the Preferences dialog through the main view model's OpenPreferences
 * command or the dialog manager's device hook. Each test then drives the dialog's view model or
 * its rendered controls, through automation peers or simulated mouse clicks. It checks that the
 * change reaches the settings, a service, the device patch store, the preferences file or Art-Net
 * frames on a loopback socket. ProgramServices.Until polls a lambda that returns null while still
 * waiting, and every test ends by closing the dialog and its owner.
 */
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using global::Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.DependencyInjection;
using RALBENOR.Dialogs;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using Avalonia.Automation;
using Avalonia;
using Avalonia.VisualTree;
using RALBENOR.Audio;
using RALBENOR.Output.ArtNetReceive;
using RALBENOR.ViewModels.Dialogs.Preferences;
using ReactiveUI;
using Xunit;

namespace RALBENOR.Tests.Dialogs;

/// <summary>
/// The Preferences dialog as the main view model opens it, over the program's services in the test
/// run's temporary home (AppStartTests); it shares the start test's group: both build the services.
/// </summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class PreferencesDialogTests
{
    [AvaloniaFact]
    public async Task Opened_on_a_page_the_changed_timings_and_debug_output_are_applied_saved_and_reloaded()
    {
        var main = ProgramServices.OpenMain();
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);

        // The premium upsell's button opens the preferences on the account page.
        CommandExecutor.ExecuteCommand(main.OpenPreferences, PreferencesModelView.AccountTabIndex);
        // The dialog manager's foreground window is polled until it is a PreferencesDialog,
        // because the command opens the window asynchronously.
        var dialog = await ProgramServices.Until(() => dialogs.ForegroundWindow as PreferencesDialog);
        var preferences = Assert.IsType<PreferencesModelView>(dialog.DataContext);
        Assert.Same(main.PreferencesViewModel, preferences);
        // The tab control's selected index must match the page index passed to the command, here
        // the account page.
        Assert.Equal(PreferencesModelView.AccountTabIndex, dialog.FindControl<TabControl>("PagesTabControl")!.SelectedIndex);
        Assert.Same(preferences.AccountPage, preferences.SelectedPage);

        // The footswitch and MIDI timings and the debug output, changed as their pages change them.
        preferences.FootswitchClickAndHoldTimeMs = 777;
        preferences.MidiDoubleClickTimeMs = 420;
        preferences.OutputDebugActive = true;
        var settings = App.ServiceProvider.GetRequiredService<IAppSettings>();
        // The new values reach the settings and the footswitch service asynchronously, so they are
        // polled rather than asserted at once.
        await ProgramServices.Until(() => settings.FootswitchClickAndHoldTimeMs == 777 && settings.MidiDoubleClickTimeMs == 420
            && main.OutputService.FootswitchService.FootswitchClickAndHoldTimeMs == 777 ? settings : null);
        Assert.Equal(777, main.OutputService.FootswitchService.FootswitchClickAndHoldTimeMs);
        Assert.True(settings.OutputDebugActive);
        // Turning debug output on leaves the output service with a device logger.
        Assert.NotNull(main.OutputService.OutputDeviceLogger);

        // Closing the dialog writes the preferences file; a reload reads the changes back.
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(dialog.FindControl<RalbenorButton>("CloseButton")!)).Invoke();
        // This waits until the dialog manager no longer reports the "preferences" singleton as
        // open.
        await ProgramServices.Until(() => dialogs.IsSingletonOpen("preferences") ? null : dialog);
        Assert.False(dialog.IsVisible);
        // The file is read back from disk, so the values below are what was written and not what
        // is held in memory.
        var reloaded = SettingsFileService.Load<Preferences>(AppConstraints.PreferencesPath);
        Assert.Equal(777, reloaded.ClickAndHoldTimeSetting);
        Assert.Equal(420, reloaded.MidiDoubleClickHoldTimeSetting);
        Assert.True(reloaded.OutputDebugActive);
        owner.Close();
    }

    [AvaloniaFact]
    public async Task Opened_at_a_device_its_page_shows_the_stored_device_and_its_enabled_switch_reaches_the_patch()
    {
        var main = ProgramServices.OpenMain();
        var services = App.ServiceProvider.GetRequiredService<ViewModelServices>();
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        // The device is configured for Art-Net unicast to the loopback address with two universes,
        // and the runtime state below marks it connected.
        var esp = new DeviceConfigState
        {
            DeviceId = "esp-7", DisplayName = "Stage left", Address = "127.0.0.1", MacAddress = "02:00:00:00:00:07",
            Type = DeviceType.DISHOPPER_2DO, Method = OutputMethod.ARTNET_UNICAST, UniverseCount = 2,
        };
        var runtime = new DeviceRuntimeState { DeviceId = esp.DeviceId, IsConnected = true };

        // The program's configure-device path (Assistant.OpenConfigureDeviceDialogAsync) calls the
        // dialog manager's device hook, which the main view model sets.
        services.DialogManager.OpenPreferencesAtDevice(esp, runtime, main.OutputService);
        var dialog = await ProgramServices.Until(() => owner.OwnedWindows.OfType<PreferencesDialog>().FirstOrDefault());
        var preferences = Assert.IsType<PreferencesModelView>(dialog.DataContext);
        // Opening through the device hook selects the devices tab, shows an ESP detail view model
        // and selects the given device.
        Assert.Equal(PreferencesModelView.DevicesTabIndex, preferences.TabSelectedIndex);
        Assert.IsType<EspDeviceViewModel>(preferences.DeviceDetailViewModel);
        Assert.Equal(esp.DeviceId, preferences.SelectedOutputDevice.DeviceId);

        // The device as the show's patch holds it (set once the start has settled), switched on.
        services.DevicePatchStore.SetState(new DevicePatchState { Devices = new(new[] { esp }), RuntimeStates = new(new[] { runtime }) });
        preferences.SelectedOutputDevice.IsEnabled = true;
        // The row's IsEnabled is set first and the command then carries it to the patch store's
        // runtime state, which is checked on the next line.
        CommandExecutor.ExecuteCommand(preferences.ToggleDeviceEnabledCommand, preferences.SelectedOutputDevice);
        Assert.True(services.DevicePatchStore.Current.RuntimeStates.Single(r => r.DeviceId == esp.DeviceId).IsEnabled);
        dialog.Close();
        owner.Close();
        // The output sender stops sending to the device switched on (127.0.0.1:6454), as on exit.
        main.FixturesViewModel.Dispose();
    }

    [AvaloniaFact]
    public async Task A_database_replace_shows_the_database_as_updating_while_it_runs()
    {
        var main = ProgramServices.OpenMain();
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        CommandExecutor.ExecuteCommand(main.OpenPreferences, PreferencesModelView.AccountTabIndex);
        var dialog = await ProgramServices.Until(() => dialogs.ForegroundWindow as PreferencesDialog);
        var preferences = (PreferencesModelView)dialog.DataContext!;
        var updating = new List<bool>();
        // WhenAnyValue emits the current value on subscribing, so the list starts with the flag's
        // value before the replace runs.
        using var watch = preferences.WhenAnyValue(p => p.IsDeviceDatabaseUpdating).Subscribe(updating.Add);
        var replace = preferences.ReplaceRalbenorDatabaseCommand;
        var ran = new List<bool>();
        // IsExecuting also emits its current value on subscribing, then true when the command
        // starts and false when it ends.
        using var executing = replace.IsExecuting.Subscribe(ran.Add);

        // The replace a download hands its file to, run on its own (the download command idle);
        // with no downloaded file in the test run's home it ends in the log.
        CommandExecutor.ExecuteCommand(replace, new RALBENOR.Utils.Models.DeviceDatabaseUpdateDescription());
        // The wait ends once the command has started and is idle again, for example when ran is
        // [false, true, false].
        await ProgramServices.Until(() => ran.Contains(true) && !ran[^1] ? ran : null);
        // Work still queued on the UI thread is run before the updating flag is read.
        Dispatcher.UIThread.RunJobs();
        // The flag must have been true at some point while the replace ran and must be false again
        // afterwards.
        Assert.Contains(true, updating);
        Assert.False(preferences.IsDeviceDatabaseUpdating);
        dialog.Close();
        owner.Close();
    }

    /// <summary>
    /// Lays the window out first, then returns the first visual descendant of type T that has the
    /// automation id and whose DataContext passes the row test. First throws if no such control
    /// exists.
    /// </summary>
    private static T Find<T>(Control root, string automationId, Func<object?, bool> row) where T : Control
        => Rendered(root).GetVisualDescendants().OfType<T>().First(c => AutomationProperties.GetAutomationId(c) == automationId && row(c.DataContext));

    /// <summary>The window laid out as a frame lays it out.</summary>
    private static Control Rendered(Control root)
    {
        // Queued jobs run, a render timer tick forces layout and render, and jobs run again to
        // handle the work the tick queued.
        Dispatcher.UIThread.RunJobs();
        global::Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
        return root;
    }

    /// <summary>A mouse click on the control's middle, as a user clicks it.</summary>
    private static void Click(Window window, Control control)
    {
        // Brings the control into view so that a scrolled control has realized bounds inside the
        // window.
        control.BringIntoView();
        // The control's middle is taken in its own coordinates and moved into window coordinates,
        // so a 40 by 20 control gives its point (20, 10) shifted by its offset in the window.
        var middle = Rendered(control).TranslatePoint(new global::Avalonia.Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        // A press followed by a release at the same point makes up a left click.
        global::Avalonia.Headless.HeadlessWindowExtensions.MouseDown(window, middle, global::Avalonia.Input.MouseButton.Left);
        global::Avalonia.Headless.HeadlessWindowExtensions.MouseUp(window, middle, global::Avalonia.Input.MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Whether an ArtDmx frame for the node's universe 0 arrives within the time.</summary>
    private static async Task<bool> DmxArrives(System.Net.Sockets.Socket node, TimeSpan within)
    {
        var buffer = new byte[1500];
        var end = DateTime.UtcNow + within;
        // Polls until the deadline, draining every datagram already waiting on each pass.
        while (DateTime.UtcNow < end)
        {
            while (node.Available > 0)
            {
                var n = node.Receive(buffer);
                // Only a parsed ArtDmx packet for universe 0 returns true, and any other datagram
                // is skipped.
                if (ArtNetPacketRef.TryParse(buffer.AsSpan(0, n), new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 6454), out var packet) && packet.OpCode == ArtNetOpCodeFlags.Dmx && packet.Universe == 0)
                    return true;
            }
            // Queued UI-thread work runs between reads, so the program's output keeps going while
            // the test waits 20 ms.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        // No matching frame arrived before the deadline.
        return false;
    }

    [AvaloniaFact]
    public async Task A_device_rows_switch_turned_off_stops_the_nodes_frames_and_on_again_resumes_them()
    {
        // The loopback node socket is disposed at the end of the test.
        using var node = RALBENOR.Tests.StartedServicesTests.Node();
        var (main, services, _, _) = await RALBENOR.Tests.StartedServicesTests.OpenWithFixturePatched();
        // Disposed however the test ends, as the program's exit disposes it: its sender, left
        // sending to 127.0.0.1:6454, would reach the next tests' node.
        using var fixtures = main.FixturesViewModel;
        await RALBENOR.Tests.StartedServicesTests.BindNode(node, main, services);
        // The node must be receiving DMX frames before the switch is touched, otherwise the later
        // check for stopped frames would prove nothing.
        Assert.True(await DmxArrives(node, TimeSpan.FromSeconds(5)));
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        CommandExecutor.ExecuteCommand(main.OpenPreferences, PreferencesModelView.DevicesTabIndex);
        var dialog = await ProgramServices.Until(() => dialogs.ForegroundWindow as PreferencesDialog);

        // The node's row in the device table, its switch clicked as a user clicks it.
        bool IsNode(object? row) => row is OutputDeviceRow { Config.Address: "127.0.0.1" };
        // This polls for the rendered, checked Enabled switch in the node's row, since the device
        // table fills in after the dialog opens.
        var toggle = await ProgramServices.Until(() => Rendered(dialog).GetVisualDescendants().OfType<RalbenorToggle>()
            .FirstOrDefault(t => AutomationProperties.GetAutomationId(t) == "Settings.Device.Enabled" && IsNode(t.DataContext) && t.IsChecked == true));
        var deviceId = ((OutputDeviceRow)toggle.DataContext!).Config.DeviceId;
        Click(dialog, toggle);
        // The click has taken effect once the device's runtime state in the patch store reads
        // disabled.
        await ProgramServices.Until(() => services.DevicePatchStore.Current.RuntimeStates.Single(r => r.DeviceId == deviceId).IsEnabled ? null : services);
        // The frames already on their way drained, no more come (a second with none, within 10 s).
        var stopped = false;
        // Each pass waits up to one second, and the loop stops at the first second with no frame.
        // If frames still in flight arrive in the first second and none arrive in the next,
        // stopped becomes true after two passes.
        for (var until = DateTime.UtcNow.AddSeconds(10); !stopped && DateTime.UtcNow < until;)
            stopped = !await DmxArrives(node, TimeSpan.FromSeconds(1));
        Assert.True(stopped);

        // On again (the row rebuilt from the patch), the frames resume.
        toggle = await ProgramServices.Until(() => Rendered(dialog).GetVisualDescendants().OfType<RalbenorToggle>()
            .FirstOrDefault(t => AutomationProperties.GetAutomationId(t) == "Settings.Device.Enabled" && IsNode(t.DataContext) && t.IsChecked == false));
        Click(dialog, toggle);
        Assert.True(await DmxArrives(node, TimeSpan.FromSeconds(5)));
        dialog.Close();
        owner.Close();
    }

    [AvaloniaFact]
    public async Task A_trigger_added_on_the_audio_page_is_named_and_banded_in_its_row_and_removed_by_its_button()
    {
        var main = ProgramServices.OpenMain();
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        CommandExecutor.ExecuteCommand(main.OpenPreferences, 1);
        var dialog = await ProgramServices.Until(() => dialogs.ForegroundWindow as PreferencesDialog);
        var preferences = (PreferencesModelView)dialog.DataContext!;
        var audio = preferences.Preferences.AudioConfig;

        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(Find<Button>(dialog, "Settings.Trigger.Add", _ => true))).Invoke();
        // The new trigger is the last one whose name starts with "Trigger ".
        var trigger = await ProgramServices.Until(() => audio.Triggers.LastOrDefault(t => t.Name.StartsWith("Trigger ")));
        var list = dialog.FindControl<ListBox>("TriggersList")!;
        // Scrolling the trigger into view realizes its row, so its name box exists among the
        // visual descendants.
        list.ScrollIntoView(trigger);
        var nameBox = await ProgramServices.Until(() => Rendered(dialog).GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(t => AutomationProperties.GetAutomationId(t) == "Settings.Trigger.Name" && t.DataContext == trigger));
        nameBox.Text = "Snare";
        // The trigger is selected so that the frequency boxes below edit this trigger, and the
        // jobs run before those boxes are set.
        list.SelectedItem = trigger;
        Dispatcher.UIThread.RunJobs();
        dialog.FindControl<NumericUpDown>("TriggerFreqFrom")!.Value = 200;
        dialog.FindControl<NumericUpDown>("TriggerFreqTo")!.Value = 400;
        // Name, frequency band and selected index are checked together in one tuple.
        Assert.Equal(("Snare", 200, 400, trigger.Index), (trigger.Name, trigger.FreqFrom, trigger.FreqTo, preferences.SelectedTriggerIndex));

        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(Find<RalbenorButton>(dialog, "Settings.Trigger.Remove", row => row == trigger))).Invoke();
        await ProgramServices.Until(() => audio.Triggers.Contains(trigger) ? null : audio);
        // Closed as a user closes it, which saves the preferences: a save while the trigger was there
        // (the dialog's pending debounced save) would otherwise leave it to the next start.
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(dialog.FindControl<RalbenorButton>("CloseButton")!)).Invoke();
        // The saved file is polled until it no longer holds a trigger with this trigger's index.
        await ProgramServices.Until(() => SettingsFileService.Load<Preferences>(AppConstraints.PreferencesPath).AudioConfig.Triggers.Any(t => t.Index == trigger.Index) ? null : audio);
        owner.Close();
    }

    [AvaloniaFact]
    public async Task The_remote_pages_switch_and_universe_reach_the_dmx_remote_view_model()
    {
        var main = ProgramServices.OpenMain();
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        CommandExecutor.ExecuteCommand(main.OpenPreferences, 7);
        var dialog = await ProgramServices.Until(() => dialogs.ForegroundWindow as PreferencesDialog);
        var dmx = ((PreferencesModelView)dialog.DataContext!).RemoteControlPage.Dmx;
        // DMX remote control starts switched off.
        Assert.False(dmx.IsEnabled);

        Click(dialog, Find<RalbenorToggle>(dialog, "Remote.Dmx.Enabled", _ => true));
        Find<RalbenorNumericUpDown>(dialog, "Remote.Dmx.Universe", _ => true).Value = 3;
        // The switch and the universe box reach the view model asynchronously, so the test waits
        // for both.
        await ProgramServices.Until(() => dmx.IsEnabled && dmx.Universe == 3 ? dmx : null);
        // With DMX remote control on, the page shows the actions' channel boxes.
        Assert.NotEmpty(dialog.GetVisualDescendants().OfType<RalbenorNumericUpDown>().Where(c => AutomationProperties.GetAutomationId(c) == "Remote.Action.Channel"));
        Click(dialog, Find<RalbenorToggle>(dialog, "Remote.Dmx.Enabled", _ => true));
        // Clicking the same switch again turns DMX remote control off.
        await ProgramServices.Until(() => dmx.IsEnabled ? null : dmx);
        dialog.Close();
        owner.Close();
    }

    [AvaloniaFact]
    public async Task The_midi_pages_program_change_channel_reaches_the_midi_service_and_its_config()
    {
        var main = ProgramServices.OpenMain();
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        CommandExecutor.ExecuteCommand(main.OpenPreferences, PreferencesModelView.MidiTabIndex);
        var dialog = await ProgramServices.Until(() => dialogs.ForegroundWindow as PreferencesDialog);
        // The dialog's MIDI service must derive from MidiServiceBase so the test can feed it
        // events directly.
        var midi = Assert.IsAssignableFrom<RALBENOR.Midi.MidiServiceBase>(((PreferencesModelView)dialog.DataContext!).MidiService);

        // Choosing index 2 in the program channel box is expected to set channel 2 in the
        // settings' MIDI config.
        Find<ComboBox>(dialog, "Settings.Midi.ProgramChannel", _ => true).SelectedIndex = 2;
        var config = App.ServiceProvider.GetRequiredService<IAppSettings>().MidiConfig;
        await ProgramServices.Until(() => config.SelectedProgramChangeChannel == 2 ? config : null);
        // The service uses the same program change channel as the config.
        Assert.Equal(2, midi.SelectedProgramChangeChannel);
        // A program change counts on channel 2 (offset 1) only.
        var changes = new List<ProgramChange>();
        using (midi.ProgramChanged.Subscribe(changes.Add))
        {
            // The event on channel 0 is ignored and the one on channel 1 is passed on, so only the
            // value 4 is recorded.
            midi.ProcessEvent(new MidiEventRalbenor { Type = MidiEventType.ProgramChange, Channel = 0, Value = 3 });
            midi.ProcessEvent(new MidiEventRalbenor { Type = MidiEventType.ProgramChange, Channel = 1, Value = 4 });
        }
        Assert.Equal(4, Assert.Single(changes).Value);
        // A bank select (CC 0) counts on the chosen bank channel, 2, only.
        Find<ComboBox>(dialog, "Settings.Midi.BankChannel", _ => true).SelectedIndex = 2;
        changes.Clear();
        using (midi.ProgramChanged.Subscribe(changes.Add))
        {
            // The same check for bank select: only the controller 0 event on channel 1 gets
            // through, carrying the value 6.
            midi.ProcessEvent(new MidiEventRalbenor { Type = MidiEventType.ControlChange, Channel = 0, Id = 0, Value = 5 });
            midi.ProcessEvent(new MidiEventRalbenor { Type = MidiEventType.ControlChange, Channel = 1, Id = 0, Value = 6 });
        }
        Assert.Equal(6, Assert.Single(changes).Value);
        // Both channel boxes are set back to index 0 before the dialog closes.
        Find<ComboBox>(dialog, "Settings.Midi.BankChannel", _ => true).SelectedIndex = 0;
        Find<ComboBox>(dialog, "Settings.Midi.ProgramChannel", _ => true).SelectedIndex = 0;
        dialog.Close();
        owner.Close();
    }
}
