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
