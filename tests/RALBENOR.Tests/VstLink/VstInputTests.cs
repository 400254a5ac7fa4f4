/*
 * Runs the program as it really starts, headless under Avalonia, with the plug-in link on a temp
 * socket. A helper opens the first show, patches two dimmers and starts the merge with its VST
 * contributor, then connects a PluginPeer. It returns the faders with their positions in the
 * active program, which the peer uses as fader indices. The tests send values from the peer and
 * poll the merge's display snapshot until the expected channel value appears. Host automation must
 * reach only a fader that has a VST id. A plug-in drag must move the program's own fader as well
 * as its output.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RalbenorVstIpc;
using RALBENOR.Data.Services;
using RALBENOR.Merge;
using RALBENOR.Output.VstInput;
using RALBENOR.Services;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using RALBENOR.VstPlugin;
using VstPluginPeer;
using Xunit;

namespace RALBENOR.Tests.VstLink;

/// <summary>
/// Values coming from the plug-in (stubs/VstPluginPeer) into the program's faders, with the
/// program's services and main view model as the program joins them and the link on a temp socket.
/// </summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public sealed class VstInputTests
{
    /// <summary>
    /// Three passes of dispatcher jobs and render ticks let queued work and the layout it causes
    /// settle, and a final run clears jobs queued by the last tick.
    /// </summary>
    private static void Frame()
    {
        for (var i = 0; i < 3; i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The first show open with two dimmers on channels 1 and 2, the merge running, and the plug-in connected; the faders' places in the active program.</summary>
    private static async Task<(MainWindowViewModel Main, IFaderViewModel[] Faders, int[] Index, PluginPeer Peer)> OpenWithPluginConnected(string socket)
    {
        // VstEndpoint is registered so the program's link listens on the test's socket.
        var main = ProgramServices.OpenMain(s => s.AddSingleton(new VstEndpoint(socket)));
        ProgramServices.OpenFirstShow(main, new Window { Width = 400, Height = 300 });
        var faders = await ProgramServices.PatchDimmers(main, 2, Frame);
        // The merge is started only after the dimmers are patched.
        EarlyStartup.InitializeMerge(App.ServiceProvider);
        // As the main window hands them to the merge.
        var vstInput = App.ServiceProvider.GetRequiredService<IVstInputService>();
        // The factories are handed over in the way the main window hands them to the merge.
        App.ServiceProvider.GetRequiredService<IMergeInitializationService>().InitializeVstContributor(() => main.VstConnector, () => vstInput);
        // Index lists the fader ids in active-program order; IndexOf then gives each fader's
        // position, which is the index sent over the link.
        var states = App.ServiceProvider.GetRequiredService<IConfigurationStore>().Current.ActiveProgram!.States.Select(s => s.Id).ToList();
        var peer = new PluginPeer();
        await peer.ConnectAsync(socket);
        // The helper returns only once the peer has its snapshot, so the link is fully joined.
        await ProgramServices.Until(() => peer.Snapshot.IsCompleted ? peer : null);
        return (main, faders, faders.Select(f => states.IndexOf(f.Id)).ToArray(), peer);
    }

    private static async Task Merged(int channel, byte value)
    {
        var merge = App.ServiceProvider.GetRequiredService<IMergeService>();
        // Channels are counted from zero here: channel 0 is the first dimmer.
        await ProgramServices.Until(() => merge.GetDisplaySnapshot().GetValue(0, channel) == value ? merge : null);
    }

    [AvaloniaFact]
    public async Task HostAutomation_OfAFadersVstId_ReachesThatFadersOutput_AnUnboundFaderStays()
    {
        var dir = Directory.CreateTempSubdirectory("ralbenor-vsti-").FullName;
        var (main, faders, index, peer) = await OpenWithPluginConnected(Path.Combine(dir, "link.sock"));
        await using (peer)
        {
            // Only the first fader gets VST id 3, with no range.
            await App.ServiceProvider.GetRequiredService<IVstLearnService>().ApplyMappingAsync([faders[0].Id], 3, useRange: false);
            Frame();
            // Both faders receive host automation, but only the one with a VST id may carry it
            // through to its output.
            await peer.SendValuesAsync([((ushort)index[0], (byte)200), ((ushort)index[1], (byte)90)], SourceTag.Daw);
            await Merged(0, 200);
            await peer.SendValuesAsync([((ushort)index[0], (byte)60)], SourceTag.Daw);
            await Merged(0, 60);
            // Channel 1, the unmapped second dimmer, stays at 0 even though 90 was sent for it.
            Assert.Equal(0, App.ServiceProvider.GetRequiredService<IMergeService>().GetDisplaySnapshot().GetValue(0, 1));
        }
        // FixturesViewModel is disposed before the temp folder is deleted.
        main.FixturesViewModel.Dispose();
        Directory.Delete(dir, recursive: true);
    }

    [AvaloniaFact]
    public async Task AFaderDraggedInThePlugin_MovesTheProgramsFader_AndItsOutput()
    {
        var dir = Directory.CreateTempSubdirectory("ralbenor-vsti-").FullName;
        var (main, faders, index, peer) = await OpenWithPluginConnected(Path.Combine(dir, "link.sock"));
        await using (peer)
        {
            // No source tag is given, unlike the host automation above, and the value must move
            // the second fader's UserValue.
            await peer.SendValuesAsync([((ushort)index[1], (byte)120)]);
            await ProgramServices.Until(() => faders[1].UserValue == 120 ? faders[1] : null);
            await Merged(1, 120);
            // The first fader is untouched, so only the addressed index moved.
            Assert.Equal(0, faders[0].UserValue);
        }
        main.FixturesViewModel.Dispose();
        Directory.Delete(dir, recursive: true);
    }
}
