/*
 * Builds, in code, the visual template for one oscillator list row and the vertical virtualizing
 * panel that hosts such rows. Each row binds to its own item for run state, selection and name.
 * The remove button and its tooltip reach past the row to the window's data context for the
 * command and the localized text. CreateOscillatorRow calls CreateRunStateIcon twice, once per run
 * state, so the badge swaps icons through bindings alone.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using Projektanker.Icons.Avalonia;

namespace RALBENOR;

public partial class MainWindow : Window
{
    private static Control CreateOscillatorRow()
    {
        var row = new Border
        {
            MinHeight = 40d
        };
        row.Classes.Add("oscRow");
        // Adds the "playing" style class while the item's IsRunning is true, so styles can mark
        // running rows.
        row.BindClass("playing", new Binding("IsRunning"), null);

        // Columns are 22 wide for the badge, an 8-wide gap that stays empty, the name filling the
        // rest, and the remove button sized to its content.
        var grid = new Grid
        {
            Margin = new Thickness(6d, 0d, 6d, 0d),
            ColumnDefinitions = new ColumnDefinitions("22,8,*,Auto")
        };
        row.Child = grid;

        var badge = new Border
        {
            Width = 22d,
            Height = 22d,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(4d, 4d, 4d, 4d)
        };
        grid.Children.Add(badge);
        Grid.SetColumn(badge, 0);
        // A resource observable re-applies the brush whenever the resource value changes.
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("Surface.OscillatorLearn.Brush"));

        var badgeIcons = new Panel();
        badge.Child = badgeIcons;
        // The two icons use opposite visibility paths, so one of them shows for either IsRunning
        // value.
        badgeIcons.Children.Add(CreateRunStateIcon("fa-solid fa-wave-square", "!IsRunning"));
        badgeIcons.Children.Add(CreateRunStateIcon("fa-solid fa-play", "IsRunning"));

        var nameItem = new RalbenorListItem
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            IsDraggable = false,
            IsMidiLearnEnabled = false,
            ShowContextMenu = false
        };
        grid.Children.Add(nameItem);
        Grid.SetColumn(nameItem, 2);
        nameItem.Classes.Add("flat");
        nameItem.Bind(RalbenorListItem.IsSelectedProperty, new Binding("IsSelected"));
        nameItem.Bind(RalbenorListItem.TextProperty, new Binding("Name"));

        var removeButton = new RalbenorButton
        {
            Width = 24d,
            Height = 24d,
            Padding = new Thickness(0d, 0d, 0d, 0d),
            VerticalAlignment = VerticalAlignment.Center,
            Style = RalbenorButtonStyle.Ghost,
            Icon = "fa-solid fa-trash",
            IconSize = 12d
        };
        grid.Children.Add(removeButton);
        AutomationProperties.SetAutomationId(removeButton, "Oscillators.Remove");
        Grid.SetColumn(removeButton, 3);
        removeButton.Classes.Add("xs");
        removeButton.Classes.Add("rowRemove");
        // The command sits on the window's data context, not on the row item, so the binding
        // climbs to the owning window. The empty binding below passes the row's own item as the
        // parameter, which tells the command which oscillation to remove.
        removeButton.Bind(RalbenorButton.CommandProperty, new Binding("DataContext.RemoveOscillationsCommand") { RelativeSource = OwnerWindow });
        removeButton.Bind(RalbenorButton.CommandParameterProperty, new Binding());
        removeButton.Bind(ToolTip.TipProperty, new Binding("DataContext.LocalizationStrings[RemoveThisOscillation]")
        {
            RelativeSource = OwnerWindow,
            Mode = BindingMode.OneWay
        });

        return row;
    }

    private static Icon CreateRunStateIcon(string value, string visibilityPath)
    {
        var icon = new Icon
        {
            Width = 10d,
            Height = 10d,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 10d
        };
        icon.Bind(Projektanker.Icons.Avalonia.Icon.ForegroundProperty, icon.GetResourceObservable("Mode.Oscillator.Brush"));
        icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        icon.Value = value;
        return icon;
    }

    private static Panel CreateOscillatorItemsPanel()
    {
        var panel = new VirtualizingStackPanel();
        // Template priority ranks below a local value, so a value set directly on the panel still
        // overrides this orientation.
        panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
        return panel;
    }
}
