/*
 * Builds, in code rather than XAML, the row controls for the oscillation library list: a badge
 * with a wave icon, a flat list item showing the entry's name, and an apply button. Unprefixed
 * binding paths such as IsSelected, Value.Name and Name read the row's own data context. Paths
 * starting with DataContext are resolved through OwnerWindow to reach the window's commands and
 * localized strings. Both builders are static and return a new control tree on each call, so no
 * two rows share instances.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Projektanker.Icons.Avalonia;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR;

/// <summary>
/// Represents the main window of the RALBENOR Avalonia application.
/// </summary>
public partial class MainWindow : Window
{
    #region Шаблоны библиотеки осцилляций

    private static Control BuildOscillatorLibraryItem()
    {
        var learnIcon = new Icon
        {
            Width = 10,
            Height = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 10,
            Value = "fa-solid fa-wave-square"
        };
        // The brush comes from a resource observable instead of a fixed value, so the icon follows
        // later changes to that resource.
        learnIcon.Bind(TemplatedControl.ForegroundProperty, learnIcon.GetResourceObservable("Mode.Oscillator.Brush"));

        var learnBadge = new Border
        {
            Width = 22,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(4),
            Child = learnIcon
        };
        // The badge background is bound the same way, to its own resource key.
        learnBadge.Bind(Border.BackgroundProperty, learnBadge.GetResourceObservable("Surface.OscillatorLearn.Brush"));
        Grid.SetColumn(learnBadge, 0);

        // Dragging and MIDI learn are switched off, so the item only selects and offers deletion.
        var item = new RalbenorListItem
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            IsDraggable = false,
            IsMidiLearnEnabled = false
        };
        item.Classes.Add("flat");
        Grid.SetColumn(item, 2);
        // The delete command is resolved against OwnerWindow, not the row's data, so every row
        // calls the same library command, which acts on the selected entry.
        item.Bind(RalbenorListItem.DeleteCommandProperty,
            new Binding("DataContext.OscillationLibrary.DeleteSelectedOscillationCommand") { RelativeSource = OwnerWindow });
        item.Bind(RalbenorListItem.DeleteTextProperty,
            new Binding("DataContext.LocalizationStrings[Delete]") { RelativeSource = OwnerWindow, Mode = BindingMode.OneWay });
        // Selection state and label come from the row's own data item.
        item.Bind(RalbenorListItem.IsSelectedProperty, new Binding("IsSelected"));
        item.Bind(RalbenorListItem.TextProperty, new Binding("Value.Name"));

        var applyButton = new RalbenorButton
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(applyButton, "Oscillators.Library.Apply");
        Grid.SetColumn(applyButton, 3);
        applyButton.Classes.Add("xs");
        applyButton.Classes.Add("active");
        // The apply command is likewise shared through OwnerWindow, so each row's button reaches
        // the same library command.
        applyButton.Bind(RalbenorButton.CommandProperty,
            new Binding("DataContext.OscillationLibrary.ApplySelectedOscillationCommand") { RelativeSource = OwnerWindow, Mode = BindingMode.OneWay });
        // Visibility uses the same IsSelected value as the item, so only the selected row shows
        // its apply button.
        applyButton.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        applyButton.Bind(RalbenorButton.TextProperty,
            new Binding("DataContext.Localization.Strings[Apply]") { RelativeSource = OwnerWindow, Mode = BindingMode.OneWay });
        applyButton.Bind(ToolTip.TipProperty,
            new Binding("DataContext.Localization.Strings[ApplySelectedOscillationInTheLibrary]") { RelativeSource = OwnerWindow, Mode = BindingMode.OneWay });

        // Column 0 holds the 22-wide badge, column 1 is an empty 8-wide gap, the item takes the
        // remaining star width and the button sizes to its content. For example, a 300-wide row
        // minus 12 of margin leaves 288, and with a 60-wide button the item gets 288 − 22 − 8 − 60
        // = 198.
        var grid = new Grid
        {
            Margin = new Thickness(6, 0, 6, 0),
            ColumnDefinitions = new ColumnDefinitions("22,8,*,Auto")
        };
        grid.Children.Add(learnBadge);
        grid.Children.Add(item);
        grid.Children.Add(applyButton);

        var row = new Border
        {
            MinHeight = 40,
            Child = grid
        };
        // The oscRow class lets styles target the whole row.
        row.Classes.Add("oscRow");

        return row;
    }

    /// <summary>
    /// Returns just a text block bound to the data context's Name, with no badge or buttons.
    /// </summary>
    private static Control BuildNameItem()
    {
        var text = new TextBlock
        {
            FontSize = 12
        };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));

        return text;
    }

    #endregion
}
