/*
 * Drives the main window's palettes panel through automation ids and pointer input, then checks
 * which palette tiles appear and what the stores keep. OpenWithThreePalettes builds a show with a
 * dimmer and an RGB wash, selects every presenter, saves three palettes and shows the window, and
 * both tests start from that state. Find reaches controls by automation id, ShownTiles reads tile
 * texts in sorted order, and Click sends a press and release at a tile's centre. Each test closes
 * the window it opened before it returns.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.Services;
using RALBENOR.ViewModels;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The faders page's palettes panel: its search, family chips and the acts on picked palettes, as the main window shows them.</summary>
public partial class MainWindowJobsTests
{
    /// <summary>
    /// The main window over the first show with a dimmer and an RGB wash patched and selected, and the palettes
    /// "Magenta" and "Lime" (colour) and "Open" (intensity) stored from them; shown unactivated (its activation
    /// handler reads what the program's start makes).
    /// </summary>
    private static async Task<(MainWindowViewModel Main, MainWindow MainWindow)> OpenWithThreePalettes()
    {
        var main = ProgramServices.OpenMain();
        window = new Window { Width = 400, Height = 300 };
        // The show is opened against the shared window field, which each test closes at its end.
        ProgramServices.OpenFirstShow(main, window);
        await ProgramServices.PatchDimmers(main, 1, Frame);
        var fixtures = (FixturesViewModel)main.FixturesViewModel;
        // Local factory for one channel: a fresh id, the given offset, and metadata whose name is
        // the channel type's name.
        ChannelRecord Channel(ushort offset, ChannelType type) => new(Guid.NewGuid(), offset, new LedChannelMetadata { Name = type.ToString(), Function = type });
        // The wash spans three channels from start channel 2, with red, green and blue at offsets
        // 0, 1 and 2.
        await fixtures.AddFinalFixtureAsync(new FixtureRecord { Id = Guid.NewGuid(), Name = "Wash", Universe = 1, StartChannel = 2, ChannelCount = 3,
            Source = FixtureSource.Manual, Channels = [Channel(0, ChannelType.Red), Channel(1, ChannelType.Green), Channel(2, ChannelType.Blue)] }, 2, global::Avalonia.Media.Colors.White);
        // Every presenter key in the cache is selected, so the palettes saved next have a fixture
        // selection to be stored from.
        fixtures.ApplyFixtureSelection(App.ServiceProvider.GetRequiredService<IFixturePresenterCache>().Presenters.Keys.ToList());
        Frame();
        var palettes = App.ServiceProvider.GetRequiredService<IPaletteService>();
        // Two colour palettes and one intensity palette, so the Colour chip later leaves exactly
        // Lime and Magenta.
        palettes.Save("Magenta", [AttributeCategory.Colour]);
        palettes.Save("Lime", [AttributeCategory.Colour]);
        palettes.Save("Open", [AttributeCategory.Intensity]);
        var mainWindow = new MainWindow { DataContext = main, Width = 1400, Height = 900, ShowActivated = false };
        mainWindow.Resources["Surface.Dark.Brush"] = global::Avalonia.Media.Brushes.DimGray;
        mainWindow.Show();
        Frame();
        return (main, mainWindow);
    }

    /// <summary>
    /// Single throws when no control or more than one control carries the id, so a missing or
    /// duplicated automation id fails the test.
    /// </summary>
    private static Control Find(Control root, string id) =>
        root.GetVisualDescendants().OfType<Control>().Single(c => AutomationProperties.GetAutomationId(c) == id);

    /// <summary>
    /// The texts are sorted, so assertions compare against alphabetical arrays whatever order the
    /// list shows the tiles in.
    /// </summary>
    private static string[] ShownTiles(MainWindow mainWindow) =>
        mainWindow.FindControl<ListBox>("PaletteTiles")!.GetVisualDescendants().OfType<RalbenorPaletteItem>().Select(t => t.Text!).Order().ToArray();

    /// <summary>A click on the named tile with the keys held.</summary>
    private static void Click(MainWindow mainWindow, string tile, RawInputModifiers keys)
    {
        var item = mainWindow.GetVisualDescendants().OfType<RalbenorPaletteItem>().Single(t => t.Text == tile);
        // The tile's centre is translated into window coordinates because the pointer calls below
        // take window positions; the null-forgiving Value throws if the tile cannot be mapped.
        var middle = item.TranslatePoint(new(item.Bounds.Width / 2, item.Bounds.Height / 2), mainWindow)!.Value;
        // Press and release both carry the modifiers, so a Control click adds the tile to the
        // pick.
        mainWindow.MouseDown(middle, MouseButton.Left, keys);
        mainWindow.MouseUp(middle, MouseButton.Left, keys);
        Frame();
    }

    /// <summary>
    /// Narrows the tiles by text and by family chip, then checks that clearing the search and
    /// choosing All bring back all three.
    /// </summary>
    [AvaloniaFact]
    public async Task TheSearchAndTheFamilyChips_NarrowTheShownPalettes_AndClearSearchShowsThemAll()
    {
        var (main, mainWindow) = await OpenWithThreePalettes();
        string[] all = ["Lime", "Magenta", "Open"];
        Assert.Equal(all, ShownTiles(mainWindow));
        var search = (TextBox)Find(mainWindow, "Palettes.Search");
        // "li" leaves only Lime, so the match ignores case: the L in Lime is upper case.
        search.Text = "li";
        Frame();
        Assert.Equal(["Lime"], ShownTiles(mainWindow));
        search.Text = "zzz";
        Frame();
        Assert.Empty(ShownTiles(mainWindow));
        // Exactly one visible text block may mention the query; the message is built from the
        // localized "PalettesNoMatches" format with "zzz" as its argument.
        var noMatches = mainWindow.GetVisualDescendants().OfType<TextBlock>().Single(t => t.IsEffectivelyVisible && t.Text?.Contains("zzz") == true);
        Assert.Equal(string.Format(main.FindLocalizedStringOrReturnTheKey("PalettesNoMatches"), "zzz"), noMatches.Text);
        Press(Find(mainWindow, "Palettes.ClearSearch"));
        Assert.Equal(all, ShownTiles(mainWindow));
        Press(Find(mainWindow, "Palettes.Filter:Colour"));
        Assert.Equal(["Lime", "Magenta"], ShownTiles(mainWindow));
        Press(Find(mainWindow, "Palettes.Filter:All"));
        Assert.Equal(all, ShownTiles(mainWindow));
        window.Close();
    }

    /// <summary>
    /// Select all and clear pick act on the three shown tiles, then two Control-picked tiles are
    /// deleted through a single confirmation.
    /// </summary>
    [AvaloniaFact]
    public async Task TwoPickedPalettes_AreCounted_AndDeletedAfterOneConfirmation_SelectAllAndClearPickActOnTheShownTiles()
    {
        var (main, mainWindow) = await OpenWithThreePalettes();
        // The dialog owner is shown so the delete confirmation has a window to open over, and its
        // dialog service is polled below.
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        Press(Find(mainWindow, "Palettes.SelectAll"));
        Assert.Equal(3, main.Palettes.PickedCount);
        Press(Find(mainWindow, "Palettes.ClearSelection"));
        Assert.Equal(0, main.Palettes.PickedCount);
        Click(mainWindow, "Lime", RawInputModifiers.Control);
        Click(mainWindow, "Magenta", RawInputModifiers.Control);
        // The visible count text must match the view model's PickedCountText and include the
        // picked count of 2.
        Assert.Contains(mainWindow.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == main.Palettes.PickedCountText && t.Text.Contains('2'));
        Press(Find(mainWindow, "Palettes.Delete"));
        // Polls until the confirmation dialog becomes the foreground window.
        var confirm = await ProgramServices.Until(() => dialogs.ForegroundWindow as ConfirmationDialog);
        Frame();
        Press(confirm.FindControl<RalbenorButton>("YesButton")!);
        // The tiles change only after the confirmed deletion runs, so this polls until Open is the
        // only tile left.
        await ProgramServices.Until(() => ShownTiles(mainWindow) is ["Open"] ? mainWindow : null);
        var store = App.ServiceProvider.GetRequiredService<IConfigurationStore>();
        // The configuration store keeps only Open as well, so the deletion also reaches the stored
        // palettes.
        Assert.Equal(["Open"], store.Current.Palettes.Select(p => p.Name));
        owner.Close();
        window.Close();
    }
}
