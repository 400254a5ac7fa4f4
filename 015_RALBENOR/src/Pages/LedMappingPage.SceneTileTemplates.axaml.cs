/*
 * Builds the panel and item templates that show scenes either as a single row of tiles or as a
 * vertical list. Both item templates share one factory, which creates a scene item and binds it to
 * its data context by property name.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using RALBENOR.Pages.Controls;
using RALBENOR.Pages.Controls.LedMapping;
using RALBENOR.Services;
using RALBENOR.ViewModels;
using ReactiveUI;
using Avalonia.ReactiveUI;

namespace RALBENOR.Pages;

public partial class LedMappingPage : ReactiveUserControl<LedMappingPageViewModel>
{
    /// <summary>
    /// Setting Rows to 1 puts every tile in one row, with each tile getting an equal share of the
    /// width.
    /// </summary>
    private static FuncTemplate<Panel?> CreateSceneTilesPanelTemplate() =>
        new(() => new UniformGrid
        {
            Margin = new Thickness(0, 0, 0, 0),
            Rows = 1,
        });

    private static FuncDataTemplate<object> CreateSceneTileTemplate() =>
        new((_, _) => CreateSceneSelectionItem(isListView: false));

    private static FuncTemplate<Panel?> CreateSceneListPanelTemplate() =>
        new(() => new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 8,
        });

    private static FuncDataTemplate<object> CreateSceneListItemTemplate() =>
        new((_, _) => CreateSceneSelectionItem(isListView: true));

    private static SceneSelectionItem CreateSceneSelectionItem(bool isListView)
    {
        var item = new SceneSelectionItem();
        // Every item gets the same automation id, so items are told apart by the automation name
        // bound to DisplayName.
        AutomationProperties.SetAutomationId(item, "Led.Scene.Tile");
        item.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));
        // Only tiles get the fixed 88 height, and list rows keep their default height.
        if (!isListView)
        {
            item.Height = 88;
        }

        // The binding paths are strings, so a renamed property on the data context is not caught
        // at compile time.
        item.Bind(SceneSelectionItem.CaptureThumbnailCommandProperty, new Binding("CaptureThumbnailCommand"));
        item.Bind(SceneSelectionItem.DisplayNameProperty, new Binding("DisplayName"));
        // IsEditing and IsVariation are set here, not bound, so every templated item starts out
        // not editing and not a variation.
        item.IsEditing = false;
        item.IsListView = isListView;
        item.Bind(SceneSelectionItem.IsSelectedProperty, new Binding("IsSelected"));
        item.IsVariation = false;
        item.Bind(SceneSelectionItem.SaveAsVariationCommandProperty, new Binding("SaveAsVariationCommand"));
        item.Bind(SceneSelectionItem.SelectCommandProperty, new Binding("SelectCommand"));
        item.Bind(SceneSelectionItem.ThumbnailBrushProperty, new Binding("ThumbnailBrush"));
        return item;
    }
}
