/*
 * Tests that build the program's services by hand, without the container except in the update
 * test. Each test class instance has its own temporary folder, made in the constructor and deleted
 * in Dispose, so the preferences, scene, layout and automation files of one test never reach
 * another. Several tests simulate a restart by building a second service over the same file and
 * checking what it reads back. The update test serves a version feed from a local HTTP listener
 * and points the update service at it through an environment variable, which it restores
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Licensing;
using System.Threading.Tasks;
using RALBENOR;
using RALBENOR.Data;
using RALBENOR.Data.Models.Store.DockLayout;
using RALBENOR.Data.Footswitch;
using RALBENOR.Data.Services;
using RALBENOR.Data.Models.State;
using RALBENOR.Mutations;
using RALBENOR.Output.ArtNetReceive;
using RALBENOR.Output.DmxInput;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.DmxPatternsGenerator;
using Xunit;

namespace RALBENOR.Tests;

public sealed class ServicesTests : IDisposable
{
    /// <summary>
    /// The GUID's "N" format gives 32 hex digits without hyphens, which makes each instance's
    /// folder name unique.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "ralbenor-services-" + Guid.NewGuid().ToString("N"));

    public ServicesTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        // An IOException on cleanup, such as a file still held open, is ignored so it cannot fail
        // a passed test; other exceptions still propagate.
        try { Directory.Delete(dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Both files sit in this instance's folder; the update test reloads the same preferences path
    /// to act as a restart.
    /// </summary>
    private AppSettings NewSettings() =>
        new(DataFabric.Instance, new Preferences(), new SceneLibrary(),
            Path.Combine(dir, "preferences.json"), Path.Combine(dir, "scenes.json"));

    [Fact]
    public void DockLayout_SavedOnFlush_ReadBackByNextStart_ResetGivesDefault()
    {
        string file = Path.Combine(dir, "dock-layouts.xml");
        var first = new DockLayoutService(file);
        var layout = new DockPageLayout { PageId = "Fixtures" };
        layout.RightZone.Size = 321;
        layout.RightZone.Panels.Add(new DockPanelState { PanelId = "Groups", Collapsed = true });
        first.SavePageLayout(layout);
        // Saving a page layout only changes memory; the file appears only on Flush.
        Assert.False(File.Exists(file));
        first.Flush();

        var second = new DockLayoutService(file);
        var defaultLayout = new DockPageLayout { PageId = "Fixtures" };
        second.RegisterDefaultLayout("Fixtures", defaultLayout);
        // The layout read from the flushed file wins over the registered default, so the size is
        // 321 rather than the default's.
        DockPageLayout read = second.GetPageLayout("Fixtures");
        Assert.Equal(321, read.RightZone.Size);
        Assert.True(read.RightZone.Panels.Single().Collapsed);

        // Reset hands back the registered default instance itself.
        Assert.Same(defaultLayout, second.ResetPageLayout("Fixtures"));
        second.Flush();
        // A fresh service with no default for an unknown page still returns a layout that carries
        // the asked-for page id.
        Assert.Equal("Unknown", new DockLayoutService(file).GetPageLayout("Unknown").PageId);
        // After the reset is flushed, a fresh service no longer reads the saved 321 for the right
        // zone.
        Assert.Equal(250, new DockLayoutService(file).GetPageLayout("Fixtures").RightZone.Size);
    }

    [Fact]
    public void VisibleFaderTracker_VisibleHiddenAndPinnedAddresses()
    {
        var tracker = new VisibleFaderTracker();
        var a = Guid.NewGuid();
        tracker.OnFixtureBecameVisible(a, [1, 2, 3]);
        tracker.OnFixtureBecameVisible(Guid.NewGuid(), [3, 4]);
        // The two fixtures cover addresses 1, 2, 3 and 3, 4; address 3 is shared, so four distinct
        // addresses are counted.
        Assert.Equal(4, tracker.VisibleFaderCount);

        // Hiding the first fixture drops 1 and 2, but 3 stays visible through the second fixture.
        tracker.OnFixtureBecameHidden(a);
        Assert.False(tracker.IsVisible(1));
        Assert.True(tracker.IsVisible(3));

        // A pin holds address 9 visible even through ClearAll, and disposing the pin at the end of
        // the block releases it.
        using (tracker.Pin([9]))
        {
            tracker.ClearAll();
            Assert.False(tracker.HasVisibleFaders);
            Assert.True(tracker.IsVisible(9));
        }
        Assert.False(tracker.IsVisible(9));
    }

    [Fact]
    public void DatabaseProvider_CredentialsNeedVoucherAndEmail()
    {
        var settings = NewSettings();
        var provider = new DevicesDatabaseProvider(new InternetProvider(), new FilesystemProvider(), settings);
        // The updater reads validity through a delegate, so each check sees the current settings.
        // With only a voucher the download is refused; once an email is added it is allowed.
        var updater = new DevicesDatabaseUpdater(() => provider.RalvoVoCredentialsAreValid);
        settings.LicenseVoucher = "VOUCHER";
        Assert.False(updater.IsDownloadAllowed);
        settings.LicenseEmail = "user@example.invalid";
        Assert.True(updater.IsDownloadAllowed);
    }

    [Fact]
    public void TestPatterns_FillTheFrameWithTheChosenColour()
    {
        // Eight bytes at four channels per pixel make two pixels, each 255, 0, 0, 0.
        byte[] red = new PatternGenerator(8, 4, PatternGeneratorPatterns.AllLedsToRed).GetNextDmxFrame(0);
        Assert.Equal(new byte[] { 255, 0, 0, 0, 255, 0, 0, 0 }, red);

        // At time 0 the rainbow's first pixel is 255, 0, 0 and its second 255, 128, 0.
        byte[] rainbow = new PatternGenerator(30, 3, PatternGeneratorPatterns.RainbowScroll).GetNextDmxFrame(0);
        Assert.Equal(new byte[] { 255, 0, 0, 255, 128, 0 }, rainbow.Take(6));
        // Rainbow scroll refuses five channels per pixel at construction.
        Assert.Throws<NotSupportedException>(() => new PatternGenerator(30, 5, PatternGeneratorPatterns.RainbowScroll));

        // Four colours in four seconds on three-channel pixels too: the fourth second is white.
        byte[] white = new PatternGenerator(6, 3, PatternGeneratorPatterns.RGBWCycle).GetNextDmxFrame(3500);
        // At 3500 ms the cycle is in its fourth second, so both three-channel pixels are all 255.
        Assert.Equal(new byte[] { 255, 255, 255, 255, 255, 255 }, white);
    }

    [Fact]
    public void Programmer_ReleasedArtNetInputLeaves_EditEntriesClearOnTheWayBackToLive()
    {
        var programmer = new ProgrammerState();
        ChannelTarget knob = new(Guid.NewGuid()), artNet = new(Guid.NewGuid()), edit = new(Guid.NewGuid());
        programmer.MarkGrabbed(knob, 10, ProgrammerEntryOrigin.Live);
        programmer.MarkGrabbed(artNet, 20, ProgrammerEntryOrigin.ReceivedArtNet);
        programmer.MarkGrabbed(edit, 30, ProgrammerEntryOrigin.Edit);

        // Releasing a Live entry keeps it, no longer actively grabbed, while releasing a
        // ReceivedArtNet entry removes it.
        programmer.MarkReleased(knob);
        programmer.MarkReleased(artNet);
        Assert.True(programmer.TryGetEntry(knob, out var released));
        Assert.False(released.IsActivelyGrabbed);
        Assert.False(programmer.IsInProgrammerState(artNet));

        // Only Edit-origin entries are cleared; the released Live entry stays.
        programmer.ClearEditOriginEntries();
        Assert.False(programmer.IsInProgrammerState(edit));
        Assert.True(programmer.IsInProgrammerState(knob));
    }

    [Fact]
    public void Settings_FootswitchesAlwaysReadOnTheirOwnChannel()
    {
        var settings = NewSettings();
        // Each config names the other footswitch's channel index, yet A still reads ChannelA and B
        // still reads ChannelB.
        settings.FootswitchA = new FootswitchConfig { ChannelIndex = 1 };
        settings.FootswitchB = new FootswitchConfig { ChannelIndex = 0 };
        Assert.Equal(FootswitchChannelIndex.ChannelA, settings.FootswitchA.ChannelIndex);
        Assert.Equal(FootswitchChannelIndex.ChannelB, settings.FootswitchB.ChannelIndex);
    }

    [Fact]
    public void RemoteControl_DmxChannelsInPreferencesBecomeKnobMappings_DisablingRemovesThem()
    {
        var settings = NewSettings();
        // No bank select channel is given, so no BankSelect mapping is expected below.
        settings.Preferences.RemoteControl = new RemoteControlPreferences
        {
            DmxEnabled = true, DmxUniverse = 2, MasterLevelChannel = 10, ProgramSelectChannel = 11,
        };
        using var automation = new GlobalAutomationService(Path.Combine(dir, "GlobalAutomations.json"));
        using var dmx = new DmxInputService(new ArtNetReceiver());
        // The initializer reads the preferences each time RestoreMappings runs, which lets the
        // second call see the change made after construction.
        var remote = new RemoteControlStartupInitializer(settings, dmx, automation);

        remote.RestoreMappings();
        AutomationMapping level = automation.FindMappingByTargetName("MasterLevel")!;
        Assert.Equal(AutomatableKind.Knob, level.TargetKind);
        Assert.Equal(AutomationSourceType.Dmx, level.SourceType);
        Assert.Equal((ushort)2, level.Dmx!.Universe);
        Assert.Equal((ushort)10, level.Dmx.Channel);
        Assert.NotNull(automation.FindMappingByTargetName("ProgramSelect"));
        Assert.Null(automation.FindMappingByTargetName("BankSelect"));

        // The record copy made by the with expression has DmxEnabled false; restoring again
        // removes the mappings it had added.
        settings.Preferences.RemoteControl = settings.Preferences.RemoteControl with { DmxEnabled = false };
        remote.RestoreMappings();
        Assert.Null(automation.FindMappingByTargetName("MasterLevel"));
    }

    [Fact]
    public void GlobalAutomation_TwoMappingsOnOneMidiControl_RemovingTheFirstKeepsTheSecondFound()
    {
        using var automation = new GlobalAutomationService(Path.Combine(dir, "GlobalAutomations.json"));
        var control = new MidiMappingData(MidiEventType.ControlChange, 1, 7);
        var first = new AutomationMapping { TargetId = Guid.NewGuid(), TargetName = "First", SourceType = AutomationSourceType.Midi, Midi = control };
        var second = new AutomationMapping { TargetId = Guid.NewGuid(), TargetName = "Second", SourceType = AutomationSourceType.Midi, Midi = control };
        automation.SetMapping(first);
        automation.SetMapping(second);

        // Both mappings use the same control, and removing the first by target id must leave the
        // second still found by that control.
        automation.RemoveMapping(first.TargetId);

        Assert.Same(second, automation.FindMappingByMidi(MidiEventType.ControlChange, 1, 7));
    }

    [Fact]
    public async Task SceneThumbnail_RenamedToANameOfTheSameFile_IsKept()
    {
        var thumbnails = new ThumbnailStorageService();
        // The GUID suffix keeps this test's file apart from any other in the shared thumbnails
        // folder.
        string name = "Velvet Sun " + Guid.NewGuid().ToString("N");
        string file = Path.Combine(AppConstraints.ThumbnailsFolder, name.Replace(' ', '_') + ".jpg");
        File.WriteAllBytes(file, [1, 2, 3]);
        RALBENOR.Data.Models.LedMapping.ISceneDescription Scene(string sceneName) =>
            new RALBENOR.Avalonia.Models.LedMapping.SceneWithFragmentShaderDescription(default, sceneName, string.Empty);

        // "Velvet Sun" and "Velvet.Sun" both keep their thumbnail in Velvet_Sun.jpg.
        Assert.True(await thumbnails.RenameThumbnailAsync(Scene(name), Scene(name.Replace(' ', '.'))));
        // A rename whose new name maps to the same file must report success and leave the file's
        // bytes unchanged.
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
    }

    /// <summary>A run without a licence: the Free tier, no update entitlement.</summary>
    private sealed class FreeTierLicence : ILicenseService
    {
        /// <summary>
        /// Every check and activation here fails or reports Free, so the update service sees no
        /// entitlement.
        /// </summary>
        public IObservable<LicenseTier> Tier => Observable.Return(LicenseTier.Free);
        public IObservable<LicenseEntitlement> CurrentEntitlement => Observable.Empty<LicenseEntitlement>();
        public LicenseTier CurrentTier => LicenseTier.Free;
        public IObservable<bool> AppUpdateEntitled => Observable.Return(false);
        public bool CurrentAppUpdateEntitled => false;
        public IObservable<bool> FixtureLibraryEntitled => Observable.Return(false);
        public bool CurrentFixtureLibraryEntitled => false;
        public Task ValidateAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task<(bool success, string errorMessage)> ActivateVoucherAsync(string voucherCode, string email, CancellationToken ct = default) => Task.FromResult((false, "refused"));
        public Task<bool> DeactivateAsync(CancellationToken ct = default) => Task.FromResult(false);
        public Task<bool> IsServerReachableAsync(CancellationToken ct = default) => Task.FromResult(false);
        public Task<(bool valid, string reason)> CheckLicenseAsync(CancellationToken ct = default) => Task.FromResult((false, "refused"));
    }

    [Fact]
    public async Task Updates_VersionHistoryReadFromTheLocalFeed_FreeTierIsNotEntitled_WhatsNewShownOnce()
    {
        int port;
        // Binding to port 0 lets the system pick a free port; the probe is stopped so that
        // HttpListener can take it.
        using (var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        using var feed = new HttpListener();
        feed.Prefixes.Add($"http://127.0.0.1:{port}/");
        feed.Start();
        // The background loop answers paths ending in /ralbenor-versions.json with the feed and
        // gives 404 for any other path. It returns once GetContextAsync throws after the listener
        // stops.
        _ = Task.Run(async () =>
        {
            while (feed.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await feed.GetContextAsync(); } catch { return; }
                byte[] body = ctx.Request.Url!.AbsolutePath.EndsWith("/ralbenor-versions.json")
                    ? Encoding.UTF8.GetBytes("{\"versions\":[{\"version\":\"2026.2.0\",\"channel\":\"stable\",\"showPopup\":true,\"releaseNotes\":{\"summary\":\"\",\"features\":[\"Visualiser\"],\"improvements\":[],\"fixes\":[]}},{\"version\":\"2026.1.0\",\"channel\":\"stable\"}]}")
                    : [];
                ctx.Response.StatusCode = body.Length > 0 ? 200 : 404;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });

        // The environment is process-wide, so the previous value is kept and restored in finally.
        string? previous = Environment.GetEnvironmentVariable("RALBENOR_UPDATE_URL");
        Environment.SetEnvironmentVariable("RALBENOR_UPDATE_URL", $"http://127.0.0.1:{port}/ralbenor");
        try
        {
            // The program's start runs this before any update manager is built.
            Velopack.VelopackApp.Build().Run();
            var services = new ServiceCollection();
            // The update service's named HttpClient must be registered for the factory to create
            // it.
            services.AddHttpClient("UpdateService");
            using var provider = services.BuildServiceProvider();
            var settings = NewSettings();
            using var updates = new UpdateService(settings, new NotificationService(),
                provider.GetRequiredService<IHttpClientFactory>(), DataFabric.Instance.GetSerilogLogger(), new FreeTierLicence());

            // WaitAsync fails the test after 20 s instead of hanging.
            IReadOnlyList<VersionHistoryEntry>? history = await updates.StartupVersionHistory.WaitAsync(TimeSpan.FromSeconds(20));
            // Versions come back in the feed's order.
            Assert.Equal(["2026.2.0", "2026.1.0"], history!.Select(v => v.Version));
            // A Free-tier run has no update entitlement: checks are blocked and the state says so.
            Assert.IsType<UpdateNotEntitledState>(updates.CurrentState);

            // The notes of a version not yet shown come once; not again, nor after a restart that reads the saved settings.
            var whatsNew = new WhatsNewService(updates, settings, "2026.2.0");
            // The first call returns the notes for the given version, and the second returns null
            // because they were recorded as shown.
            Assert.Equal("2026.2.0", (await whatsNew.FindNotesToShowAsync(CancellationToken.None))?.Version);
            Assert.Null(await whatsNew.FindNotesToShowAsync(CancellationToken.None));
            // Settings reloaded from the same preferences file act as a restart; the shown mark
            // was saved there, so no notes come again.
            var restarted = new AppSettings(DataFabric.Instance, SettingsFileService.Load<Preferences>(Path.Combine(dir, "preferences.json")),
                new SceneLibrary(), Path.Combine(dir, "preferences.json"), Path.Combine(dir, "scenes.json"));
            Assert.Null(await new WhatsNewService(updates, restarted, "2026.2.0").FindNotesToShowAsync(CancellationToken.None));
        }
        finally
        {
            // A null value removes the variable when none was set before.
            Environment.SetEnvironmentVariable("RALBENOR_UPDATE_URL", previous);
            // Stopping the listener ends the serving loop.
            feed.Stop();
        }
    }
}
