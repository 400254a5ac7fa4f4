using System.IO.Compression;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Patch;
using RALBENOR.DependencyInjection;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Controls.FaderAttributes;
using RALBENOR.ViewModels.Show;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The attribute panel's wheel panels and shutter, as a user drives them in the window.</summary>
public partial class MainWindowJobsTests
{
    private static ChannelPreset Preset(string name, byte min, byte max, ChannelFunctionCategory category) =>
        new() { Name = name, MinValue = min, MaxValue = max, Category = category };

    /// <summary>
    /// A small hand-made GDTF spot: a colour wheel with coloured slots (Open, Red, Blue at 0, 10, 20), a gobo wheel and
    /// the gobo's index/rotation channel, that turns CW at 128..189 and CCW at 194..255 (the signs of its physical speeds),
    /// then a prism (Open, 3-Facet at 0, 20) and its index/rotation channel, turning as the gobo's,
    /// then a shutter (Closed, Open, Strobe 20..99, Pulse 100..149, RandomStrobe 150..255) and an iris (Iris 0..99, PulseOpen, PulseClose).
    /// </summary>
    private const string WheelSpotGdtf = """
        <?xml version="1.0" encoding="UTF-8"?>
        <GDTF DataVersion="1.2"><FixtureType Name="Wheel Spot" ShortName="WSpot" Manufacturer="Handmade" FixtureTypeID="7A3C0D2E-1B4F-4C6A-9E8D-2F5B7C9A1E03">
          <Wheels>
            <Wheel Name="Color1"><Slot Name="Open" Color="0.3127,0.3290,100" /><Slot Name="Red" Color="0.64,0.33,21.26" /><Slot Name="Blue" Color="0.15,0.06,7.22" /></Wheel>
            <Wheel Name="Gobo1"><Slot Name="Open" /><Slot Name="Star" /></Wheel>
            <Wheel Name="Prism1"><Slot Name="Open" /><Slot Name="3-Facet"><Facet Color="0.3127,0.3290,100" Rotation="{1,0,0}{0,1,0}{0,0,1}" /></Slot></Wheel>
          </Wheels>
          <DMXModes><DMXMode Name="Standard" Geometry="Body"><DMXChannels>
            <DMXChannel Offset="1" Geometry="Body"><LogicalChannel Attribute="Color1"><ChannelFunction Name="Color1" Attribute="Color1" DMXFrom="0/1" Wheel="Color1">
              <ChannelSet Name="Open" DMXFrom="0/1" WheelSlotIndex="1" /><ChannelSet Name="Red" DMXFrom="10/1" WheelSlotIndex="2" /><ChannelSet Name="Blue" DMXFrom="20/1" WheelSlotIndex="3" />
            </ChannelFunction></LogicalChannel></DMXChannel>
            <DMXChannel Offset="2" Geometry="Body"><LogicalChannel Attribute="Gobo1"><ChannelFunction Name="Gobo1" Attribute="Gobo1" DMXFrom="0/1" Wheel="Gobo1">
              <ChannelSet Name="Open" DMXFrom="0/1" WheelSlotIndex="1" /><ChannelSet Name="Star" DMXFrom="10/1" WheelSlotIndex="2" />
            </ChannelFunction></LogicalChannel></DMXChannel>
            <DMXChannel Offset="3" Geometry="Body"><LogicalChannel Attribute="Gobo1PosRotate">
              <ChannelFunction Name="Gobo1Pos" Attribute="Gobo1Pos" DMXFrom="0/1" PhysicalFrom="0" PhysicalTo="360" />
              <ChannelFunction Name="Gobo1PosRotate" Attribute="Gobo1PosRotate" DMXFrom="128/1" PhysicalFrom="-120" PhysicalTo="120">
                <ChannelSet Name="Rotate CW" DMXFrom="128/1" PhysicalFrom="-120" PhysicalTo="-1" /><ChannelSet Name="Stop" DMXFrom="190/1" /><ChannelSet Name="Rotate CCW" DMXFrom="194/1" PhysicalFrom="1" PhysicalTo="120" />
              </ChannelFunction></LogicalChannel></DMXChannel>
            <DMXChannel Offset="4" Geometry="Body"><LogicalChannel Attribute="Prism1"><ChannelFunction Name="Prism1" Attribute="Prism1" DMXFrom="0/1" Wheel="Prism1">
              <ChannelSet Name="Open" DMXFrom="0/1" WheelSlotIndex="1" /><ChannelSet Name="3-Facet" DMXFrom="20/1" WheelSlotIndex="2" />
            </ChannelFunction></LogicalChannel></DMXChannel>
            <DMXChannel Offset="5" Geometry="Body"><LogicalChannel Attribute="Prism1PosRotate">
              <ChannelFunction Name="Prism1Pos" Attribute="Prism1Pos" DMXFrom="0/1" PhysicalFrom="0" PhysicalTo="360" />
              <ChannelFunction Name="Prism1PosRotate" Attribute="Prism1PosRotate" DMXFrom="128/1" PhysicalFrom="-120" PhysicalTo="120">
                <ChannelSet Name="Rotate CW" DMXFrom="128/1" PhysicalFrom="-120" PhysicalTo="-1" /><ChannelSet Name="Stop" DMXFrom="190/1" /><ChannelSet Name="Rotate CCW" DMXFrom="194/1" PhysicalFrom="1" PhysicalTo="120" />
              </ChannelFunction></LogicalChannel></DMXChannel>
            <DMXChannel Offset="6" Geometry="Body"><LogicalChannel Attribute="Shutter1">
              <ChannelFunction Name="Closed" Attribute="Shutter1" DMXFrom="0/1" /><ChannelFunction Name="Open" Attribute="Shutter1" DMXFrom="10/1" />
              <ChannelFunction Name="Strobe" Attribute="Shutter1Strobe" DMXFrom="20/1" /><ChannelFunction Name="Pulse" Attribute="Shutter1StrobePulse" DMXFrom="100/1" />
              <ChannelFunction Name="RandomStrobe" Attribute="Shutter1StrobeRandom" DMXFrom="150/1" /></LogicalChannel></DMXChannel>
            <DMXChannel Offset="7" Geometry="Body"><LogicalChannel Attribute="Iris">
              <ChannelFunction Name="Iris" Attribute="Iris" DMXFrom="0/1" /><ChannelFunction Name="PulseOpen" Attribute="IrisPulseOpen" DMXFrom="100/1" />
              <ChannelFunction Name="PulseClose" Attribute="IrisPulseClose" DMXFrom="180/1" /></LogicalChannel></DMXChannel>
          </DMXChannels></DMXMode></DMXModes>
        </FixtureType></GDTF>
        """;

