using System.Net;
using System.Net.Sockets;
using ArtNet.Packets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia;
using RALBENOR.Data.ViewModels;
using RALBENOR.Models.Universe;
using RALBENOR.Output.ArtNetReceive;
using RALBENOR.Pages;
using RALBENOR.ViewModels;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>
/// The main window's Art-Net receive page over the program's services: what a node sends to
/// 127.0.0.1 on the Art-Net port shows on the page.
/// </summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class ArtNetInputPageTests
{
    [AvaloniaFact]
    public void ArtDmxFromANode_ShowsTheNodeItsAddressAndChannelValuesOnThePage_AndGoesIntoTheHistory()
    {
        var main = ProgramServices.OpenMain();
        // The main window starts the program's Art-Net listener as it opens; here the test does.
        var receiver = App.ServiceProvider.GetRequiredService<IArtNetReceiver>();
        receiver.Start();
        // The page as the main window's faders tab hosts it, over the view model the main one hands on.
        var vm = Assert.IsType<ArtNetDmxReceivePageViewModel>(main.ArtNetDmxReceivePageViewModel);
        var page = new ArtNetDmxReceivePage { DataContext = main.ArtNetDmxReceivePageViewModel };
        var window = new Window { Width = 1200, Height = 800, Content = page };
        window.Show();
        try
        {
            Assert.Same(vm, main.ArtNetDmxReceivePageViewModel);
            // The first input device listed, the one listened on from the start, is the loopback one.
            var device = Assert.IsType<ArtNetUniverseInputDeviceDescription>(vm.SelectedUniverseInputDeviceDescription);
            Assert.Equal("127.0.0.1", device.NetworkAddress);

            // Net 1, subnet 2, universe 3; channels 1 and 3 set.
            var data = new byte[512];
            data[0] = 10;
            data[2] = 200;
            var datagram = new ArtNetDmxPacket { Universe = 0x123, DmxData = data }.ToArray();
            using var node = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var channels = page.FindControl<ItemsControl>("ChannelsList")!;
            UniverseChannel Channel(int index) => (UniverseChannel)channels.ItemsSource!.Cast<object>().ElementAt(index);
            // The first node seen is selected on a timer tick, and the history cleared for it on the
            // task pool, which may come after that tick's entry: the wait is for a later tick's too.
            bool InHistory() => vm.History.ToArray().Any(universe => universe.Id == 0x123 && universe.Channels[2] == 200);
            for (var i = 0; i < 200 && (Channel(2).Value != 200 || !InHistory()); i++)
            {
                node.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, 6454));
                Thread.Sleep(25);
                Dispatcher.UIThread.RunJobs();
            }

            Assert.Equal([10, 0, 200], Enumerable.Range(0, 3).Select(i => Channel(i).Value));
            var shown = Assert.Single(page.FindControl<ListBox>("NodesList")!.ItemsSource!.Cast<SelectableItem<NodeDescription>>());
            Assert.Equal(new NodeDescription(node.Client.LocalEndPoint!.ToString()!, 0x123), shown.Value);
            Assert.Equal([1m, 2m, 3m], new[] { "NetInput", "SubnetInput", "UniverseInput" }
                .Select(name => page.FindControl<NumericUpDown>(name)!.Value));
            Assert.Contains(vm.History, universe => universe.Id == 0x123 && universe.Channels[2] == 200);
        }
        finally
        {
            window.Close();
            // The page lets go of the view model: what a tick of its timer still sets on the task pool reaches no binding (one would go to Avalonia's UI thread from there).
            page.DataContext = null;
            vm.Dispose();
            receiver.Stop();
            // A tick of the page's timer or a packet already received still runs on the task pool;
            // it ends here, not while the next test's UI dispatcher is being set up.
            Thread.Sleep(200);
            Dispatcher.UIThread.RunJobs();
        }
    }
}
