using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Models;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Controls.LedMapping;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The LED-mapping page's view model as the main window's view model makes it, over the program's show.</summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class LedMappingPageTests
{
    private static async Task Settle(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task AddedCanvas_WithAChosenScene_LandsInTheShow_AndUndoTakesItBack()
    {
        Velopack.VelopackApp.Build().Run();
        ServiceProviderAccessor.Provider = ServiceRegistration.Build();
        var main = new MainWindowViewModel(App.ServiceProvider.GetRequiredService<ViewModelServices>(),
            new Dictionary<ToggleInstance, RalbenorToggle>(), new(), new());
        LateBoundServices.MainWindowViewModel = main;
        // The window's start steps: register with the show session host, open the first show.
        main.AttachInitialProgrammerState();
        EarlyStartup.InitializeUserFixtureShowService(App.ServiceProvider);
        main.ShowManager!.Select(main.ShowManager.Shows[0].Name);
        var store = App.ServiceProvider.GetRequiredService<IConfigurationStore>();
        var page = Assert.IsType<LedMappingPageViewModel>(main.LedMappingPageViewModel);
        await Settle(() => page.ActiveCanvas is not null);

        // The opened program's canvas is on the page once, and in the show once.
        var first = Assert.Single(store.Current.ActiveCanvases);
        Assert.Equal(first.Id, Assert.Single(page.Canvases).Id);
        Assert.Same(page.Canvases[0], page.ActiveCanvas);

        page.AddCanvasCommand.Execute(null);
        await Settle(() => store.Current.ActiveCanvases.Count == 2 && page.Canvases.Count == 2);
        var added = store.Current.ActiveCanvases[1];
        Assert.Equal(new[] { first.Id, added.Id }, page.Canvases.Select(c => c.Id));
        Assert.Equal(added.Id, page.ActiveCanvas!.Id);

        // A scene tile picked for the new canvas becomes its scene, in the show too.
        var tile = page.DefaultScenes[2];
        tile.SelectCommand.Execute(null);
        await Settle(() => store.Current.ActiveCanvases[1].SelectedContentName == tile.SceneDescription.Name);
        Assert.Same(tile.SceneDescription, page.SelectedScene);
        Assert.Same(tile.SceneDescription, ((CanvasViewModel)page.ActiveCanvas).SelectedScene);
        Assert.Equal(tile.SceneDescription.Name, store.Current.ActiveCanvases[1].SelectedContentName);

        page.UndoCommand.Execute(null);
        await Settle(() => store.Current.ActiveCanvases.Count == 1 && page.ActiveCanvas?.Id == first.Id);
        Assert.Equal(first.Id, Assert.Single(store.Current.ActiveCanvases).Id);
        Assert.Equal(first.Id, Assert.Single(page.Canvases).Id);
        Assert.Equal(first.Id, page.ActiveCanvas!.Id);
    }
}
