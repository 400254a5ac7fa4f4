/*
 * Builds the scene tiles for the page's scene picker, one shape for a grid and one for a list,
 * plus the vertical panel that holds the list items. Both tile factories create a
 * SceneSelectionItem, set its layout mode and pass it through BindSceneSelectionItem, so grid and
 * list tiles get the same bindings; only the height and IsListView differ.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Threading;
using RALBENOR.Pages.Controls.LedMapping;
using RALBENOR.ViewModels;
using Avalonia.ReactiveUI;
using System.Text.Json;

namespace RALBENOR.Pages;

public partial class LedMappingPage : ReactiveUserControl<LedMappingPageViewModel>
{
    /// <summary>
    /// Grid tiles get a fixed height of 88; list tiles leave their height to their content.
    /// </summary>
    private static Control CreateSceneGridTile()
    {
        var item = new SceneSelectionItem();
        item.Height = 88d;
        item.IsListView = false;
        BindSceneSelectionItem(item);
        return item;
    }

    private static Control CreateSceneListItemsPanel()
    {
        var panel = new StackPanel();
        // Template priority is below local values, so a value set directly on the panel still wins
        // over these defaults.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    }

    private static Control CreateSceneListTile()
    {
        var item = new SceneSelectionItem();
        item.IsListView = true;
        BindSceneSelectionItem(item);
        return item;
    }

    private static void BindSceneSelectionItem(SceneSelectionItem item)
    {
        // Every tile gets the same automation id; the automation name bound to DisplayName is what
        // tells tiles apart.
        AutomationProperties.SetAutomationId(item, "Led.Scene.Tile");
        item.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));
        // The rename paths start with DataContext and go through UserControlBinding, so they
        // resolve against that source rather than the tile's own scene item; the plain Binding
        // paths read from the item's data context.
        item.Bind(SceneSelectionItem.CancelRenameCommandProperty, UserControlBinding("DataContext.CancelRenameCommand"));
        item.Bind(SceneSelectionItem.CaptureThumbnailCommandProperty, new Binding("CaptureThumbnailCommand"));
        item.Bind(SceneSelectionItem.CommitRenameCommandProperty, UserControlBinding("DataContext.CommitRenameCommand"));
        // The item's DeleteCommand and RenameCommand feed the control's properties whose names
        // mention variations.
        item.Bind(SceneSelectionItem.DeleteVariationCommandProperty, new Binding("DeleteCommand"));
        item.Bind(SceneSelectionItem.DisplayNameProperty, new Binding("DisplayName"));
        // TwoWay, so text typed into the tile flows back to EditingName.
        item.Bind(SceneSelectionItem.EditingNameProperty, UserControlBinding("DataContext.EditingName", BindingMode.TwoWay));
        item.Bind(SceneSelectionItem.IsEditingProperty, new Binding("IsEditing"));
        item.Bind(SceneSelectionItem.IsFileMissingProperty, new Binding("IsFileMissing"));
        item.Bind(SceneSelectionItem.IsSelectedProperty, new Binding("IsSelected"));
        item.Bind(SceneSelectionItem.IsVariationProperty, new Binding("IsVariation"));
        item.Bind(SceneSelectionItem.RelinkVideoCommandProperty, new Binding("RelinkVideoCommand"));
        item.Bind(SceneSelectionItem.RenameVariationCommandProperty, new Binding("RenameCommand"));
        item.Bind(SceneSelectionItem.RestoreDefaultThumbnailCommandProperty, new Binding("RestoreDefaultThumbnailCommand"));
        item.Bind(SceneSelectionItem.SaveAsVariationCommandProperty, new Binding("SaveAsVariationCommand"));
        item.Bind(SceneSelectionItem.SelectCommandProperty, new Binding("SelectCommand"));
        item.Bind(SceneSelectionItem.ThumbnailBrushProperty, new Binding("ThumbnailBrush"));
    }
}
