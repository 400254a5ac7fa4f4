using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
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
        var dialog = await ProgramServices.Until(() => dialogs.ForegroundWindow as PreferencesDialog);
        var preferences = Assert.IsType<PreferencesModelView>(dialog.DataContext);
        Assert.Same(main.PreferencesViewModel, preferences);
        Assert.Equal(PreferencesModelView.AccountTabIndex, dialog.FindControl<TabControl>("PagesTabControl")!.SelectedIndex);
        Assert.Same(preferences.AccountPage, preferences.SelectedPage);

        // The footswitch and MIDI timings and the debug output, changed as their pages change them.
        preferences.FootswitchClickAndHoldTimeMs = 777;
        preferences.MidiDoubleClickTimeMs = 420;
        preferences.OutputDebugActive = true;
        var settings = App.ServiceProvider.GetRequiredService<IAppSettings>();
        await ProgramServices.Until(() => settings.FootswitchClickAndHoldTimeMs == 777 && settings.MidiDoubleClickTimeMs == 420
            && main.OutputService.FootswitchService.FootswitchClickAndHoldTimeMs == 777 ? settings : null);
        Assert.Equal(777, main.OutputService.FootswitchService.FootswitchClickAndHoldTimeMs);
        Assert.True(settings.OutputDebugActive);
        Assert.NotNull(main.OutputService.OutputDeviceLogger);

        // Closing the dialog writes the preferences file; a reload reads the changes back.
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(dialog.FindControl<RalbenorButton>("CloseButton")!)).Invoke();
        await ProgramServices.Until(() => dialogs.IsSingletonOpen("preferences") ? null : dialog);
        Assert.False(dialog.IsVisible);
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
        Assert.Equal(PreferencesModelView.DevicesTabIndex, preferences.TabSelectedIndex);
        Assert.IsType<EspDeviceViewModel>(preferences.DeviceDetailViewModel);
        Assert.Equal(esp.DeviceId, preferences.SelectedOutputDevice.DeviceId);

        // The device as the show's patch holds it (set once the start has settled), switched on.
        services.DevicePatchStore.SetState(new DevicePatchState { Devices = new(new[] { esp }), RuntimeStates = new(new[] { runtime }) });
        preferences.SelectedOutputDevice.IsEnabled = true;
        CommandExecutor.ExecuteCommand(preferences.ToggleDeviceEnabledCommand, preferences.SelectedOutputDevice);
        Assert.True(services.DevicePatchStore.Current.RuntimeStates.Single(r => r.DeviceId == esp.DeviceId).IsEnabled);
        dialog.Close();
        owner.Close();
        // The output sender stops sending to the device switched on (127.0.0.1:6454), as on exit.
        main.FixturesViewModel.Dispose();
    }
}
