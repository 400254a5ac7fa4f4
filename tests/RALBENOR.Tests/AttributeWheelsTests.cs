using System.Collections.Immutable;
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
using RALBENOR.ViewModels.Show;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The attribute panel's wheel panels and shutter, as a user drives them in the window.</summary>
public partial class MainWindowJobsTests
{
    private static ChannelPreset Preset(string name, byte min, byte max, ChannelFunctionCategory category) =>
        new() { Name = name, MinValue = min, MaxValue = max, Category = category };

    /// <summary>
    /// A small hand-made spot at channel 11: a gobo wheel (two slots) that turns CW at 64..159 and
    /// CCW at 160..255, in the preset categories the gobo manager reads.
    /// </summary>
    private static ChannelRecord GoboWheel() => new(Guid.NewGuid(), 0, new LedChannelMetadata { Name = "Gobo 1", Function = ChannelType.Gobo },
        EnrichedMetadata: new ChannelMetadata { Name = "Gobo 1", ChannelType = ChannelType.Gobo, Presets =
        [
            Preset("Open", 0, 9, ChannelFunctionCategory.Gobo), Preset("Star", 10, 19, ChannelFunctionCategory.Gobo),
            Preset("Gobo wheel", 20, 63, ChannelFunctionCategory.GoboWheel),
            Preset("Rotate CW", 64, 159, ChannelFunctionCategory.Rotation), Preset("Rotate CCW", 160, 255, ChannelFunctionCategory.Rotation),
        ] });

    [AvaloniaFact]
    public async Task TheGoboTabsWheelPanel_CwAndCcw_PutTheWheelsChannelInItsCwAndCcwRangesAtTheOutput()
    {
        var (main, _) = await OpenWithTwoDimmers();
        EarlyStartup.InitializeMerge(App.ServiceProvider);
        await main.FixturesViewModel.AddFinalFixtureAsync(new FixtureRecord { Id = Guid.NewGuid(), Name = "Wheel Spot", Universe = 1, StartChannel = 11, ChannelCount = 1,
            Source = FixtureSource.Manual, Channels = [GoboWheel()] }, 11, global::Avalonia.Media.Colors.White);
        Frame();
        var spot = App.ServiceProvider.GetRequiredService<IFixturePresenterCache>().Presenters.Values.Single(p => p.FixtureName == "Wheel Spot");
        ((FixturesViewModel)main.FixturesViewModel).ApplyFixtureSelection([spot.FixtureId]);
        var mainWindow = ShowMainWindow(main);
        var wheels = mainWindow.FindControl<ItemsControl>("GoboWheels")!;
        var tabs = mainWindow.FindControl<RalbenorAttributeTabControl>("AttributeManagerTabs")!;
        tabs.SelectedItem = wheels.FindLogicalAncestorOfType<RalbenorAttributeTabItem>();
        Frame();
        Control Shown(string automationId) => wheels.GetVisualDescendants().OfType<Control>().Single(c => AutomationProperties.GetAutomationId(c) == automationId && c.IsEffectivelyVisible);
        // The wheel's spin mode, then a direction: the wheel's channel goes into that direction's range.
        Press(Shown("Attributes.Wheel.Mode"));
        var merge = App.ServiceProvider.GetRequiredService<ViewModelServices>().MergeService;
        Press(Shown("Attributes.Wheel.Ccw"));
        await ProgramServices.Until(() => merge.GetSnapshot().GetValue(0, 10) is >= 160 and <= 255 ? merge : null);
        Press(Shown("Attributes.Wheel.Cw"));
        await ProgramServices.Until(() => merge.GetSnapshot().GetValue(0, 10) is >= 64 and <= 159 ? merge : null);
        main.FixturesViewModel.Dispose();
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheIntensityTabsShutterAndStrobe_PutTheShutterChannelInItsOpenClosedAndStrobeRangesAtTheOutput()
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
        var shutter = mainWindow.FindControl<RalbenorButton>("Shutter")!;
        Press(shutter);
        await Output(10, 19);
        Press(shutter);
        await Output(0, 9);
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
