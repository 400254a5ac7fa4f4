/*
 * Drives the main window's attribute panel the way a user would and checks the merged DMX output.
 * ShowWithSelected builds a show with the two dimmers, starts the merge, adds one fixture per
 * start channel and selects only those fixtures. ShowTab and DragRow then pick a tab and move one
 * attribute row, or a test presses a preset or gel button. Output then polls the merge snapshot
 * until the expected value appears, and each test ends by closing the window.
 */
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Patch;
using RALBENOR.DependencyInjection;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The attribute panel's Colour, Position and Misc tabs, each shown for a selection with their channels, setting the selection's channels at the output.</summary>
public partial class MainWindowJobsTests
{
    /// <summary>
    /// The two dimmers (channels 1 and 2), then one fixture of the channels at each start channel given, the merge running,
    /// the added fixtures selected and the window shown.
    /// </summary>
    private static async Task<(MainWindowViewModel Main, MainWindow Window, ViewModelServices Services)> ShowWithSelected(Func<ChannelRecord[]> channels, params ushort[] starts)
    {
        var (main, _) = await OpenWithTwoDimmers();
        // Started here so that the merge service produces the snapshots Output polls.
        EarlyStartup.InitializeMerge(App.ServiceProvider);
        var fixtures = (FixturesViewModel)main.FixturesViewModel;
        foreach (var start in starts)
        {
            // channels() runs once per fixture, so each head gets its own channel records with
            // fresh ids.
            var records = channels();
            await fixtures.AddFinalFixtureAsync(new FixtureRecord { Id = Guid.NewGuid(), Name = $"Head {start}", Universe = 1, StartChannel = start, ChannelCount = (ushort)records.Length,
                Source = FixtureSource.Manual, Channels = [.. records] }, start, global::Avalonia.Media.Colors.White);
        }
        // Only the heads are selected, by their "Head" name prefix, so the dimmers stay out of the
        // selection and an attribute change reaches the heads alone.
        fixtures.ApplyFixtureSelection([.. fixtures.UniverseFixtures.Where(f => f.FixtureName.StartsWith("Head")).Select(f => f.FixtureId)]);
        return (main, ShowMainWindow(main), App.ServiceProvider.GetRequiredService<ViewModelServices>());
    }

    /// <summary>The tab chosen as a user chooses it, once it shows.</summary>
    private static async Task ShowTab(MainWindow mainWindow, string tabId)
    {
        // Waits for a visible tab with this automation id, then selects it through its automation
        // peer instead of setting a property on the tab control.
        var tab = await ProgramServices.Until(() => mainWindow.GetVisualDescendants().OfType<RalbenorAttributeTabItem>()
            .SingleOrDefault(t => AutomationProperties.GetAutomationId(t) == tabId && t.IsVisible));
        ((ISelectionItemProvider)ControlAutomationPeer.CreatePeerForElement(tab)).Select();
    }

    /// <summary>The tab shown, then the range of its row for the attribute dragged to the value.</summary>
    private static async Task DragRow(MainWindow mainWindow, string tabId, object attribute, double percent)
    {
        await ShowTab(mainWindow, tabId);
        // The slider is matched by the attribute view model it is bound to, and only if it is
        // effectively visible, so rows on hidden tabs are passed over.
        var slider = await ProgramServices.Until(() => { Frame(); return mainWindow.GetVisualDescendants().OfType<RalbenorRangeSlider>().FirstOrDefault(s => s.DataContext == attribute && s.IsEffectivelyVisible); });
        // Equal lower and upper ends set the row to a single value, given in percent.
        slider.SelectedRange = new(percent, percent);
    }

    /// <summary>
    /// Channel i of the fixture gets offset i and is named after its type, so Red, Green and Blue
    /// fill offsets 0, 1 and 2.
    /// </summary>
    private static Func<ChannelRecord[]> Channels(params ChannelType[] types) =>
        () => [.. types.Select((c, i) => new ChannelRecord(Guid.NewGuid(), (ushort)i, new LedChannelMetadata { Name = c.ToString(), Function = c }))];

