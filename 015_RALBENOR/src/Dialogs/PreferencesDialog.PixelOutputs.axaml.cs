/*
 * Builds the device-settings panel of the preferences dialog in code instead of markup. It holds
 * an IP address editor, a grid of protocol and color-order combo boxes for two outputs, get and
 * set buttons, a status message and a busy ring. Each piece is wired through binding paths
 * resolved against the data context and through resource observables, so theme fonts and brushes
 * follow resource changes. Small static helpers create labels, combo boxes and buttons and place
 * controls into grid cells. BuildDeviceSettingsContent composes them and returns the root
 * StackPanel.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaProgressRing;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Pages;
using RALBENOR.Utils;

namespace RALBENOR.Dialogs;

public partial class PreferencesDialog : Window, IAvaloniaDialogWindowSizeWorkaround
{
    /// <summary>
    /// Getter-only and initialized once, so the dialog keeps the same view-model instance for its
    /// whole lifetime.
    /// </summary>
    public PreferencesViewModel Parameters { get; } = new(new PixelParametersSet());

    private Control BuildDeviceSettingsContent()
    {
        var root = new StackPanel { Spacing = 8 };

        var frame = new Border
        {
            Padding = new Thickness(12),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4)
        };
        // The border brush comes from a resource observable rather than a fixed value, so it
        // tracks theme resource changes.
        BindResource(frame, Border.BorderBrushProperty, "Surface.Primary.Brush");
        root.Children.Add(frame);

        var settings = new StackPanel { Spacing = 8 };
        frame.Child = settings;

        var ipGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var ipLabel = CreateSecondaryLabel("LocalizationStrings[IpAddress]");
        ipLabel.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(ipLabel, 0);
        ipGrid.Children.Add(ipLabel);

        var ipAddress = new Ipv4AddressControl
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(ipAddress, 1);
        // The address control gets Parameters.IpAddress as its own DataContext rather than a value
        // property, so its internal bindings resolve relative to that object.
        ipAddress.Bind(StyledElement.DataContextProperty, new Binding("Parameters.IpAddress"));
        BindResource(ipAddress, TemplatedControl.ForegroundProperty, "Text.Secondary.Brush");
        ipGrid.Children.Add(ipAddress);
        settings.Children.Add(ipGrid);

        var heading = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White
        };
        BindResource(heading, TextBlock.FontFamilyProperty, "UiFont");
        heading.Bind(TextBlock.TextProperty, new Binding("LocalizationStrings[OutputSettings]"));
        settings.Children.Add(heading);

        // Three by three layout: row 0 holds the column headers, and rows 1 and 2 hold output 1
        // and output 2.
        var outputsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        };
        // AddToGrid takes the row first and then the column, so these three headers fill row 0
        // across columns 0 to 2.
        AddToGrid(outputsGrid, CreateSecondaryLabel("LocalizationStrings[Outputs]"), 0, 0);
        AddToGrid(outputsGrid, CreateSecondaryLabel("LocalizationStrings[PixelProtocol]"), 0, 1);
        AddToGrid(outputsGrid, CreateSecondaryLabel("LocalizationStrings[ColorOrder]"), 0, 2);

        var output1Label = CreateSecondaryLabel("LocalizationStrings[Output1]");
        output1Label.VerticalAlignment = VerticalAlignment.Center;
        AddToGrid(outputsGrid, output1Label, 1, 0);
        // Both outputs share the same item lists but bind separate selected-item paths, so each
        // port's protocol and order are chosen independently; every call builds a fresh item
        // template.
        AddToGrid(outputsGrid, CreateOutputComboBox("Device.PixelProtocol1", "Parameters.PixelProtocols",
            "Parameters.PixelProtocolForPort1", CreatePixelProtocolItemTemplate()), 1, 1);
        AddToGrid(outputsGrid, CreateOutputComboBox("Device.PixelOrder1", "Parameters.PixelOrderings",
            "Parameters.PixelOrderForPort1", CreatePixelOrderItemTemplate()), 1, 2);

        var output2Label = CreateSecondaryLabel("LocalizationStrings[Output2]");
        output2Label.VerticalAlignment = VerticalAlignment.Center;
        AddToGrid(outputsGrid, output2Label, 2, 0);
        AddToGrid(outputsGrid, CreateOutputComboBox("Device.PixelProtocol2", "Parameters.PixelProtocols",
            "Parameters.PixelProtocolForPort2", CreatePixelProtocolItemTemplate()), 2, 1);
        AddToGrid(outputsGrid, CreateOutputComboBox("Device.PixelOrder2", "Parameters.PixelOrderings",
            "Parameters.PixelOrderForPort2", CreatePixelOrderItemTemplate()), 2, 2);
        settings.Children.Add(outputsGrid);

        var buttons = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        // The get button is bound to the command named WaitAndGetParametersCommand, while the set
        // button uses SetParametersCommand.
        buttons.Children.Add(CreateSmallButton("Device.GetParameters", "WaitAndGetParametersCommand",
            "LocalizationStrings[GetParameters]"));
        buttons.Children.Add(CreateSmallButton("Device.SetParameters", "SetParametersCommand",
            "LocalizationStrings[SetParameters]"));
        root.Children.Add(buttons);

        var message = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 12
        };
        BindResource(message, TextBlock.FontFamilyProperty, "UiFont");
        BindResource(message, TextBlock.ForegroundProperty, "Accent.Primary.Brush");
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        root.Children.Add(message);

        var busyRing = new ProgressRing
        {
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        BindResource(busyRing, TemplatedControl.ForegroundProperty, "Accent.Primary.Brush");
        // The ring animates only while IsBusy is true, giving feedback while a device command
        // runs.
        busyRing.Bind(ProgressRing.IsActiveProperty, new Binding("IsBusy"));
        root.Children.Add(busyRing);

        return root;
    }

    /// <summary>
    /// Produces a 12-point label in UiFont with the secondary text brush, whose text comes from the
    /// given binding path, such as a localization indexer.
    /// </summary>
    private static TextBlock CreateSecondaryLabel(string textPath)
    {
        var label = new TextBlock { FontSize = 12 };
        BindResource(label, TextBlock.FontFamilyProperty, "UiFont");
        BindResource(label, TextBlock.ForegroundProperty, "Text.Secondary.Brush");
        label.Bind(TextBlock.TextProperty, new Binding(textPath));
        return label;
    }

    private static ComboBox CreateOutputComboBox(string automationId, string itemsPath, string selectedPath,
        IDataTemplate itemTemplate)
    {
        var comboBox = new ComboBox
        {
            Width = 120,
            Height = 28,
            BorderThickness = new Thickness(1)
        };
        AutomationProperties.SetAutomationId(comboBox, automationId);
        BindResource(comboBox, TemplatedControl.BorderBrushProperty, "Surface.Primary.Brush");
        // OneTime reads the item collection once when the binding first resolves, so later
        // assigning a different collection object to that property is not reflected.
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath) { Mode = BindingMode.OneTime });
        // TwoWay writes the user's choice back to the per-port property, and updates from the
        // model move the selection.
        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
        comboBox.ItemTemplate = itemTemplate;
        return comboBox;
    }

    private static RalbenorButton CreateSmallButton(string automationId, string commandPath, string textPath)
    {
        var button = new RalbenorButton();
        AutomationProperties.SetAutomationId(button, automationId);
        // Adds the sm style class so that any styles selecting on that class apply to this button.
        button.Classes.Add("sm");
        button.Bind(RalbenorButton.CommandProperty, new Binding(commandPath));
        button.Bind(RalbenorButton.TextProperty, new Binding(textPath));
        return button;
    }

    /// <summary>
    /// Sets the attached Row and Column values before adding the control, so it is placed in its
    /// target cell when it joins the grid.
    /// </summary>
    private static void AddToGrid(Grid grid, Control control, int row, int column)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
    {
        // GetResourceObservable resolves the key through the control's resource scope and pushes a
        // new value whenever that lookup changes, for example on attachment or a theme switch;
        // binding it keeps the property in sync.
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }
}
