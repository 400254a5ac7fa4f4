using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Rendering.Utils;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>Scene variations saved from the LED page's scene tiles.</summary>
public partial class LedMappingPageTests
{
    [AvaloniaFact]
    public async Task AVariationRenamedToItsSiblingsName_IsRefused_AndBothKeepTheirNames()
    {
        var (main, page, view, _) = await ShowPage();
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        RALBENOR.Pages.Controls.LedMapping.SceneSelectionItem? Tile(string name) => view.GetLogicalDescendants()
            .OfType<RALBENOR.Pages.Controls.LedMapping.SceneSelectionItem>().SingleOrDefault(t => t.DisplayName == name);
        var scene = (DefaultSceneDescription)page.DefaultScenes[0].SceneDescription;

        // Two variations of the same scene.
        await RunMenuItem(Tile(scene.Name)!, "Led.Scene.Menu.SaveAsVariation");
        await Settle(() => page.CustomScenes.Count == 1);
        await RunMenuItem(Tile(scene.Name)!, "Led.Scene.Menu.SaveAsVariation");
        await Settle(() => page.CustomScenes.Count == 2 && page.CustomScenes.All(t => Tile(t.DisplayName) is not null));
        var first = page.CustomScenes[0].DisplayName;
        var second = page.CustomScenes[1].DisplayName;

        // The second renamed, through its name box, to the first's name: a notice refuses it.
        var item = Tile(second)!;
        await RunMenuItem(item, "Led.Scene.Menu.Rename");
        var box = item.FindControl<TextBox>("NameBox")!;
        await Settle(() => box.IsVisible);
        box.Text = first;
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        var notice = await ProgramServices.Until(() => dialogs.ForegroundWindow as RALBENOR.Dialogs.NotificationDialog);
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(notice.FindControl<Control>("OkButton")!)).Invoke();
        await Settle(() => !notice.IsVisible);

        // Both variations keep their names, in the list and in the saved variations.
        Assert.Equal(new[] { first, second }, page.CustomScenes.Select(t => t.DisplayName));
        Assert.True(SceneVariationManager.HasVariation(scene.SceneType, first));
        Assert.True(SceneVariationManager.HasVariation(scene.SceneType, second));

        // Both deleted, then one saved and deleted once more: the scene library's file keeps its
        // backup against a sudden shrink, and reads a one-variation backup back over an empty file.
        foreach (var name in new[] { second, first })
        {
            await RunMenuItem(Tile(name)!, "Led.Scene.Menu.Delete");
            await Settle(() => Tile(name) is null && page.CustomScenes.All(t => t.DisplayName != name));
        }
        await RunMenuItem(Tile(scene.Name)!, "Led.Scene.Menu.SaveAsVariation");
        await Settle(() => page.CustomScenes.Count == 1 && Tile(first) is not null);
        await RunMenuItem(Tile(first)!, "Led.Scene.Menu.Delete");
        await Settle(() => page.CustomScenes.Count == 0 && Tile(first) is null);
        owner.Close();
        shown!.Close();
    }

    [AvaloniaFact]
    public async Task ATileThatIsNotThePickedScene_SavesAVariationOfItsOwnSceneWithItsOwnKnobs()
    {
        var (_, page, view, store) = await ShowPage();
        RALBENOR.Pages.Controls.LedMapping.SceneSelectionItem? Tile(string name) => view.GetLogicalDescendants()
            .OfType<RALBENOR.Pages.Controls.LedMapping.SceneSelectionItem>().SingleOrDefault(t => t.DisplayName == name);
        async Task Pick(RALBENOR.ViewModels.ISceneTileViewModel tile)
        {
            var knobs = page.SceneParameters;
            tile.SelectCommand.Execute(null);
            await Settle(() => page.SceneParameters != knobs && page.SceneParameters.Length > 0);
        }
        // The scene's tile saves a variation, whose knobs are read; the variation's tile deletes it
        // (one at a time: the settings file keeps its backups against a sudden shrink).
        async Task<Dictionary<string, byte>?> SaveVariation(DefaultSceneDescription scene)
        {
            await RunMenuItem(Tile(scene.Name)!, "Led.Scene.Menu.SaveAsVariation");
            await Settle(() => page.CustomScenes.Count == 1 && Tile(page.CustomScenes[0].DisplayName) is not null);
            var variation = page.CustomScenes[0].DisplayName;
            var knobs = SceneVariationManager.GetVariation(scene.SceneType, variation);
            await RunMenuItem(Tile(variation)!, "Led.Scene.Menu.Delete");
            await Settle(() => page.CustomScenes.Count == 0 && Tile(variation) is null);
            return knobs;
        }
        // A variation saved from the picked scene's tile holds its knobs.
        var other = page.DefaultScenes.Single(t => t.DisplayName == "Colorful tris");
        var scene = (DefaultSceneDescription)other.SceneDescription;
        await Pick(other);
        var own = await SaveVariation(scene);
        Assert.NotEmpty(own!);

        // Another scene picked, its Speed turned: the first scene's tile saves the same knobs again.
        var picked = page.DefaultScenes.Single(t => t.DisplayName == "Circles");
        await Pick(picked);
        await TurnSpeed(view, page, store);
        object? Speed() => page.SceneParameters.Single(k => k.Value!.Name.InitialValue == "Speed").Value!.Value;
        var turned = Speed();
        Assert.Equal(own, await SaveVariation(scene));

        // The scene picked before keeps its turned Speed.
        await Pick(picked);
        Assert.Equal(turned, Speed());
        shown!.Close();
    }
}
