/*
 * Drives the Preferences dialog headlessly through the same entry points the program uses. The
 * main view model's command opens it at a page, and the dialog manager opens it at a device. Each
 * test seeds the shared `DevicePatchStore`, waits for the dialog among the main window's owned
 * windows, and then works its pages. The pages covered are ODE and OCTO node pages behind a
 * RALBENOR HW, the outputs list with navigation and scanning, MIDI, audio, app settings and remote
 * control. All services come from the static `App.ServiceProvider`, so settings written by one
 * test stay visible to later ones in the same collection.
 */
using System.Net;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.DependencyInjection;
using RALBENOR.Dialogs;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels.Ralbenor;
using DORMEREL.Devices.Ralbenor;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;
using Xunit;

namespace RALBENOR.Tests.Dialogs;

/// <summary>
/// The Preferences dialog's pages and the device settings pages it opens, as the main view model and
/// the dialog manager open them over the program's services (see PreferencesDialogTests).
/// </summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class DeviceSettingsPagesTests
{
    /// <summary>Opens Preferences on a page (the main view model's command) or at a device of the patch (the configure-device path).</summary>
    private static async Task<(PreferencesModelView Preferences, PreferencesDialog Dialog)> Open(int tab, DeviceConfigState? device = null, params DeviceConfigState[] patch)
    {
        // `ProgramServices` builds the main view model, and then the dialog owner that Preferences
        // attaches to.
        var main = ProgramServices.OpenMain();
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        var services = App.ServiceProvider.GetRequiredService<ViewModelServices>();
        // The patch is set before the dialog opens, so the pages see it on first load. One runtime
        // state is added per device with the matching id, and an empty `patch` clears the store.
        services.DevicePatchStore.SetState(new DevicePatchState { Devices = new(patch), RuntimeStates = new(patch.Select(d => new DeviceRuntimeState { DeviceId = d.DeviceId })) });
        // `tab` only matters on the command path. Opened at a device, the dialog picks its own
        // page.
        if (device is null)
            CommandExecutor.ExecuteCommand(main.OpenPreferences, tab);
        else
            services.DialogManager.OpenPreferencesAtDevice(device, new DeviceRuntimeState { DeviceId = device.DeviceId, IsConnected = true }, main.OutputService);
        // Polls until a `PreferencesDialog` appears among the owner's windows, then returns it
        // with its view model.
        var dialog = await ProgramServices.Until(() => owner.OwnedWindows.OfType<PreferencesDialog>().FirstOrDefault());
        return ((PreferencesModelView)dialog.DataContext!, dialog);
    }

    /// <summary>
    /// The address is the 7-character "LUSB-01" prefix, then a serial made of "EN05" and the id.
    /// The method is Serial.
    /// </summary>
    private static DeviceConfigState Hw(string id) => new() { DeviceId = id, DisplayName = "RALBENOR HW", Address = "LUSB-01EN05" + id, Type = DeviceType.RALBENOR_EQLN_HW, Method = OutputMethod.Serial };

    /// <summary>A node as RalbenorHwGatewayListener reports it behind a RALBENOR HW (ODE/OCTO, method DORMEREL).</summary>
    private static DeviceConfigState Node(string id, DeviceType type, string address, string parent = "") =>
        new() { DeviceId = id, DisplayName = id, Address = address, Type = type, Method = OutputMethod.DORMEREL, ParentDeviceId = parent };

    [AvaloniaFact]
    public async Task Ode_page_says_it_cannot_read_before_the_gateway_lists_nodes_then_reads_its_node()
    {
        // The node is not in the patch (no patch devices are given), so at first no gateway has
        // listed it.
        var (preferences, dialog) = await Open(0, Node("ode-1", DeviceType.RALBENOR_EQLN_ODE, "127.0.0.2"));
        var page = Assert.IsType<RalbenorOdeSettingsPageViewModel>(preferences.DeviceDetailViewModel);
        // Waits for the page to report a non-empty message, the "cannot read yet" state.
        await ProgramServices.Until(() => page.Message is { Length: > 0 } ? page : null);

        // The universe counts and numbers are set so that each port's universe number can be
        // checked after reading.
        var ode = new RalbenorOdeDeviceDescription { Ipv4Address = IPAddress.Parse("127.0.0.2"), UniverseCountForPort1 = 1, UniverseCountForPort2 = 1, UniverseNumberForPort1 = 3, UniverseNumberForPort2 = 4 };
        ((RalbenorHwDevice)page.Device).DormerelDevicesMessageHandler([1, .. ode.ToBytes()]);
        // The command waits for the node in the gateway list just fed in, then reads its
        // parameters.
        await CommandExecutor.ExecuteCommandAsync(page.WaitAndGetParametersCommand);
        // Waits on port 2's universe, then checks the address, port 1's universe, and that the
        // message has cleared to empty.
        await ProgramServices.Until(() => page.Parameters.UniverseNumberForPort2 == 4 ? page : null);
        Assert.Equal(("127.0.0.2", (ushort)3, ""), (page.Parameters.IpAddress.IpAddress, page.Parameters.UniverseNumberForPort1, page.Message));
        dialog.Close();
    }

    [AvaloniaFact]
    public async Task Opened_at_a_node_behind_a_hw_the_hw_page_opens_with_the_octo_page_that_reads_its_node()
    {
        var hw = Hw("hw-2");
        var node = Node("octo-2", DeviceType.OCTO, "127.0.0.5", hw.DeviceId);
        // The HW and the node are both in the patch, with the node's parent id pointing to the HW,
        // and Preferences is opened at the node.
        var (preferences, dialog) = await Open(0, node, hw, node);
        Assert.IsType<RalbenorHwDeviceDialogViewModel>(preferences.DeviceDetailViewModel);
        var page = Assert.IsType<RalbenorOctoSettingsPageViewModel>(preferences.SubDeviceDetailViewModel);
        // The node's page opens as its window over the HW's.
        var window = await ProgramServices.Until(() => App.ServiceProvider.GetRequiredService<IDialogService>().ForegroundWindow as RalbenorOctoSettingsPage);
        // The foreground window must show the very page instance held as the sub-device detail.
        Assert.Same(page, window.DataContext);

        // Only the address is set. The wait below checks that it arrives as the page's IP address.
        var octo = new RalbenorOctoDeviceDescription { Ipv4Address = IPAddress.Parse("127.0.0.5") };
        ((RalbenorHwDevice)page.Device).DormerelDevicesMessageHandler([1, .. octo.ToBytes()]);
        await CommandExecutor.ExecuteCommandAsync(page.WaitAndGetParametersCommand);
        await ProgramServices.Until(() => page.Parameters.IpAddress.IpAddress == "127.0.0.5" ? page : null);
        dialog.Close();
    }

    [AvaloniaFact]
    public async Task Outputs_page_lists_the_patch_opens_the_hw_page_and_its_node_and_scans()
    {
        // The dialog opens with an empty patch. The devices arrive afterwards through the store,
        // so the list must follow store changes.
        var (preferences, dialog) = await Open(PreferencesModelView.DevicesTabIndex);
        // The patch once the start has settled: a RALBENOR HW and an Ode node behind it.
        var hw = Hw("hw-1");
        var ode = Node("ode-2", DeviceType.ODE, "127.0.0.4", hw.DeviceId);
        var store = App.ServiceProvider.GetRequiredService<ViewModelServices>().DevicePatchStore;
        // The `with` expression keeps the rest of the current state and replaces only `Devices`.
        store.SetState(store.Current with { Devices = new(new[] { hw, ode }) });
        // Polls until the list has built a row for the HW.
        var row = await ProgramServices.Until(() => preferences.OutputConfigs.FirstOrDefault(o => o.DeviceId == hw.DeviceId));

        CommandExecutor.ExecuteCommand(preferences.NavigateToDeviceDetailCommand, row);
        var hwPage = Assert.IsType<RalbenorHwDeviceDialogViewModel>(preferences.DeviceDetailViewModel);
        // The HW page lists its nodes from the patch's parent ids. The single connected device is
        // the ODE.
        await ProgramServices.Until(() => hwPage.ConnectedDevices.Count == 1 ? hwPage : null);
        // The node's configure command opens its page as the sub-device detail, while the HW page
        // stays the device detail.
        CommandExecutor.ExecuteCommand(hwPage.ConnectedDevices[0].ConfigureCommand);
        Assert.Equal(ode.DeviceId, Assert.IsType<RalbenorOdeSettingsPageViewModel>(preferences.SubDeviceDetailViewModel).Config.DeviceId);

        // Back leaves the node's page, then the HW's; a scan from the list runs to its end.
        CommandExecutor.ExecuteCommand(preferences.NavigateBackFromDeviceDetailCommand);
        Assert.Same(hwPage, preferences.DeviceDetailViewModel);
        CommandExecutor.ExecuteCommand(preferences.NavigateBackFromDeviceDetailCommand);
        Assert.Null(preferences.DeviceDetailViewModel);
        // `WaitAsync` bounds the scan at 10 s and throws `TimeoutException` if it does not finish.
        await CommandExecutor.ExecuteCommandAsync(preferences.ScanForDevices).WaitAsync(TimeSpan.FromSeconds(10));
        // The scan ran exactly once and the in-progress flag has dropped.
        Assert.Equal((1, false), (preferences.ScanForDevicesExecutionCount, preferences.IsScaningForDevices));
        dialog.Close();
    }

    [AvaloniaFact]
    public async Task A_found_node_opens_its_settings_window_and_closing_it_goes_back_to_the_list()
    {
        var (preferences, dialog) = await Open(PreferencesModelView.DevicesTabIndex);
        // An Art-Net node as the scan enters it in the patch once the start has settled.
        var node = new DeviceConfigState { DeviceId = "node-1", DisplayName = "StandNode", Address = "127.0.0.1", Type = DeviceType.DISHOPPER_2DO, Method = OutputMethod.ARTNET_UNICAST };
        var store = App.ServiceProvider.GetRequiredService<ViewModelServices>().DevicePatchStore;
        store.SetState(store.Current with { Devices = new(new[] { node }) });
        var row = await ProgramServices.Until(() => preferences.OutputConfigs.FirstOrDefault(o => o.DeviceId == node.DeviceId));

        CommandExecutor.ExecuteCommand(preferences.NavigateToDeviceDetailCommand, row);
        // This type's detail opens as an `EspDevice` window over the dialog, not as an in-page
        // view.
        var window = await ProgramServices.Until(() => App.ServiceProvider.GetRequiredService<IDialogService>().ForegroundWindow as EspDevice);
        Assert.Same(preferences.DeviceDetailViewModel, window.DataContext);
        window.Close();
        // Closing the window clears the device detail, which returns the page to the list.
        await ProgramServices.Until(() => preferences.DeviceDetailViewModel is null ? preferences : null);
        dialog.Close();
    }

    [AvaloniaFact]
    public async Task Midi_page_lists_the_stand_in_port_and_the_chosen_port_shows_its_last_event_behind_the_free_tier_lock()
    {
        // The input named "Keys" is plugged before Preferences opens. `using` unplugs it at the
        // end.
        using var keyboard = StandInInputDevices.Plug("Keys");
        var (preferences, dialog) = await Open(PreferencesModelView.MidiTabIndex);
        // The scan button's command runs with a null parameter, as a click on it would.
        dialog.FindControl<Button>("MidiScanButton")!.Command!.Execute(null);
        // `Single` fails if the scan listed no "Keys" input, or more than one.
        dialog.FindControl<ComboBox>("MidiInputCombo")!.SelectedItem = preferences.MidiService.Inputs.Single(p => p.Name == "Keys");

        // The control change is number 7 with value 100. The page reports the number as the last
        // event id and 100 as its value.
        keyboard.Play(new ControlChangeEvent(7, 100) { Channel = 1 });
        await ProgramServices.Until(() => preferences.MidiLastEventId == 7 ? preferences : null);
        // The chosen input's name is written to the shared app settings once it is selected.
        Assert.Equal(("Keys", (byte)100), (App.ServiceProvider.GetRequiredService<IAppSettings>().MidiConfig.SelectedInputName, preferences.MidiLastEventValue));
        // A Free-tier run: the gate gives no MIDI control, and the page shows the lock.
        Assert.False(App.ServiceProvider.GetRequiredService<ViewModelServices>().LicenseGate.CanUseMidi);
        Assert.True(preferences.IsMidiPremiumLocked);
        dialog.Close();
    }

    [AvaloniaFact]
    public async Task Audio_page_opens_the_chosen_stand_in_input_whose_levels_show_and_the_led_page_lists_the_bands()
    {
        // The audio control fills its input list asynchronously, so the test polls for the named
        // input.
        var (preferences, dialog) = await Open(1);
        var audio = await ProgramServices.Until(() => preferences.AudioControl.AudioInputsList.Contains("Stand-in metronome") ? preferences.AudioControl : null);
        dialog.FindControl<ComboBox>("AudioInputCombo")!.SelectedIndex = audio.AudioInputsList.IndexOf("Stand-in metronome");
        // Any level above zero on any of the four bands shows that the opened input is delivering
        // audio.
        await ProgramServices.Until(() => audio.AudioSub + audio.AudioLow + audio.AudioMid + audio.AudioHi > 0 ? audio : null);
        var main = (MainWindowViewModel)LateBoundServices.MainWindowViewModel!;
        // The LED mapping page lists four audio trigger bands, in this order.
        Assert.Equal(["Sub", "Low", "Mid", "High"], ((LedMappingPageViewModel)main.LedMappingPageViewModel).AudioTriggers!.Select(t => t.Name));
        // Index 0 is the no-input entry, which the wait below confirms through `NoInputName`.
        dialog.FindControl<ComboBox>("AudioInputCombo")!.SelectedIndex = 0;
        // Closed again, and the dialog closed as a user does, which saves the preferences: later starts open no input.
        await ProgramServices.Until(() => audio.AudioConfig.SelectedAudioInputName == RALBENOR.Audio.AudioConfig.NoInputName && !audio.IsActive ? audio : null);
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(dialog.FindControl<RALBENOR.Avalonia.Views.Controls.RalbenorButton>("CloseButton")!)).Invoke();
        // The preferences are loaded from their file, so the wait proves the close wrote them to
        // disk and not just to memory.
        await ProgramServices.Until(() => SettingsFileService.Load<Preferences>(AppConstraints.PreferencesPath).AudioConfig.SelectedAudioInputName == RALBENOR.Audio.AudioConfig.NoInputName ? audio : null);
    }

    [AvaloniaFact]
    public async Task App_settings_page_scrolls_to_its_last_section_and_writes_a_changed_setting()
    {
        // Tab 9 opens on the app settings page, which is read below as `SettingsViewModel`.
        var (preferences, dialog) = await Open(9);
        // The page as App.xaml's view locator shows it, in a window lower than the page (headless text
        // is small): the page scrolls to its last section.
        var scroll = dialog.FindControl<ScrollViewer>("AdvancedScroll")!;
        ((ContentControl)scroll.Content!).ContentTemplate = new RALBENOR.Views.ViewLocator();
        // Clearing `MinHeight` lets the 200-pixel height apply, and the wait makes sure the
        // content overflows before scrolling.
        dialog.MinHeight = 0;
        dialog.Height = 200;
        await ProgramServices.Until(() => scroll.Extent.Height > scroll.Viewport.Height ? scroll : null);
        // The layout is updated after `ScrollToEnd`, so the offset is read after it has been
        // applied.
        scroll.ScrollToEnd();
        dialog.UpdateLayout();
        // At the end, the offset is the extent minus the viewport. The precision is one decimal
        // place.
        Assert.Equal(scroll.Extent.Height - scroll.Viewport.Height, scroll.Offset.Y, 1);
        var page = Assert.IsType<AppSettingsViewModel>(preferences.SettingsViewModel);
        // The flag is toggled, and the shared settings must hold the new value at once, before the
        // dialog closes.
        page.ShowListOfDevicesAtStartup = !page.ShowListOfDevicesAtStartup;
        Assert.Equal(page.ShowListOfDevicesAtStartup, App.ServiceProvider.GetRequiredService<IAppSettings>().ShowListOfDevicesAtStartup);
        dialog.Close();
    }

    [AvaloniaFact]
    public async Task Remote_control_page_saves_the_dmx_choice_and_maps_the_channel()
    {
        // Tab 7 opens on the remote control page.
        var (preferences, dialog) = await Open(7);
        var dmx = preferences.RemoteControlPage.Dmx;
        dmx.Universe = 2;
        // `Rows[2]` is the row that is saved as `MasterLevelChannel`.
        dmx.Rows[2].Channel = 5;
        // Enabling after the universe and channel are set means the saved state and the automation
        // mapping both see universe 2, channel 5.
        dmx.IsEnabled = true;
        var saved = App.ServiceProvider.GetRequiredService<IAppSettings>().Preferences.RemoteControl;
        Assert.Equal((true, (ushort)2, (ushort?)5), (saved.DmxEnabled, saved.DmxUniverse, saved.MasterLevelChannel));
        Assert.NotNull(App.ServiceProvider.GetRequiredService<ViewModelServices>().GlobalAutomationService.FindMappingByDmx(2, 5));
        // DMX control is turned off again, which leaves it disabled in the settings the later
        // tests share.
        dmx.IsEnabled = false;
        dialog.Close();
    }
}