    /// <summary>
    /// Polls until GetValue(0, channel) holds the value; the channel index is zero-based, so a
    /// fixture at start channel 3 has its first channel read at 2.
    /// </summary>
    private static Task Output(ViewModelServices services, int channel, byte value) =>
        ProgramServices.Until(() => { Frame(); return services.MergeService.GetSnapshot().GetValue(0, channel) == value ? services : null; });

    [AvaloniaFact]
    public async Task TwoRgbParsSelected_TheColourTabsRedAt100_PutsBothParsRedAt255()
    {
        var (main, mainWindow, services) = await ShowWithSelected(Channels(ChannelType.Red, ChannelType.Green, ChannelType.Blue), 3, 6);
        await DragRow(mainWindow, "Attributes.ColourTab", main.FaderAttributeViewModel.RgbManager.Red, 100);
        // Heads at 3 and 6 put their red channels at indices 2 and 5, while index 3, the first
        // head's green, must stay at 0.
        await Output(services, 2, 255);
        await Output(services, 5, 255);
        Assert.Equal(0, services.MergeService.GetSnapshot().GetValue(0, 3));
        window.Close();
    }

    [AvaloniaFact]
    public async Task AMovingHeadSelected_ThePositionTabsPanAt25_PutsItsPanAt64()
    {
        var (main, mainWindow, services) = await ShowWithSelected(Channels(ChannelType.Pan, ChannelType.Tilt), 3);
        await DragRow(mainWindow, "Attributes.PositionTab", main.FaderAttributeViewModel.PanTiltAttributeManager.PanViewModel, 25);
        // 25 percent of 255 is 63.75, which the output rounds to 64.
        await Output(services, 2, 64);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AFixturesControlChannelSelected_TheMiscTabsPreset_PutsTheChannelInItsRange()
    {
        var presets = new ChannelPreset[] { new() { Name = "Idle", MinValue = 0, MaxValue = 99 }, new() { Name = "Lamp on", MinValue = 100, MaxValue = 199 } };
        var (_, mainWindow, services) = await ShowWithSelected(() => [new(Guid.NewGuid(), 0, new LedChannelMetadata { Name = "Control", Function = ChannelType.Control },
            EnrichedMetadata: new ChannelMetadata { Name = "Control", ChannelType = ChannelType.Control, Presets = presets })], 3);
        await ShowTab(mainWindow, "Attributes.MiscTab");
        Press(await ProgramServices.Until(() => { Frame(); return mainWindow.GetVisualDescendants().OfType<RalbenorButton>()
            .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "Attributes.Preset" && b.Text == "Lamp on" && b.IsEffectivelyVisible); }));
        // Lamp on spans 100 to 199, and the expected 149 is the floor of its midpoint, 149.5.
        await Output(services, 2, 149);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AColourWheelWithColourSlotsSelected_AGelSwatchOfTheColourTab_PutsTheWheelOnItsSlot()
    {
        var presets = new ChannelPreset[] { new() { Name = "Open", MinValue = 0, MaxValue = 9, Category = ChannelFunctionCategory.WheelSlot },
            new() { Name = "Red", MinValue = 10, MaxValue = 19, Category = ChannelFunctionCategory.Color, ColorHex = "#FF0000" },
            new() { Name = "Blue", MinValue = 20, MaxValue = 29, Category = ChannelFunctionCategory.Color, ColorHex = "#0000FF" } };
        var (_, mainWindow, services) = await ShowWithSelected(() => [new(Guid.NewGuid(), 0, new LedChannelMetadata { Name = "Colour wheel", Function = ChannelType.ColorWheel },
            EnrichedMetadata: new ChannelMetadata { Name = "Colour wheel", ChannelType = ChannelType.ColorWheel, Presets = presets })], 3);
        await ShowTab(mainWindow, "Attributes.ColourTab");
        // Gel swatches are found by their automation id and by their tooltip, which carries the
        // preset name.
        Press(await ProgramServices.Until(() => { Frame(); return mainWindow.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "Attributes.GelSwatch" && (string?)ToolTip.GetTip(b) == "Blue" && b.IsEffectivelyVisible); }));
        // Blue spans 20 to 29, and 24 is the floor of its midpoint, 24.5, as with the Misc preset.
        await Output(services, 2, 24);
        window.Close();
    }
}
