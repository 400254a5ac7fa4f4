/*
 * Builds the preferences dialog's sub-device UI in code: each static factory returns a new control
 * whose content comes from bindings resolved against whatever DataContext it later receives.
 * Binding paths such as Translation, DisplayName, Address, ConfigureCommand and Panel must exist
 * on that context. Theme values come through dynamic resources, so they follow changes to the
 * resource dictionaries.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Utils;
using RALBENOR.Views.Firmware;

namespace RALBENOR.Dialogs;

public partial class PreferencesDialog : Window, IAvaloniaDialogWindowSizeWorkaround
{
    private static Control CreateTranslationItemText()
    {
        // Each call builds a new TextBlock, because an Avalonia control can have only one parent
        // at a time.
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Translation"));
        return textBlock;
    }

    private static Control CreateTranslationSelectionText()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Translation"));
        return textBlock;
    }

    private static Control CreateSpacedPanel()
    {
        var panel = new StackPanel();
        // Template priority means a local value set on the panel later still wins over this
        // 8-pixel spacing.
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    }

    private static Control CreateSubDeviceEntry()
    {
        var border = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
        };
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Surface.Primary.Brush"));
        border.BorderThickness = new Thickness(1, 1, 1, 1);
        border.CornerRadius = new CornerRadius(4, 4, 4, 4);

        // The info column takes the remaining width; column 1 holds no child, so as Auto it
        // collapses to zero width and the button in column 2 sits at the right edge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
        };
        border.Child = grid;

        var infoPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(infoPanel, 0);
        grid.Children.Add(infoPanel);

        var nameText = new TextBlock();
        nameText.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
        nameText.FontSize = 13;
        nameText.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        infoPanel.Children.Add(nameText);

        var addressText = new TextBlock();
        addressText.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
        addressText.FontSize = 11;
        addressText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
        addressText.Bind(TextBlock.TextProperty, new Binding("Address"));
        infoPanel.Children.Add(addressText);

        var configureButton = new RalbenorButton();
        // A fixed automation id lets UI automation find this button in every entry.
        AutomationProperties.SetAutomationId(configureButton, "Device.SubDevice.Configure");
        Grid.SetColumn(configureButton, 2);
        configureButton.Classes.Add("sm");
        configureButton.Bind(RalbenorButton.CommandProperty, new Binding("ConfigureCommand"));
        configureButton.Icon = "fa-solid fa-gear";
        grid.Children.Add(configureButton);

        return border;
    }

    private static Control CreateFirmwarePanel()
    {
        var firmwarePanel = new FirmwarePanelView();
        // Rebinding DataContext to the outer object's Panel makes the firmware view's own bindings
        // resolve against that object instead of the inherited context.
        firmwarePanel.Bind(DataContextProperty, new Binding("Panel"));
        return firmwarePanel;
    }
}
