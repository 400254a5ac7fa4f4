/*
 * Builds the scene tiles for the LED mapping page in code: a grid tile, a list tile and the
 * vertical panel that stacks list tiles. Each tile is a SceneSelectionItem whose properties are
 * bound by path to its DataContext. That lets the scene object supply the tile's name, thumbnail,
 * selection state and commands. The grid and list builders differ only in the fixed 88 height and
 * the IsListView flag.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.ReactiveUI;
using RALBENOR.Pages.Controls.LedMapping;

namespace RALBENOR.Pages;

public partial class LedMappingPage : ReactiveUserControl<RALBENOR.ViewModels.LedMappingPageViewModel>
{
    private partial class PageTemplates
    {
        public static object BuildSceneGridTile(IServiceProvider serviceProvider)
        {
            var item = new SceneSelectionItem();
            // Both tile kinds share this id, so automation finds tiles by it and tells them apart
            // by the Name bound next, which follows DisplayName.
            AutomationProperties.SetAutomationId(item, "Led.Scene.Tile");
            item.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));
            item.Height = 88;
            item.Bind(SceneSelectionItem.CaptureThumbnailCommandProperty, new Binding("CaptureThumbnailCommand"));
            // The scene's DeleteCommand feeds the control's DeleteVariationCommand slot, even
            // though IsVariation is false here.
            item.Bind(SceneSelectionItem.DeleteVariationCommandProperty, new Binding("DeleteCommand"));
            item.Bind(SceneSelectionItem.DisplayNameProperty, new Binding("DisplayName"));
            // Edit mode, list layout and variation mode are set as fixed values rather than bound,
            // so they do not follow the scene object.
            item.IsEditing = false;
            item.Bind(SceneSelectionItem.IsFileMissingProperty, new Binding("IsFileMissing"));
            item.IsListView = false;
            item.Bind(SceneSelectionItem.IsSelectedProperty, new Binding("IsSelected"));
            item.IsVariation = false;
            item.Bind(SceneSelectionItem.RelinkVideoCommandProperty, new Binding("RelinkVideoCommand"));
            item.Bind(SceneSelectionItem.SelectCommandProperty, new Binding("SelectCommand"));
            item.Bind(SceneSelectionItem.ThumbnailBrushProperty, new Binding("ThumbnailBrush"));
            return item;
        }

        public static object BuildSceneListItemsPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // At Template priority, a local value set on the panel later replaces these defaults.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return panel;
        }

        public static object BuildSceneListTile(IServiceProvider serviceProvider)
        {
            var item = new SceneSelectionItem();
            AutomationProperties.SetAutomationId(item, "Led.Scene.Tile");
            item.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));
            item.Bind(SceneSelectionItem.CaptureThumbnailCommandProperty, new Binding("CaptureThumbnailCommand"));
            item.Bind(SceneSelectionItem.DeleteVariationCommandProperty, new Binding("DeleteCommand"));
            item.Bind(SceneSelectionItem.DisplayNameProperty, new Binding("DisplayName"));
            item.IsEditing = false;
            item.Bind(SceneSelectionItem.IsFileMissingProperty, new Binding("IsFileMissing"));
            // Unlike the grid tile, no fixed Height is set here, so the list tile's height is left
            // to layout.
            item.IsListView = true;
            item.Bind(SceneSelectionItem.IsSelectedProperty, new Binding("IsSelected"));
            item.IsVariation = false;
            item.Bind(SceneSelectionItem.RelinkVideoCommandProperty, new Binding("RelinkVideoCommand"));
            item.Bind(SceneSelectionItem.SelectCommandProperty, new Binding("SelectCommand"));
            item.Bind(SceneSelectionItem.ThumbnailBrushProperty, new Binding("ThumbnailBrush"));
            return item;
        }
    }
}
