using System.Collections.Immutable;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Mutations;
using RALBENOR.Services;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The services the program starts with its main window, at work.</summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class StartedServicesTests
{
    [AvaloniaFact]
    public async Task FadersTab_ShowsTheMergedOutputOfEachFadersChannel()
    {
        // The program's services and main view model with the first show open and the merge running.
        var main = ProgramServices.OpenMain();
        var services = App.ServiceProvider.GetRequiredService<ViewModelServices>();
        Action<TimeSpan>? nextFrame = null;
        ((UiTickService)App.ServiceProvider.GetRequiredService<IUiTickService>()).Attach(frame => nextFrame = frame);
        main.AttachInitialProgrammerState();
        EarlyStartup.InitializeUserFixtureShowService(App.ServiceProvider);
        main.ShowManager!.Select(main.ShowManager.Shows[0].Name);
        EarlyStartup.InitializeMerge(App.ServiceProvider);
        void Frame()
        {
            Dispatcher.UIThread.RunJobs();
            var frame = nextFrame;
            nextFrame = null;
            frame?.Invoke(TimeSpan.Zero);
        }

        // A two-channel fixture patched on universe 1 channel 1, its first channel grabbed at 200.
        var channels = Enumerable.Range(0, 2).Select(i => new ChannelRecord(Guid.NewGuid(), (ushort)i,
            new LedChannelMetadata { Name = "Dimmer", Function = ChannelType.Dimmer })).ToImmutableArray();
        var record = new FixtureRecord { Id = Guid.NewGuid(), Name = "Par", Universe = 1, StartChannel = 1,
            ChannelCount = 2, Channels = channels, Source = FixtureSource.Manual };
        await main.FixturesViewModel.AddFinalFixtureAsync(record, 1, global::Avalonia.Media.Colors.Red);
        Frame();
        var faders = main.ShowManager.LoadedShow!.Faders;
        Assert.Equal([1, 2], faders.Select(f => f.DmxAddress));
        services.ProgrammerState.UpdateValue(new ChannelTarget(faders[0].Id), 200, ProgrammerEntryOrigin.Live);

        void Merged(byte value)
        {
            for (var i = 0; i < 300 && services.MergeService.GetDisplaySnapshot().GetValue(0, 0) != value; i++)
                Thread.Sleep(10);
            Assert.Equal(value, services.MergeService.GetDisplaySnapshot().GetValue(0, 0));
            Frame();
            Frame();
        }
        Merged(200);
        Assert.Equal(0, main.TabSelectedIndex);
        Assert.Equal(200, faders[0].DisplayValue);
        Assert.Equal(0, faders[1].DisplayValue);

        // On another tab the faders keep what they showed; back on theirs they catch up.
        await main.SelectTabAsync(1, CancellationToken.None);
        services.ProgrammerState.UpdateValue(new ChannelTarget(faders[0].Id), 100, ProgrammerEntryOrigin.Live);
        Merged(100);
        Assert.Equal(200, faders[0].DisplayValue);
        await main.SelectTabAsync(0, CancellationToken.None);
        Frame();
        Assert.Equal(100, faders[0].DisplayValue);
    }
}