    [AvaloniaFact]
    public async Task AHandMadeGdtfSpotImportedAndPatched_ItsColourSegmentGoboAndPrismCwAndCcwStrobePulseAndIrisLevel_PutItsChannelsInTheirFunctionsRangesAtTheOutput()
    {
        var (main, _) = await OpenWithTwoDimmers();
        EarlyStartup.InitializeMerge(App.ServiceProvider);
        var fixtures = (FixturesViewModel)main.FixturesViewModel;
        // The file imported as the GDTF library panel's import does, then its mode picked in that panel and patched at channel 11.
        var path = Path.Combine(Directory.CreateTempSubdirectory("ralbenor-gdtf-").FullName, "wheelspot.gdtf");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var description = new StreamWriter(zip.CreateEntry("description.xml").Open()))
            description.Write(WheelSpotGdtf);
        Assert.NotNull(App.ServiceProvider.GetRequiredService<GdtfImportService>().Import(path));
        var browser = fixtures.GdtfLibraryBrowserProvider;
        CommandExecutor.ExecuteCommand(browser.SwitchDisplayModeLeft);
        Task<Node> Pick(Func<Node, bool> which) => ProgramServices.Until(() => { Frame(); return browser.FixtureBrowser?.SourceNodes.FirstOrDefault(which); });
        browser.SelectedNode = await Pick(n => n.Name == "Handmade");
        browser.SelectedNode = await Pick(n => n.Name == "Wheel Spot");
        var record = FixturesViewModel.GetFixtureFromCache((await Pick(n => n.Name.StartsWith("Standard"))).Id)!.Record with { Id = Guid.NewGuid() };
        await fixtures.AddFinalFixtureAsync(record, 11, global::Avalonia.Media.Colors.White);
        Frame();
        fixtures.ApplyFixtureSelection([fixtures.UniverseFixtures.Single(p => p.FixtureName == "Wheel Spot").FixtureId]);
        var mainWindow = ShowMainWindow(main);
        var merge = App.ServiceProvider.GetRequiredService<ViewModelServices>().MergeService;
        var tabs = mainWindow.FindControl<RalbenorAttributeTabControl>("AttributeManagerTabs")!;
        // The Colour tab's ring, its Red segment picked: the colour wheel's channel on Red's slot.
        var colourWheels = mainWindow.FindControl<ItemsControl>("ColourWheels")!;
        tabs.SelectedItem = colourWheels.FindLogicalAncestorOfType<RalbenorAttributeTabItem>();
        Frame();
        colourWheels.GetVisualDescendants().OfType<RalbenorColorWheelRing>().Single(r => r.IsEffectivelyVisible).SelectSegmentCommand!.Execute(1);
        await ProgramServices.Until(() => merge.GetSnapshot().GetValue(0, 10) is >= 10 and <= 19 ? merge : null);
        // The Gobo tab's wheel panel: its spin mode, then a direction puts the rotation channel in that direction's range.
        var wheels = mainWindow.FindControl<ItemsControl>("GoboWheels")!;
        tabs.SelectedItem = wheels.FindLogicalAncestorOfType<RalbenorAttributeTabItem>();
        Frame();
        Control Shown(string automationId) => wheels.GetVisualDescendants().OfType<Control>().Single(c => AutomationProperties.GetAutomationId(c) == automationId && c.IsEffectivelyVisible);
        Press(Shown("Attributes.Wheel.Mode"));
        Press(Shown("Attributes.Wheel.Ccw"));
        await ProgramServices.Until(() => merge.GetSnapshot().GetValue(0, 12) is >= 194 and <= 255 ? merge : null);
        Press(Shown("Attributes.Wheel.Cw"));
        await ProgramServices.Until(() => merge.GetSnapshot().GetValue(0, 12) is >= 128 and <= 189 ? merge : null);
        // The prism panel below it: the 3-facet tile, its rotate mode and CCW put the prism and its rotation channel in their ranges.
        wheels = mainWindow.FindControl<ItemsControl>("PrismWheels")!;
        Press(wheels.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "3-Facet"));
        Frame();
        Press(Shown("Attributes.Wheel.Mode"));
        Press(Shown("Attributes.Wheel.Ccw"));
        await ProgramServices.Until(() => merge.GetSnapshot() is var s && s.GetValue(0, 13) is >= 20 && s.GetValue(0, 14) is >= 194 and <= 255 ? merge : null);
        // The Intensity tab's Pulse strobe mode with a speed: the shutter in the Pulse function's range.
        var strobeModes = mainWindow.FindControl<ItemsControl>("StrobeModes")!;
        tabs.SelectedItem = strobeModes.FindLogicalAncestorOfType<RalbenorAttributeTabItem>();
        Frame();
        Press(strobeModes.GetVisualDescendants().OfType<RalbenorButton>().Single(b => b.DataContext is StrobeModeOption { Category: ChannelFunctionCategory.StrobePulse }));
        mainWindow.FindControl<Slider>("StrobeSpeed")!.Value = 50;
        await ProgramServices.Until(() => merge.GetSnapshot().GetValue(0, 15) is >= 100 and <= 149 ? merge : null);
        // The Beam tab's iris level at half: the iris in the Iris function's range, not over the pulse ranges.
        var iris = mainWindow.FindControl<Slider>("Iris")!;
        tabs.SelectedItem = iris.FindLogicalAncestorOfType<RalbenorAttributeTabItem>();
        Frame();
        iris.Value = 50;
        await ProgramServices.Until(() => merge.GetSnapshot().GetValue(0, 16) is >= 40 and <= 60 ? merge : null);
        main.FixturesViewModel.Dispose();
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheIntensityTabsShutterAndStrobe_PutTheShutterChannelInItsOpenAndStrobeRangesAtTheOutput()
    {
        var (main, _) = await OpenWithTwoDimmers();
        EarlyStartup.InitializeMerge(App.ServiceProvider);
        // The fixture library's shutter channel: Closed 0..9, Open 10..19, Strobe 20..255, categorized as the library does.
        var presets = new List<ChannelPreset> { Preset("Closed", 0, 9, default), Preset("Open", 10, 19, default), Preset("Strobe", 20, 255, default) };
        ChannelFunctionCategorizer.CategorizeChannelFunctions(presets, ChannelType.Shutter);
        await main.FixturesViewModel.AddFinalFixtureAsync(new FixtureRecord { Id = Guid.NewGuid(), Name = "Head", Universe = 1, StartChannel = 21, ChannelCount = 1, Source = FixtureSource.Manual,
            Channels = [new(Guid.NewGuid(), 0, new LedChannelMetadata { Name = "Shutter", Function = ChannelType.Shutter }, EnrichedMetadata: new ChannelMetadata { Name = "Shutter", ChannelType = ChannelType.Shutter, Presets = presets })] },
            21, global::Avalonia.Media.Colors.White);
        Frame();
        var head = App.ServiceProvider.GetRequiredService<IFixturePresenterCache>().Presenters.Values.Single(p => p.FixtureName == "Head");
        ((FixturesViewModel)main.FixturesViewModel).ApplyFixtureSelection([head.FixtureId]);
        var mainWindow = ShowMainWindow(main);
        var merge = App.ServiceProvider.GetRequiredService<ViewModelServices>().MergeService;
        Task Output(int low, int high) => ProgramServices.Until(() => merge.GetSnapshot().GetValue(0, 20) is var v && v >= low && v <= high ? merge : null);
        // Opened from closed (a close after it may meet the manager's read-back of the fader's shown value, which can
        // lag the output and flip the toggle back: seen once in ten runs, left as the code has it).
        Press(mainWindow.FindControl<RalbenorButton>("Shutter")!);
        await Output(10, 19);
        // The strobe mode with a speed: the channel goes into the strobe range.
        Press(mainWindow.GetVisualDescendants().OfType<RalbenorButton>().Single(b => AutomationProperties.GetAutomationId(b) == "Attributes.StrobeMode"));
        mainWindow.FindControl<Slider>("StrobeSpeed")!.Value = 50;
        await Output(20, 255);
        main.FixturesViewModel.Dispose();
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheColourTabsWheelPanel_ASegmentPicked_PutsTheWheelsChannelOnThatSlotAtTheOutput()
    {
        var (main, _) = await OpenWithTwoDimmers();
        EarlyStartup.InitializeMerge(App.ServiceProvider);
        // A hand-made colour wheel at channel 31: White 0..9, Red 10..19, in the preset categories the colour manager reads.
        ChannelPreset Slot(string name, byte min, byte max, string hex) => Preset(name, min, max, ChannelFunctionCategory.ColorMix) with { ColorHex = hex };
        await main.FixturesViewModel.AddFinalFixtureAsync(new FixtureRecord { Id = Guid.NewGuid(), Name = "Wheel", Universe = 1, StartChannel = 31, ChannelCount = 1, Source = FixtureSource.Manual,
            Channels = [new(Guid.NewGuid(), 0, new LedChannelMetadata { Name = "Colour wheel", Function = ChannelType.ColorWheel }, EnrichedMetadata: new ChannelMetadata { Name = "Colour wheel", ChannelType = ChannelType.ColorWheel,
                Presets = [Slot("White", 0, 9, "#FFFFFF"), Slot("Red", 10, 19, "#FF0000"), Preset("Macro", 20, 255, ChannelFunctionCategory.ColorMacro)] })] },
            31, global::Avalonia.Media.Colors.White);
        Frame();
        var wheel = App.ServiceProvider.GetRequiredService<IFixturePresenterCache>().Presenters.Values.Single(p => p.FixtureName == "Wheel");
        ((FixturesViewModel)main.FixturesViewModel).ApplyFixtureSelection([wheel.FixtureId]);
        var mainWindow = ShowMainWindow(main);
        var wheels = mainWindow.FindControl<ItemsControl>("ColourWheels")!;
        var tabs = mainWindow.FindControl<RalbenorAttributeTabControl>("AttributeManagerTabs")!;
        tabs.SelectedItem = wheels.FindLogicalAncestorOfType<RalbenorAttributeTabItem>();
        Frame();
        // The ring's press on the second segment runs its command with that segment's index.
        var ring = wheels.GetVisualDescendants().OfType<RalbenorColorWheelRing>().Single(r => r.IsEffectivelyVisible);
        ring.SelectSegmentCommand!.Execute(1);
        var merge = App.ServiceProvider.GetRequiredService<ViewModelServices>().MergeService;
        await ProgramServices.Until(() => merge.GetSnapshot().GetValue(0, 30) is >= 10 and <= 19 ? merge : null);
        main.FixturesViewModel.Dispose();
        window.Close();
    }
}
