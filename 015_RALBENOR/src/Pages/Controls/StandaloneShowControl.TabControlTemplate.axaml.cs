/*
 * Builds, in code, a TabControl template that stacks the tab strip above the selected tab's
 * content inside a DockPanel. The strip sits in a bordered, left-aligned box coloured from theme
 * resources. The two PART_ presenters are registered in the template scope so the TabControl can
 * find them by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using RALBENOR.Platform;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia.Threading;
using RALBENOR.Data;
using RALBENOR.Fixtures;
using RALBENOR.Fixtures.DBNew;
using RALBENOR.GDTF;
using RALBENOR.Midi;
using RALBENOR.Rendering;
using Avalonia.Controls.Notifications;
using RALBENOR.Utils;
using LiteDB;
using WindowNotificationManager = Avalonia.Controls.Notifications.WindowNotificationManager;
using NotificationType = Avalonia.Controls.Notifications.NotificationType;

namespace RALBENOR.Pages.Controls;

public partial class StandaloneShowControl : UserControl
{
    public static readonly FuncControlTemplate<TabControl> TabControlTemplate = new((tabControl, scope) =>
    {
        var dockPanel = new DockPanel();

        var tabStripBorder = new Border
        {
            Margin = new Thickness(0, 0, 0, 13),
            Padding = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Left,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5)
        };
        DockPanel.SetDock(tabStripBorder, Dock.Top);
        // Resource observables update these brushes whenever the named theme resources change,
        // such as on a theme switch.
        tabStripBorder.Bind(Border.BackgroundProperty, tabStripBorder.GetResourceObservable("Surface.Primary.Brush"));
        tabStripBorder.Bind(Border.BorderBrushProperty, tabStripBorder.GetResourceObservable("Surface.Light.Brush"));

        var itemsPresenter = new ItemsPresenter { Name = "PART_ItemsPresenter" };
        itemsPresenter.RegisterInNameScope(scope);
        // Forwarding ItemsPanel lets a panel set on the TabControl lay out the tab headers.
        itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
        tabStripBorder.Child = itemsPresenter;
        dockPanel.Children.Add(tabStripBorder);

        // Renaming or not registering either PART_ element leaves the TabControl without its
        // header or content host.
        var selectedContentHost = new ContentPresenter { Name = "PART_SelectedContentHost" };
        selectedContentHost.RegisterInNameScope(scope);
        selectedContentHost.Bind(ContentPresenter.ContentProperty, new TemplateBinding(TabControl.SelectedContentProperty));
        // Added last with no dock set, it fills the space below the strip because DockPanel's
        // LastChildFill defaults to true.
        dockPanel.Children.Add(selectedContentHost);

        return dockPanel;
    });

}
