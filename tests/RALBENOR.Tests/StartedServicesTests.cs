using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Dialogs;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Mutations;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Output.ArtNetReceive;
using RALBENOR.Output.DeviceRegistry;
using RALBENOR.Pages.Controls;
using RALBENOR.Utils;
using RALBENOR.Services;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The services the program starts with its main window, at work.</summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class StartedServicesTests
{
    /// <summary>
    /// The program's services and main view model with the first show open and the merge running,
    /// a two-channel fixture patched on universe 1 channel 1 (unless the show was saved with it); the
    /// faders and a UI frame step.
    /// </summary>
    internal static async Task<(MainWindowViewModel Main, ViewModelServices Services, IReadOnlyList<IFaderViewModel> Faders, Action Frame)> OpenWithFixturePatched(bool patch = true)
    {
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

        var channels = Enumerable.Range(0, 2).Select(i => new ChannelRecord(Guid.NewGuid(), (ushort)i,
            new LedChannelMetadata { Name = "Dimmer", Function = ChannelType.Dimmer })).ToImmutableArray();
        var record = new FixtureRecord { Id = Guid.NewGuid(), Name = "Par", Universe = 1, StartChannel = 1,
            ChannelCount = 2, Channels = channels, Source = FixtureSource.Manual };
        if (patch)
            await main.FixturesViewModel.AddFinalFixtureAsync(record, 1, global::Avalonia.Media.Colors.Red);
        Frame();
        var faders = main.ShowManager.LoadedShow!.Faders;
        Assert.Equal([1, 2], faders.Select(f => f.DmxAddress));
        return (main, services, faders, Frame);
    }

    [AvaloniaFact]
    public async Task FadersTab_ShowsTheMergedOutputOfEachFadersChannel()
    {
        // The fixture's first channel grabbed at 200.
        var (main, services, faders, Frame) = await OpenWithFixturePatched();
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

    [AvaloniaFact]
    public async Task ProgramSwitchWithAFade_BlendsTheOutputIntoTheProgram_AndItsFadersShowIt()
    {
        // The first program holds 200 on the fixture's first channel (its fader's value) and fades in
        // over a second; a new program holds nothing.
        var (main, services, faders, Frame) = await OpenWithFixturePatched();
        var banks = (BanksProgramsViewModel)main.ProgramViewModel;
        var bank = banks.SelectedBank!;
        var first = bank.SelectedProgram!;
        faders[0].UserValue = 200;
        main.SelectedProgramFadeIn = 1;
        await ProgramServices.Until(() => { Frame(); return services.MergeService.GetSnapshot().GetValue(0, 0) == 200 ? bank : null; });
        CommandExecutor.ExecuteCommand(banks.CreateNewProgramCommand);
        await ProgramServices.Until(() => { Frame(); return bank.WhenProgramSwitchSettled().IsCompleted && bank.SelectedProgram != first && services.MergeService.GetSnapshot().GetValue(0, 0) == 0 ? bank : null; });

        // Switched back, the output passes values between the two on its way to the program's, and the
        // Fade knob is told to read the program's fade again.
        var fadeTold = 0;
        main.PropertyChanged += (_, e) => fadeTold += e.PropertyName == nameof(main.SelectedProgramFadeIn) ? 1 : 0;
        bank.SelectedProgram = first;
        var seen = new List<byte>();
        for (var end = DateTime.UtcNow.AddSeconds(2); DateTime.UtcNow < end; await Task.Delay(10))
        {
            Frame();
            seen.Add(services.MergeService.GetSnapshot().GetValue(0, 0));
        }
        Assert.Contains(seen, value => value is > 0 and < 200);
        Assert.Equal(200, seen[^1]);
        Frame();
        Frame();
        Assert.Equal(200, faders[0].UserValue);
        Assert.Equal(200, faders[0].DisplayValue);
        Assert.True(fadeTold > 0);
    }

    /// <summary>The fixture selected by its header, and both its channels set to 30 % through the Intensity row.</summary>
    private static void SetByTheIntensityRow(MainWindowViewModel main, Action Frame)
    {
        var presenter = App.ServiceProvider.GetRequiredService<IFixturePresenterCache>().Presenters.Values.Single();
        ((FixturesViewModel)main.FixturesViewModel).ApplyFixtureSelection([]);
        presenter.SelectionCommand.Execute(new FixtureClick(presenter.FixtureId, global::Avalonia.Input.KeyModifiers.None)).Subscribe();
        Frame();
        main.FaderAttributeViewModel.RangeAttributes.Single().PercentRange = new(30, 30);
        Frame();
    }

    private static Task Output(ViewModelServices services, Action Frame, int channel, double value) =>
        ProgramServices.Until(() => { Frame(); return services.MergeService.GetSnapshot().GetValue(0, channel) == value ? services : null; });

    [AvaloniaFact]
    public async Task AFaderSetByTheIntensityRow_FollowsTheFixturePanelsSlider_AndThenTheProgramSwitch()
    {
        var (main, services, faders, Frame) = await OpenWithFixturePatched();
        SetByTheIntensityRow(main, Frame);
        await Output(services, Frame, 0, faders[0].UserValue);
        // The fixture panel's slider, bound as the panel binds it, dragged to 200.
        var slider = new Slider { Maximum = 255, DataContext = faders[0] };
        slider.Bind(Slider.ValueProperty, new global::Avalonia.Data.Binding(nameof(IFaderViewModel.UserValue)) { Mode = global::Avalonia.Data.BindingMode.TwoWay });
        slider.Value = 200;
        await Output(services, Frame, 0, 200);
        Assert.Equal(200, faders[0].UserValue);
        // A new program holds nothing on that channel, and the output goes there.
        CommandExecutor.ExecuteCommand(((BanksProgramsViewModel)main.ProgramViewModel).CreateNewProgramCommand);
        await Output(services, Frame, 0, 0);
    }

    [AvaloniaFact]
    public async Task TopBarsClear_ReleasesWhatTheProgrammerHoldsForTheSelection()
    {
        var (main, services, faders, Frame) = await OpenWithFixturePatched();
        SetByTheIntensityRow(main, Frame);
        await Output(services, Frame, 0, faders[0].UserValue);
        Assert.True(faders[0].UserValue > 0);
        var window = new Window { Content = new NavigationTopBar { DataContext = main } };
        window.Show();
        var clear = window.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == "ClearButton");
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(clear)).Invoke();
        await Output(services, Frame, 0, 0);
        Assert.False(services.ProgrammerState.HasActiveEntries);
        await ProgramServices.Until(() => { Frame(); return faders[0].UserValue == 0 ? faders : null; });
        window.Close();
    }

    [AvaloniaFact]
    public async Task InEdit_AWholeClear_AndASaveThatLeavesTheFadersChangeOut_TakeItsThumbAlong()
    {
        // The program starts in Edit. Dragged, then Clear with nothing selected homes the channel.
        var (main, services, faders, Frame) = await OpenWithFixturePatched();
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        ((FixturesViewModel)main.FixturesViewModel).ApplyFixtureSelection([]);
        faders[0].UserValue = 120;
        await Output(services, Frame, 0, 120);
        CommandExecutor.ExecuteCommand(main.ClearOrHomeCommand);
        await Output(services, Frame, 0, 0);
        Assert.Equal(0, faders[0].UserValue);

        // Saved, Live, Clear (the working show is the saved one, as after a start), Edit, dragged, then
        // Live, and the review's Save with the change unticked.
        await WithTheShowFolderPutBack(main, async () =>
        {
            CommandExecutor.ExecuteCommand(main.SaveCommand!);
            CommandExecutor.ExecuteCommand(main.EnterLiveCommand!);
            CommandExecutor.ExecuteCommand(main.ClearOrHomeCommand);
            CommandExecutor.ExecuteCommand(main.EnterEditCommand!);
            faders[0].UserValue = 90;
            await Output(services, Frame, 0, 90);
            CommandExecutor.ExecuteCommand(main.EnterLiveCommand!);
            var review = await ProgramServices.Until(() => dialogs.ForegroundWindow as EditModeExitDialog);
            foreach (var keep in review.GetVisualDescendants().OfType<RalbenorCheckBox>())
                keep.IsChecked = false;
            ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(review.GetVisualDescendants().OfType<Control>()
                .First(c => global::Avalonia.Automation.AutomationProperties.GetAutomationId(c) == "ExitDialog.Save"))).Invoke();
            await ProgramServices.Until(() => main.IsInLiveMode ? main : null);
            await Output(services, Frame, 0, 0);
            Assert.Equal(0, faders[0].UserValue);
        });
        owner.Close();
    }

    [AvaloniaFact]
    public async Task InEdit_AFaderChangeAndAPatch_AreBothListedInTheReviewOnTheWayToLive()
    {
        // The program starts in Edit: the fixture patched there, then its fader dragged, then Live.
        var (main, services, faders, Frame) = await OpenWithFixturePatched();
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        faders[0].UserValue = 90;
        await Output(services, Frame, 0, 90);
        CommandExecutor.ExecuteCommand(main.EnterLiveCommand!);
        var review = await ProgramServices.Until(() => dialogs.ForegroundWindow as EditModeExitDialog);
        Control[] Rows(string id) => review.GetVisualDescendants().OfType<Control>()
            .Where(c => global::Avalonia.Automation.AutomationProperties.GetAutomationId(c) == id).ToArray();
        Assert.Single(Rows("ExitDialog.Row"));
        Assert.Contains(Rows("ExitDialog.SetupRow").OfType<TextBlock>(), row => row.Text == "Fixture patched: Par at U1:1");
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(Rows("ExitDialog.Discard")[0])).Invoke();
        await ProgramServices.Until(() => main.IsInLiveMode ? main : null);
        owner.Close();
    }

    /// <summary>A node stand-in listening on 127.0.0.1:6454, where the program's scans and outputs go.</summary>
    internal static Socket Node()
    {
        var node = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        node.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        node.Bind(new IPEndPoint(IPAddress.Loopback, 6454));
        return node;
    }

    /// <summary>The node found as a scan finds it (after the show's opening scan, whose poll it gets).</summary>
    internal static async Task FindNode(Socket node, ViewModelServices services, string name = "Node")
    {
        await ProgramServices.Until(() => node.Available > 0 ? node : null);
        var registry = services.OutputService.DeviceRegistry;
        await ProgramServices.Until(() => registry.IsScanning ? null : registry);
        registry.BeginScan();
        registry.SubmitEvidence(EvidenceAdapters.FromOutputConfig(new OutputConfig { Name = name, Address = "127.0.0.1", Type = DeviceType.ArtNet,
            Method = OutputMethod.Ethernet, UniverseCount = 1, OutputUniverseNumbers = [0] }, DiscoverySource.ArtNet));
        registry.EndScan();
    }

    /// <summary>The node found, then bound on the Devices page: RALBENOR universe 1 to its output universe 0.</summary>
    internal static async Task BindNode(Socket node, MainWindowViewModel main, ViewModelServices services)
    {
        await FindNode(node, services);
        var devices = (DevicesPageViewModel)main.DevicesPageViewModel;
        devices.SelectedDevice = await ProgramServices.Until(() => devices.Devices.FirstOrDefault());
        devices.SelectedRalbenorUniverseNumber = 1;
        CommandExecutor.ExecuteCommand(devices.AddUniverseBindingCommand);
    }

    [AvaloniaFact]
    public async Task PatchedValue_ReachesAnArtNetNodeOnLoopback_UntilItsOwnerIsDisposed()
    {
        using var node = Node();
        var (main, services, faders, _) = await OpenWithFixturePatched();
        await BindNode(node, main, services);
        var buffer = new byte[1500];
        services.ProgrammerState.UpdateValue(new ChannelTarget(faders[0].Id), 200, ProgrammerEntryOrigin.Live);

        // The fixtures view model's sender sends each merged frame as ArtDmx to the node (a scan's
        // ArtPoll may come between); the UI thread runs its jobs meanwhile.
        var dmx = await ProgramServices.Until(() =>
        {
            byte[]? last = null;
            while (node.Available > 0)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                var n = node.ReceiveFrom(buffer, ref from);
                if (ArtNetPacketRef.TryParse(buffer.AsSpan(0, n), (IPEndPoint)from, out var packet) && packet.OpCode == ArtNetOpCodeFlags.Dmx && packet.Universe == 0)
                    last = packet.DmxData.ToArray();
            }
            return last?[0] == 200 ? last : null;
        });
        Assert.Equal(0, dmx[1]);

        // Disposed as the program's exit disposes it (the main view model disposes the fixtures
        // view model, the sender's owner), the sender stops.
        main.FixturesViewModel.Dispose();
        Thread.Sleep(200);
        node.ReceiveTimeout = 300;
        while (node.Available > 0)
            node.Receive(buffer);
        Assert.Throws<SocketException>(() => node.Receive(buffer));
    }

    [AvaloniaFact]
    public async Task NodeBoundToU1_AndTheShowSavedOnClose_IsBoundAgainAfterARestartsScan_AndGetsTheFixturesValue()
    {
        using var node = Node();
        var (main, services, _, _) = await OpenWithFixturePatched();
        await WithTheShowFolderPutBack(main, async () =>
        {
            await BindNode(node, main, services);
            // Closed as the close prompt's Yes closes it: the show saved, the sender stopped.
            await main.SaveForCloseAsync();
            main.FixturesViewModel.Dispose();

            // Started again on the saved show: once the scan finds the node, it is shown bound to U1
            // and gets the fixture's fader value, with no binding made by hand.
            var (again, servicesAgain, faders, _) = await OpenWithFixturePatched(patch: false);
            await FindNode(node, servicesAgain);
            var devices = (DevicesPageViewModel)again.DevicesPageViewModel;
            var span = await ProgramServices.Until(() => devices.PatchCanvas.DeviceSpans.FirstOrDefault());
            Assert.Equal((ushort)1, span.StartUniverse);
            Assert.Equal(span.DeviceId, Assert.Single(devices.Devices).DeviceId);
            servicesAgain.ProgrammerState.UpdateValue(new ChannelTarget(faders[0].Id), 150, ProgrammerEntryOrigin.Live);
            await NodeGets(node, 150);
            again.FixturesViewModel.Dispose();
        });
    }

    /// <summary>Waits until the node gets an ArtDmx whose first channel holds the value.</summary>
    private static Task<Socket> NodeGets(Socket node, byte value)
    {
        var buffer = new byte[1500];
        return ProgramServices.Until(() =>
        {
            var got = false;
            while (node.Available > 0)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                var n = node.ReceiveFrom(buffer, ref from);
                got |= ArtNetPacketRef.TryParse(buffer.AsSpan(0, n), (IPEndPoint)from, out var packet) && packet.OpCode == ArtNetOpCodeFlags.Dmx && packet.DmxData[0] == value;
            }
            return got ? node : null;
        });
    }

    [AvaloniaFact]
    public async Task NodeBoundToU1_FoundAgainByALaterScan_StaysOn_AndGetsANewValue()
    {
        using var node = Node();
        var (main, services, faders, _) = await OpenWithFixturePatched();
        await BindNode(node, main, services);
        services.ProgrammerState.UpdateValue(new ChannelTarget(faders[0].Id), 200, ProgrammerEntryOrigin.Live);
        await NodeGets(node, 200);

        // Scanned again (the node answers under a new name, which the show's device patch takes once the
        // scan's snapshot is in): the binding's enabled bit stays, and a new value reaches the node.
        await FindNode(node, services, "Node again");
        await ProgramServices.Until(() => services.DevicePatchStore.Current.Devices.FirstOrDefault(d => d.DisplayName == "Node again"));
        services.ProgrammerState.UpdateValue(new ChannelTarget(faders[0].Id), 150, ProgrammerEntryOrigin.Live);
        await NodeGets(node, 150);
        main.FixturesViewModel.Dispose();
    }

    /// <summary>Runs a job that saves the show, then puts the show folder back as it was for the other tests.</summary>
    internal static async Task WithTheShowFolderPutBack(MainWindowViewModel main, Func<Task> job)
    {
        var folder = Path.Combine(AppConstraints.ShowsPath, main.ShowManager!.LoadedShow!.Name);
        var before = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllBytes);
        try
        {
            await job();
        }
        finally
        {
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                File.Delete(file);
            foreach (var (file, bytes) in before)
                File.WriteAllBytes(file, bytes);
        }
    }

    [AvaloniaFact]
    public async Task FrameRate_SetOnThePreferencesOutputPage_ChangesTheNodesPacketRateAtOnce_StaysWithin1To60_AndIsSaved()
    {
        using var node = Node();
        var (main, services, faders, _) = await OpenWithFixturePatched();
        // Disposed however the test ends: its sender, left sending to 127.0.0.1:6454, would reach the next tests' node.
        using var fixtures = main.FixturesViewModel;
        await BindNode(node, main, services);
        // A value no other test sets marks this sender's frames: a show another test saved with the node bound sends there too.
        services.ProgrammerState.UpdateValue(new ChannelTarget(faders[0].Id), 91, ProgrammerEntryOrigin.Live);
        int ArtDmxIn(double seconds)
        {
            var buffer = new byte[1500];
            Thread.Sleep(300);
            while (node.Available > 0)
                node.Receive(buffer);
            var count = 0;
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(5))
                while (node.Available > 0)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    var n = node.ReceiveFrom(buffer, ref from);
                    count += ArtNetPacketRef.TryParse(buffer.AsSpan(0, n), (IPEndPoint)from, out var packet) && packet.OpCode == ArtNetOpCodeFlags.Dmx
                        && packet.Universe == 0 && packet.DmxData[0] == 91 ? 1 : 0;
                }
            return count;
        }

        // The Preferences dialog on its output page, as Ctrl+, opens it.
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        CommandExecutor.ExecuteCommand(main.OpenPreferences, PreferencesModelView.DevicesTabIndex);
        var dialog = await ProgramServices.Until(() => dialogs.ForegroundWindow as PreferencesDialog);
        var fps = dialog.FindControl<Slider>("FpsSlider")!;
        fps.Value = 44;
        // The binding reaches the sender through the UI thread, which the counting below holds: each
        // try runs the UI thread's jobs first, and the wait yields to nothing else.
        for (var i = 0; i < 25; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (ArtDmxIn(0.1) > 0) break;
        }
        var at44 = ArtDmxIn(2);
        fps.Value = 20;
        var at20 = ArtDmxIn(2);
        Assert.InRange(at20, 30, 44);
        Assert.True(at44 >= 1.7 * at20, $"{at44} packets at 44 fps, {at20} at 20");

        // Values outside 1..60 are not taken.
        fps.Value = 100;
        Assert.Equal(60, main.Preferences.Fps);
        fps.Value = 0;
        Assert.Equal(1, main.Preferences.Fps);
        fps.Value = 20;
        Assert.Equal("20", dialog.FindControl<TextBlock>("FpsValueTextBlock")!.Text);

        // Closing the dialog writes the preferences file; a restart reads 20 back.
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(dialog.FindControl<RalbenorButton>("CloseButton")!)).Invoke();
        await ProgramServices.Until(() => dialogs.IsSingletonOpen("preferences") ? null : dialog);
        Assert.Equal(20, SettingsFileService.Load<Preferences>(AppConstraints.PreferencesPath).Fps);
        owner.Close();
    }
}
