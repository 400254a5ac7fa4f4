/*
 * Builds the device section of the preferences dialog in code: a two-row grid of captions and
 * values, a web configuration button, a factory reset button with its description, a status
 * message and a busy ring. Every shown value and command is bound to whatever DataContext the
 * returned panel inherits, so that object must expose paths such as FirmwareVersion, Mac,
 * WebConfigurable, Message, IsBusy and the two commands. Fonts and brushes are dynamic resources,
 * so they follow resource changes. The two helpers put caption and value in columns 0 and 1 of the
 * same row.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AvaloniaProgressRing;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Utils;

namespace RALBENOR.Dialogs;

public partial class PreferencesDialog : Window, IAvaloniaDialogWindowSizeWorkaround
{
    public PreferencesDialog()
    {
        InitializeComponent();

        this.FixMaximizedMinimizedRestoreSizeIssue();

        // The title is set once on Loaded, so it takes the LocalizationStrings value from that
        // moment and does not follow later changes.
        Loaded += (_, _) =>
        {
            Title = LocalizationStrings["Preferences"];
        };
    }

    /// <summary>
    /// No DataContext is set here. Every binding resolves only after the caller places the panel
    /// under a control whose context holds the bound members.
    /// </summary>
    private static Control CreateDeviceSection()
    {
        var panel = new StackPanel { Spacing = 8 };

        var infoGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        // Indexer paths like this read the caption text from the context's LocalizationStrings
        // with the bracketed key. Captions and values share row indexes 0 and 1 to line up.
        infoGrid.Children.Add(CreateInfoCaption("LocalizationStrings[FirmwareVersionTextBlock]", 0));
        infoGrid.Children.Add(CreateInfoValue("FirmwareVersion", 0));
        infoGrid.Children.Add(CreateInfoCaption("LocalizationStrings[MacAddressTextBlock]", 1));
        infoGrid.Children.Add(CreateInfoValue("Mac", 1));
        panel.Children.Add(infoGrid);

        var webConfigurationButton = new RalbenorButton
        {
            Margin = new Thickness(0, 8, 0, 0),
            Icon = "fa-solid fa-gear"
        };
        AutomationProperties.SetAutomationId(webConfigurationButton, "Device.WebConfiguration");
        webConfigurationButton.Classes.Add("sm");
        webConfigurationButton.Bind(RalbenorButton.CommandProperty, new Binding("OpenWebConfigurationCommand"));
        // The button is hidden when WebConfigurable is false, and its command is still bound.
        webConfigurationButton.Bind(Visual.IsVisibleProperty, new Binding("WebConfigurable"));
        webConfigurationButton.Bind(RalbenorButton.TextProperty, new Binding("LocalizationStrings[ConfigureWithWebBrowser]"));
        panel.Children.Add(webConfigurationButton);

        var factoryResetButton = new RalbenorButton
        {
            Icon = "fa-solid fa-arrow-rotate-right"
        };
        AutomationProperties.SetAutomationId(factoryResetButton, "Device.FactoryReset");
        factoryResetButton.Classes.Add("sm");
        // The "sm" and "danger" classes set the look through styles. No confirmation is added
        // here, so the bound command runs on click.
        factoryResetButton.Classes.Add("danger");
        factoryResetButton.Bind(RalbenorButton.CommandProperty, new Binding("SendFactoryResetRequestCommand"));
        factoryResetButton.Bind(RalbenorButton.TextProperty, new Binding("LocalizationStrings[SendEspFactorResetRequest]"));
        panel.Children.Add(factoryResetButton);

        var resetDescription = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        resetDescription.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
        resetDescription.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
        resetDescription.Bind(TextBlock.TextProperty, new Binding("LocalizationStrings[EspFactoryResetDescription]"));
        panel.Children.Add(resetDescription);

        var message = new TextBlock { FontSize = 12 };
        message.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
        message.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Accent.Primary.Brush"));
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        panel.Children.Add(message);

        var busyRing = new ProgressRing
        {
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        busyRing.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Accent.Primary.Brush"));
        // The ring spins only while IsBusy is true. Its colour matches the message above.
        busyRing.Bind(ProgressRing.IsActiveProperty, new Binding("IsBusy"));
        panel.Children.Add(busyRing);

        return panel;
    }

    private static TextBlock CreateInfoCaption(string textPath, int row)
    {
        var caption = new TextBlock { FontSize = 12 };
        // The top margin is added from the second row onward. Row 0 gets no space above the grid,
        // and row 1 sits 6 units below it.
        if (row > 0)
        {
            caption.Margin = new Thickness(0, 6, 0, 0);
        }
        Grid.SetRow(caption, row);
        Grid.SetColumn(caption, 0);
        caption.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
        caption.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
        caption.Bind(TextBlock.TextProperty, new Binding(textPath));
        return caption;
    }

    private static TextBlock CreateInfoValue(string textPath, int row)
    {
        // Unlike the caption, the value uses a fixed white brush, not a dynamic resource, so it
        // does not change with the theme.
        var value = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = new ImmutableSolidColorBrush(Colors.White)
        };
        if (row > 0)
        {
            value.Margin = new Thickness(0, 6, 0, 0);
        }
        Grid.SetRow(value, row);
        // Column 1 plus right alignment puts the value against the grid's right edge, next to its
        // caption in column 0.
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
        value.Bind(TextBlock.TextProperty, new Binding(textPath));
        return value;
    }
}
