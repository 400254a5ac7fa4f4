/*
 * Builds the device section of the preferences dialog in code: a header with the device's display
 * name, serial number and address, a thin separator, and a tab control with settings, send,
 * firmware and standalone show pages. BuildDeviceContent creates the settings page through
 * BuildSettingsTabContent, which wraps the parameter rows made by BuildParametersGrid. Those rows
 * come from small static factories that all end in CreateLabel, BindTo and BindResource. Every
 * value reaches the controls through path bindings against the inherited DataContext, so a
 * misspelled path string is not caught at compile time. Device-facing inputs are disabled while
 * IsWorkingWithDevice is true, and the custom timing rows appear only while UseCustomProtocol is
 * true.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Pages;
using RALBENOR.Pages.Controls;
using RALBENOR.Utils;

namespace RALBENOR.Dialogs;

public partial class PreferencesDialog : Window, IAvaloniaDialogWindowSizeWorkaround
{
    /// <summary>
    /// Resource keys and binding paths used by several helpers; changing one of these strings
    /// changes every control built with it.
    /// </summary>
    private const string UiFontResource = "UiFont";
    private const string SecondaryTextBrush = "Text.Secondary.Brush";
    private const string TertiaryTextBrush = "Text.Tertiary.Brush";
    /// <summary>
    /// The leading "!" is Avalonia's binding negation, so a control bound to this path is enabled
    /// only while the view model is not working with the device.
    /// </summary>
    private const string WorkingWithDeviceDisabledPath = "!IsWorkingWithDevice";
    /// <summary>
    /// Shared by the custom-protocol checkbox (two-way) and by all four timing rows (visibility),
    /// so ticking the box shows those rows and clearing it hides them.
    /// </summary>
    private const string UseCustomProtocolPath = "ParametersViewModel.UseCustomProtocol";

    /// <summary>
    /// Returns a three-row grid: the header and the separator take their natural height, and the
    /// tab control gets all the remaining space.
    /// </summary>
    private Control BuildDeviceContent()
    {
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };

        var header = new Grid
        {
            Margin = new Thickness(0, 0, 0, 8),
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // A null brush key makes CreateLabel use plain white rather than a theme resource.
        var displayName = CreateLabel(16, null);
        Grid.SetColumn(displayName, 0);
        displayName.VerticalAlignment = VerticalAlignment.Center;
        BindTo(displayName, TextBlock.TextProperty, "Config.DisplayName");
        header.Children.Add(displayName);

        // Sits in the star column and aligns right, so the serial number and port info hug the
        // right edge while the name stays on the left.
        var deviceInfo = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        Grid.SetColumn(deviceInfo, 1);
        header.Children.Add(deviceInfo);

        deviceInfo.Children.Add(CreateLocalizedLabel(12, SecondaryTextBrush, "SerialNumberTextBlock"));

        var serialNumber = CreateLabel(12, null);
        BindTo(serialNumber, TextBlock.TextProperty, "Config.SerialNumber");
        deviceInfo.Children.Add(serialNumber);

        // A literal visual divider between the serial number and the port; unlike its neighbours
        // it is not localized.
        var divider = CreateLabel(12, SecondaryTextBrush);
        divider.Text = "|";
        deviceInfo.Children.Add(divider);

        deviceInfo.Children.Add(CreateLocalizedLabel(12, SecondaryTextBrush, "UsbPortTextBlock"));

        var address = CreateLabel(12, null);
        BindTo(address, TextBlock.TextProperty, "Config.Address");
        address.TextTrimming = TextTrimming.CharacterEllipsis;
        deviceInfo.Children.Add(address);

        var separator = new Border { Height = 1, Margin = new Thickness(0, 0, 0, 12) };
        Grid.SetRow(separator, 1);
        // Bound as a resource observable, so the separator's colour follows later changes to that
        // theme brush.
        BindResource(separator, Border.BackgroundProperty, "Surface.Primary.Brush");
        root.Children.Add(separator);

        var tabs = new TabControl();
        AutomationProperties.SetAutomationId(tabs, "Device.Tabs");
        Grid.SetRow(tabs, 2);
        tabs.Classes.Add("device-tabs");
        // Two-way, so the view model can switch tabs by setting SelectedTabIndex and also learns
        // which tab the user picked.
        BindTo(tabs, SelectingItemsControl.SelectedIndexProperty, "SelectedTabIndex", BindingMode.TwoWay);
        root.Children.Add(tabs);

        // The order of Items.Add fixes the tab indices that SelectedTabIndex refers to: 0
        // settings, 1 send, 2 firmware, 3 standalone show.
        tabs.Items.Add(CreateTab("Device.SettingsTab", "SettingsTab", BuildSettingsTabContent()));

        var sendControl = new PixieDriverSendControl();
        // Each tab control gets its own sub view model by binding DataContext to a property of the
        // dialog's data context, rather than inheriting the dialog's context unchanged.
        BindTo(sendControl, StyledElement.DataContextProperty, "SendViewModel");
        tabs.Items.Add(CreateTab("Device.SendTab", "SendTab", sendControl));

        var firmwareSelector = new FirmwareSelectorControl();
        BindTo(firmwareSelector, StyledElement.DataContextProperty, "FirmwareSelectorViewModel");
        // Horizontal scrolling is disabled, so the firmware selector is measured to the tab's
        // width and only scrolls vertically.
        var firmwareScroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
            Content = firmwareSelector
        };
        tabs.Items.Add(CreateTab("Device.FirmwareTab", "FirmwareTab", firmwareScroller));

        var standaloneShow = new StandaloneShowControl();
        BindTo(standaloneShow, StyledElement.DataContextProperty, "StandaloneShowViewModel");
        tabs.Items.Add(CreateTab("Device.StandaloneTab", "StandaloneTab", standaloneShow));

        return root;
    }

    /// <summary>
    /// Four rows: the scrolling parameter grid takes all leftover height, then the get/defaults
    /// buttons, the full-width set button and the status message.
    /// </summary>
    private Control BuildSettingsTabContent()
    {
        var content = new Grid { RowDefinitions = new RowDefinitions("*,Auto,Auto,Auto") };

        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
            Content = BuildParametersGrid()
        };
        Grid.SetRow(scroller, 0);
        content.Children.Add(scroller);

        // The columns "*,8,*" give two equal buttons with an empty 8-pixel gap column between
        // them.
        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,*"),
            Margin = new Thickness(0, 16, 0, 0)
        };
        Grid.SetRow(actions, 1);
        content.Children.Add(actions);

        var getParameters = CreateActionButton("Device.GetParameters", "GetParametersFromDeviceCommand", "GetParametersFromDeviceButton");
        Grid.SetColumn(getParameters, 0);
        actions.Children.Add(getParameters);

        var setDefaults = CreateActionButton("Device.SetDefaults", "SetAllParametersToDefaultCommand", "SetAllParametersToDefault");
        Grid.SetColumn(setDefaults, 2);
        actions.Children.Add(setDefaults);

        // Placed straight into the content grid's row 2, not into the actions grid, so it spans
        // the full width below the two smaller buttons.
        var setParameters = CreateActionButton("Device.SetParameters", "SetParametersToDeviceCommand", "SetParametersToDeviceButton");
        Grid.SetRow(setParameters, 2);
        setParameters.Margin = new Thickness(0, 8, 0, 12);
        setParameters.Classes.Add("block");
        setParameters.Classes.Add("fill");
        setParameters.Icon = "fa-solid fa-arrow-rotate-right";
        // The button's icon spins for as long as IsWorkingWithDevice is true.
        BindTo(setParameters, RalbenorButton.IsSpinningProperty, "IsWorkingWithDevice");
        content.Children.Add(setParameters);

        var message = CreateLabel(12, "Accent.Primary.Brush");
        Grid.SetRow(message, 3);
        message.HorizontalAlignment = HorizontalAlignment.Center;
        // Visible only when Message is neither null nor empty; otherwise the Auto row holds no
        // visible content and takes no height.
        message.Bind(Visual.IsVisibleProperty, new Binding("Message") { Converter = StringConverters.IsNotNullOrEmpty });
        BindTo(message, TextBlock.TextProperty, "Message");
        content.Children.Add(message);

        return content;
    }

    /// <summary>
    /// A label column and a right-hand input column over twelve Auto rows. Rows 0–3 and 5–11 are
    /// filled below; row 4 holds nothing, so its Auto height is zero.
    /// </summary>
    private Control BuildParametersGrid()
    {
        var grid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto")
        };

        // Top-aligned with a top margin because the right-hand cell can grow to two lines when the
        // LED patch size row is shown.
        var personalityLabel = CreateLocalizedLabel(12, SecondaryTextBrush, "DmxPersonality");
        Place(personalityLabel, 0, 0);
        personalityLabel.Margin = new Thickness(0, 8, 0, 0);
        personalityLabel.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(personalityLabel);

        // A nested two-row grid: the personality combo box on top, and the LED patch size row
        // beneath it that shows only when ShowLedPatchSize is true.
        var personalityPanel = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            RowSpacing = 6,
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        Place(personalityPanel, 0, 1);
        grid.Children.Add(personalityPanel);

        var personality = CreateDeviceComboBox("Device.Personality", 320, "BoardPersonalities", "ParametersViewModel.BoardPersonality", CreateBoardPersonalityTemplate());
        Grid.SetRow(personality, 0);
        personality.HorizontalAlignment = HorizontalAlignment.Right;
        personalityPanel.Children.Add(personality);

        var ledPatchSizePanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 6,
            Orientation = Orientation.Horizontal
        };
        Grid.SetRow(ledPatchSizePanel, 1);
        BindTo(ledPatchSizePanel, Visual.IsVisibleProperty, "ShowLedPatchSize");
        personalityPanel.Children.Add(ledPatchSizePanel);

        var oneDmxPixel = CreateLocalizedLabel(12, TertiaryTextBrush, "OneDmxPixel");
        oneDmxPixel.VerticalAlignment = VerticalAlignment.Center;
        ledPatchSizePanel.Children.Add(oneDmxPixel);

        var equalsText = CreateLocalizedLabel(12, SecondaryTextBrush, "EqualsText");
        equalsText.VerticalAlignment = VerticalAlignment.Center;
        ledPatchSizePanel.Children.Add(equalsText);

        // This combo box sits inside a horizontal StackPanel, so it needs no grid row or column of
        // its own.
        var ledPatchSize = CreateDeviceComboBox("Device.LedPatchSize", 141, "LedPatchSizes", "ParametersViewModel.LedPatchSize", CreateLedPatchSizeTemplate());
        ledPatchSize.HorizontalAlignment = HorizontalAlignment.Right;
        ledPatchSizePanel.Children.Add(ledPatchSize);

        // The description text comes from the view model's DmxStartAddressDescription, not from a
        // localization key, and is read one way only.
        var startAddressDescription = CreateLabel(11, TertiaryTextBrush);
        BindTo(startAddressDescription, TextBlock.TextProperty, "DmxStartAddressDescription", BindingMode.OneWay);
        grid.Children.Add(CreateDescribedLabel(1, "DmxStartAddressTextBlock", startAddressDescription));

        // Row 1, column 1, with four Auto columns. CreatePairLabel and CreatePairInput fill them
        // as label, input, label, input in columns 0 to 3.
        var startAddresses = CreateOutputPairGrid(1);
        startAddresses.Children.Add(CreatePairLabel(0, "Dmx1StartTextBlock"));
        // Both start-address inputs share the same DmxStartAddressMin and DmxStartAddressMax
        // limits.
        startAddresses.Children.Add(CreatePairInput("Device.Dmx1Start", 55, 1, "DmxStartAddressMax", "DmxStartAddressMin", "ParametersViewModel.Dmx1StartAddress"));
        startAddresses.Children.Add(CreatePairLabel(2, "Dmx2StartTextBlock"));
        startAddresses.Children.Add(CreatePairInput("Device.Dmx2Start", 55, 3, "DmxStartAddressMax", "DmxStartAddressMin", "ParametersViewModel.Dmx2StartAddress"));
        grid.Children.Add(startAddresses);

        var pixelCountLabel = CreateLocalizedLabel(12, SecondaryTextBrush, "DmxPixelCountTextBlock");
        Place(pixelCountLabel, 2, 0);
        pixelCountLabel.Margin = new Thickness(0, 8, 0, 0);
        pixelCountLabel.VerticalAlignment = VerticalAlignment.Center;
        // The label and the pair grid below bind to the same DmxPixelCountVisible flag, so the
        // whole row hides together.
        BindTo(pixelCountLabel, Visual.IsVisibleProperty, "DmxPixelCountVisible");
        grid.Children.Add(pixelCountLabel);

        var pixelCounts = CreateOutputPairGrid(2);
        BindTo(pixelCounts, Visual.IsVisibleProperty, "DmxPixelCountVisible");
        pixelCounts.Children.Add(CreatePairLabel(0, "D1TextBlock"));
        pixelCounts.Children.Add(CreatePairInput("Device.PixelCount1", 72, 1, "DmxPixelCountMax", "DmxPixelCountMin", "ParametersViewModel.DmxPixelCountForOutput1"));
        pixelCounts.Children.Add(CreatePairLabel(2, "D2TextBlock"));
        pixelCounts.Children.Add(CreatePairInput("Device.PixelCount2", 72, 3, "DmxPixelCountMax", "DmxPixelCountMin", "ParametersViewModel.DmxPixelCountForOutput2"));
        grid.Children.Add(pixelCounts);

        var protocolLabel = CreateLocalizedLabel(12, SecondaryTextBrush, "LedStripProtocolTextBlock");
        Place(protocolLabel, 3, 0);
        protocolLabel.Margin = new Thickness(0, 8, 0, 0);
        protocolLabel.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(protocolLabel);

        var protocolPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Orientation = Orientation.Horizontal
        };
        Place(protocolPanel, 3, 1);
        grid.Children.Add(protocolPanel);

        // The LED strip type list, like every combo box made by CreateDeviceComboBox, is disabled
        // while the device is busy.
        protocolPanel.Children.Add(CreateDeviceComboBox("Device.LedStripType", 124, "LedStripTypes", "ParametersViewModel.LedStripType", CreateLedStripTypeTemplate()));

        var customProtocol = new RalbenorCheckBox { BoxSize = 14, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(customProtocol, "Device.CustomProtocol");
        customProtocol.Classes.Add("filled");
        // Two-way, so ticking the box writes UseCustomProtocol back, which in turn shows or hides
        // the timing rows 5 to 8.
        BindTo(customProtocol, ToggleButton.IsCheckedProperty, UseCustomProtocolPath, BindingMode.TwoWay);
        // The checkbox and its "Custom" label both bind to CustomProtocolAvailable, so they appear
        // and disappear together.
        BindTo(customProtocol, Visual.IsVisibleProperty, "ParametersViewModel.CustomProtocolAvailable", BindingMode.OneWay);
        protocolPanel.Children.Add(customProtocol);

        var customLabel = CreateLabel(12, null);
        customLabel.VerticalAlignment = VerticalAlignment.Center;
        BindTo(customLabel, Visual.IsVisibleProperty, "ParametersViewModel.CustomProtocolAvailable", BindingMode.OneWay);
        // Bound by indexer path instead of through CreateLocalizedLabel because this label also
        // needs its own visibility binding and a white foreground.
        BindTo(customLabel, TextBlock.TextProperty, "LocalizationStrings[Custom]", BindingMode.OneWay);
        protocolPanel.Children.Add(customLabel);

        // Rows 5 to 8 hold the custom timing values in nanoseconds. Bit 0 and bit 1 high times
        // share the HighTimeNs limits, while the period and the reset time each have their own.
        grid.Children.Add(CreateTimingLabel(5, "Bit0HighTimeNs"));
        grid.Children.Add(CreateTimingInput("Device.Bit0HighTime", 5, "ParametersViewModel.HighTimeNsMax", "ParametersViewModel.HighTimeNsMin", "ParametersViewModel.Bit0HighTimeNs"));
        grid.Children.Add(CreateTimingLabel(6, "Bit1HighTimeNs"));
        grid.Children.Add(CreateTimingInput("Device.Bit1HighTime", 6, "ParametersViewModel.HighTimeNsMax", "ParametersViewModel.HighTimeNsMin", "ParametersViewModel.Bit1HighTimeNs"));
        grid.Children.Add(CreateTimingLabel(7, "CustomPeriodNs"));
        grid.Children.Add(CreateTimingInput("Device.Period", 7, "ParametersViewModel.CustomPeriodMax", "ParametersViewModel.CustomPeriodMin", "ParametersViewModel.CustomPeriodNs"));
        grid.Children.Add(CreateTimingLabel(8, "CustomResetNs"));
        grid.Children.Add(CreateTimingInput("Device.ResetTime", 8, "ParametersViewModel.CustomResetNsMax", "ParametersViewModel.CustomResetNsMin", "ParametersViewModel.CustomResetNs"));

        var runShowLabel = CreateLocalizedLabel(12, SecondaryTextBrush, "RunShowOnDmxLossTextBlock");
        Place(runShowLabel, 9, 0);
        runShowLabel.Margin = new Thickness(0, 8, 0, 0);
        runShowLabel.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(runShowLabel);
        // The show-on-DMX-loss and blackout options both draw their items from NoYesTypes but bind
        // the selection to different view model properties.
        grid.Children.Add(CreateOptionComboBox("Device.ShowOnDmxLoss", 9, "NoYesTypes", "ParametersViewModel.StartStoredShowOnLossOfDmx", CreateShowOnDmxLossTemplate()));

        grid.Children.Add(CreateDescribedLabel(10, "BlackoutOutputTextBlock", CreateLocalizedLabel(11, TertiaryTextBrush, "BlackoutOutputDescription")));
        grid.Children.Add(CreateOptionComboBox("Device.BlackoutOnDmxLoss", 10, "NoYesTypes", "ParametersViewModel.BlackoutAllLedStripsOnLossOfDmx", CreateBlackoutOnDmxLossTemplate()));

        // Each described label stacks a localized title over a smaller tertiary-coloured
        // description in column 0 of its row.
        grid.Children.Add(CreateDescribedLabel(11, "PixelOrderingTextBlock", CreateLocalizedLabel(11, TertiaryTextBrush, "PixelOrderingDescriptionRow0")));
        grid.Children.Add(CreateOptionComboBox("Device.PixelOrder", 11, "PixelOrderings", "ParametersViewModel.OutputPixelOrder", CreatePixelOrderTemplate()));

        return grid;
    }

    /// <summary>
    /// The header is bound through the LocalizationStrings indexer instead of being set once, so it
    /// follows that indexer's value for the given key.
    /// </summary>
    private static TabItem CreateTab(string automationId, string headerKey, Control content)
    {
        var tab = new TabItem();
        AutomationProperties.SetAutomationId(tab, automationId);
        BindTo(tab, HeaderedContentControl.HeaderProperty, "LocalizationStrings[" + headerKey + "]");
        tab.Content = content;
        return tab;
    }

    /// <summary>
    /// The button fills its cell and gets both its command and its text by binding, so the command
    /// property named by commandPath must exist on the data context.
    /// </summary>
    private static RalbenorButton CreateActionButton(string automationId, string commandPath, string textKey)
    {
        var button = new RalbenorButton { HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetAutomationId(button, automationId);
        button.Classes.Add("sm");
        BindTo(button, RalbenorButton.CommandProperty, commandPath);
        BindTo(button, RalbenorButton.TextProperty, "LocalizationStrings[" + textKey + "]");
        return button;
    }

    /// <summary>
    /// Places a vertical stack in column 0 of the given row. The caller supplies the description,
    /// so it may be a localized label or one bound to a view model value.
    /// </summary>
    private static StackPanel CreateDescribedLabel(int row, string titleKey, TextBlock description)
    {
        var panel = new StackPanel { Spacing = 2, Margin = new Thickness(0, 8, 0, 0) };
        Place(panel, row, 0);
        panel.Children.Add(CreateLocalizedLabel(12, SecondaryTextBrush, titleKey));
        panel.Children.Add(description);
        return panel;
    }

    /// <summary>
    /// Used for the start-address and pixel-count rows, with column 1 of the given row and right
    /// alignment so the four cells line up against the input column.
    /// </summary>
    private static Grid CreateOutputPairGrid(int row)
    {
        var grid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            ColumnSpacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto")
        };
        Place(grid, row, 1);
        return grid;
    }

    private static TextBlock CreatePairLabel(int column, string textKey)
    {
        var label = CreateLocalizedLabel(12, SecondaryTextBrush, textKey);
        Grid.SetColumn(label, column);
        label.VerticalAlignment = VerticalAlignment.Center;
        return label;
    }

    /// <summary>
    /// Leaves every binding at BindingMode.Default, so each property's own default mode decides the
    /// direction for the range and the value.
    /// </summary>
    private static RalbenorNumericUpDown CreatePairInput(string automationId, double width, int column, string maximumPath, string minimumPath, string valuePath)
    {
        var input = CreateNumericInput(automationId, width, maximumPath, minimumPath, valuePath, BindingMode.Default, BindingMode.Default);
        Grid.SetColumn(input, column);
        return input;
    }

    /// <summary>
    /// Indented 16 pixels and shown only while UseCustomProtocol is true, so the timing rows read
    /// as sub-items of the protocol row.
    /// </summary>
    private static TextBlock CreateTimingLabel(int row, string textKey)
    {
        var label = CreateLocalizedLabel(12, TertiaryTextBrush, textKey);
        Place(label, row, 0);
        label.Margin = new Thickness(16, 8, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        BindTo(label, Visual.IsVisibleProperty, UseCustomProtocolPath, BindingMode.OneWay);
        return label;
    }

    /// <summary>
    /// Limits are bound OneTime, so they are read when the binding first gets a value and later
    /// changes to the maximum or minimum do not reach the control. The value itself is explicitly
    /// two-way.
    /// </summary>
    private static RalbenorNumericUpDown CreateTimingInput(string automationId, int row, string maximumPath, string minimumPath, string valuePath)
    {
        var input = CreateNumericInput(automationId, 88, maximumPath, minimumPath, valuePath, BindingMode.OneTime, BindingMode.TwoWay);
        input.Margin = new Thickness(0, 8, 0, 0);
        input.VerticalAlignment = VerticalAlignment.Center;
        Place(input, row, 1);
        // Like the combo boxes, timing inputs cannot be edited while the device is busy.
        BindTo(input, InputElement.IsEnabledProperty, WorkingWithDeviceDisabledPath);
        BindTo(input, Visual.IsVisibleProperty, UseCustomProtocolPath, BindingMode.OneWay);
        return input;
    }

    /// <summary>
    /// One rangeMode applies to both Maximum and Minimum, and Maximum and Minimum are bound before
    /// Value. Width and automation ID come from the caller, and every input is right-aligned.
    /// </summary>
    private static RalbenorNumericUpDown CreateNumericInput(string automationId, double width, string maximumPath, string minimumPath, string valuePath, BindingMode rangeMode, BindingMode valueMode)
    {
        var input = new RalbenorNumericUpDown { Width = width, HorizontalAlignment = HorizontalAlignment.Right };
        AutomationProperties.SetAutomationId(input, automationId);
        input.Classes.Add("sm");
        BindTo(input, RalbenorNumericUpDown.MaximumProperty, maximumPath, rangeMode);
        BindTo(input, RalbenorNumericUpDown.MinimumProperty, minimumPath, rangeMode);
        BindTo(input, RalbenorNumericUpDown.ValueProperty, valuePath, valueMode);
        return input;
    }

    /// <summary>
    /// A fixed 95-pixel CreateDeviceComboBox placed in column 1 of the given row, with the same top
    /// margin and alignment as the other right-hand inputs.
    /// </summary>
    private static RalbenorComboBox CreateOptionComboBox(string automationId, int row, string itemsSourcePath, string selectedItemPath, IDataTemplate itemTemplate)
    {
        var comboBox = CreateDeviceComboBox(automationId, 95, itemsSourcePath, selectedItemPath, itemTemplate);
        Place(comboBox, row, 1);
        comboBox.Margin = new Thickness(0, 8, 0, 0);
        comboBox.HorizontalAlignment = HorizontalAlignment.Right;
        comboBox.VerticalAlignment = VerticalAlignment.Center;
        return comboBox;
    }

    /// <summary>
    /// Every combo box built here is disabled while IsWorkingWithDevice is true. Items and
    /// selection come from the two paths, and SelectedItem uses the property's default binding
    /// mode.
    /// </summary>
    private static RalbenorComboBox CreateDeviceComboBox(string automationId, double width, string itemsSourcePath, string selectedItemPath, IDataTemplate itemTemplate)
    {
        var comboBox = new RalbenorComboBox { Width = width };
        AutomationProperties.SetAutomationId(comboBox, automationId);
        comboBox.Classes.Add("sm");
        BindTo(comboBox, InputElement.IsEnabledProperty, WorkingWithDeviceDisabledPath);
        BindTo(comboBox, ItemsControl.ItemsSourceProperty, itemsSourcePath);
        BindTo(comboBox, SelectingItemsControl.SelectedItemProperty, selectedItemPath);
        comboBox.ItemTemplate = itemTemplate;
        return comboBox;
    }

    /// <summary>
    /// Builds a label through CreateLabel, then binds its text to LocalizationStrings[textKey], so
    /// the key must exist in that indexer for text to show.
    /// </summary>
    private static TextBlock CreateLocalizedLabel(double fontSize, string foregroundResourceKey, string textKey)
    {
        var label = CreateLabel(fontSize, foregroundResourceKey);
        BindTo(label, TextBlock.TextProperty, "LocalizationStrings[" + textKey + "]");
        return label;
    }

    /// <summary>
    /// The font always comes from the UiFont resource. A null brush key gives a fixed white brush
    /// that ignores theme changes; any other key is bound live to that resource.
    /// </summary>
    private static TextBlock CreateLabel(double fontSize, string foregroundResourceKey)
    {
        var label = new TextBlock { FontSize = fontSize };
        BindResource(label, TextBlock.FontFamilyProperty, UiFontResource);
        if (foregroundResourceKey == null)
        {
            label.Foreground = Brushes.White;
        }
        else
        {
            BindResource(label, TextBlock.ForegroundProperty, foregroundResourceKey);
        }
        return label;
    }

    /// <summary>
    /// Sets the Grid attached row and column together. It only has an effect once the control is
    /// added to a Grid's Children.
    /// </summary>
    private static void Place(Control control, int row, int column)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
    }

    /// <summary>
    /// The binding has no explicit source, so it resolves against the target's DataContext. With
    /// BindingMode.Default, the direction is the one the target property declares.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default)
    {
        target.Bind(property, new Binding(path) { Mode = mode });
    }

    private static void BindResource(StyledElement target, AvaloniaProperty property, string resourceKey)
    {
        // GetResourceObservable resolves the key from the element's position in the logical tree
        // and pushes new values when the resource changes, which works much like a dynamic
        // resource in markup.
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }
}
