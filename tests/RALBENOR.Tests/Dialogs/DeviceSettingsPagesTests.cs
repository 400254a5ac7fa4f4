using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Data;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.DependencyInjection;
using RALBENOR.Dialogs;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Ralbenor;
using DORMEREL.Devices.Ralbenor;
using Xunit;

namespace RALBENOR.Tests.Dialogs;

/// <summary>
/// The Preferences dialog's pages and the device settings pages it opens, as the program opens them
/// (main view model, dialog service, dialog manager) over the program's services.
/// </summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class DeviceSettingsPagesTests
{
    private static async Task<T> Until<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 500; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } found)
                return found;
            await Task.Delay(20);
        }
        throw new TimeoutException();
    }

    /// <summary>Opens Preferences at the device as the configure-device path does.</summary>
    private static async Task<(PreferencesModelView Preferences, PreferencesDialog Dialog)> OpenAtDevice(DeviceConfigState device)
    {
        var main = ProgramServices.OpenMain();
        main.CompleteDeferredInitialization();
        var owner = new Window();
        owner.Show();
        var dialogs = App.ServiceProvider.GetRequiredService<IDialogService>();
        dialogs.OnMainWindowReady(owner);
        App.ServiceProvider.GetRequiredService<ViewModelServices>().DialogManager
            .OpenPreferencesAtDevice(device, new DeviceRuntimeState { DeviceId = device.DeviceId, IsConnected = true }, main.OutputService);
        var dialog = await Until(() => dialogs.ForegroundWindow as PreferencesDialog);
        return ((PreferencesModelView)dialog.DataContext!, dialog);
    }

    private static DeviceConfigState Node(string id, DeviceType type) => new()
    {
        DeviceId = id, DisplayName = id, Address = "10.0.0.5::RALBENOR HW::usb-1:", Type = type, Method = OutputMethod.DORMEREL,
    };

    [AvaloniaFact]
    public async Task Ode_page_says_it_cannot_read_before_the_gateway_lists_nodes_then_reads_its_node()
    {
        var (preferences, dialog) = await OpenAtDevice(Node("ode-1", DeviceType.RALBENOR_EQLN_ODE));
        var page = Assert.IsType<RalbenorOdeSettingsPageViewModel>(preferences.DeviceDetailViewModel);
        // No node list has come from the gateway yet: the page says it cannot read the parameters.
        await Until(() => page.Message is { Length: > 0 } ? page : null);

        var ode = new RalbenorOdeDeviceDescription { Ipv4Address = IPAddress.Parse("10.0.0.5"), UniverseCountForPort1 = 1, UniverseCountForPort2 = 1, UniverseNumberForPort1 = 3, UniverseNumberForPort2 = 4 };
        ((RalbenorHwDevice)page.Device).DormerelDevicesMessageHandler([1, .. ode.ToBytes()]);
        await CommandExecutor.ExecuteCommandAsync(page.WaitAndGetParametersCommand);
        await Until(() => page.Parameters.UniverseNumberForPort2 == 4 ? page : null);
        Assert.Equal("10.0.0.5", page.Parameters.IpAddress.IpAddress);
        Assert.Equal(string.Empty, page.Message);
        dialog.Close();
    }

    [AvaloniaFact]
    public async Task Octo_page_reads_the_node_the_gateway_lists()
    {
        var (preferences, dialog) = await OpenAtDevice(Node("octo-1", DeviceType.RALBENOR_EQLN_OCTO));
        var page = Assert.IsType<RalbenorOctoSettingsPageViewModel>(preferences.DeviceDetailViewModel);
        var octo = new RalbenorOctoDeviceDescription { Ipv4Address = IPAddress.Parse("10.0.0.5") };
        ((RalbenorHwDevice)page.Device).DormerelDevicesMessageHandler([1, .. octo.ToBytes()]);
        await CommandExecutor.ExecuteCommandAsync(page.WaitAndGetParametersCommand);
        await Until(() => page.Parameters.IpAddress.IpAddress == "10.0.0.5" ? page : null);
        dialog.Close();
    }
}
