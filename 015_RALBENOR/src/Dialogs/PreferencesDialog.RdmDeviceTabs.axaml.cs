/*
 * Builds the device section of the preferences dialog in code: a header showing the device name,
 * serial number and port, a thin separator, and a tab control with settings, firmware and RDM
 * tabs. Every control binds by path to the DataContext it inherits, so values such as
 * Config.DisplayName, Port1Parameters.* and the device commands come from the dialog's view model.
 * CreateDeviceView is the entry point and calls the header and tab builders. Those builders share
 * the small helpers CreateSettingRow, CreateTextBlock, BindResource and BindPath. Theme colours
 * come from resource lookups, while a few fixed colours use static brushes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Reactive.Disposables;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using AvaloniaProgressRing;
using DynamicData;
using RALBENOR.Avalonia.ViewModels;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Devices;
using RALBENOR.Models;
using RALBENOR.Pages;
using RALBENOR.Pages.Controls;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Firmware;
using Projektanker.Icons.Avalonia;
using ReactiveUI;
using Path = System.IO.Path;

namespace RALBENOR.Dialogs;

[SuppressMessage("Performance", "CA1822:Mark members as static", Justification =
    "Can't mark member as static. Otherwise it won't compile.")]
[SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
[SuppressMessage("ReSharper", "UnusedParameter.Local")]
[SuppressMessage("Design", "MA0016:Prefer using collection abstraction instead of implementation")]
public partial class PreferencesDialog : Window, IAvaloniaDialogWindowSizeWorkaround
{
    /// <summary>
    /// Immutable brushes can be shared as static fields by every dialog instance, because no
    /// control can modify them.
    /// </summary>
    private static readonly IBrush WhiteBrush = new ImmutableSolidColorBrush(0xFFFFFFFFu);
    private static readonly IBrush GrayBrush = new ImmutableSolidColorBrush(0xFF808080u);
    private static readonly IBrush FirmwareHeaderBrush = new ImmutableSolidColorBrush(0xFFFFCC00u);

    /// <summary>
    /// The grid's three rows are the header (Auto), the separator (Auto) and the tabs (*). The tabs
    /// take all remaining height. The method is an instance method because CreateFirmwareTab is
    /// one.
    /// </summary>
    private Control CreateDeviceView()
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*")
        };

        root.Children.Add(CreateDeviceHeader());

        var separator = new Border
        {
            Height = 1,
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(separator, 1);
        // The separator's colour comes from a resource lookup, so it follows theme resources
        // instead of using a fixed brush.
        BindResource(separator, Border.BackgroundProperty, "Surface.Primary.Brush");
        root.Children.Add(separator);

        var tabs = new TabControl();
        AutomationProperties.SetAutomationId(tabs, "Device.Tabs");
        Grid.SetRow(tabs, 2);
        tabs.Classes.Add("device-tabs");
        tabs.Classes.Add("tight");
        tabs.Items.Add(CreateSettingsTab());
        tabs.Items.Add(CreateFirmwareTab());
        // The order of these Items.Add calls sets the left-to-right order of the tabs.
        tabs.Items.Add(CreateRdmTab());
        root.Children.Add(tabs);

        return root;
    }

    /// <summary>
    /// The Auto column fits the display name to its text. The star column takes the remaining
    /// width, and the right-aligned info panel pushes the serial and port details to the far edge.
    /// </summary>
    private static Grid CreateDeviceHeader()
    {
        var header = new Grid
        {
            Margin = new Thickness(0, 0, 0, 8),
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };

        var displayName = CreateTextBlock(16);
        Grid.SetColumn(displayName, 0);
        displayName.VerticalAlignment = VerticalAlignment.Center;
        displayName.Foreground = WhiteBrush;
        BindPath(displayName, TextBlock.TextProperty, "Config.DisplayName");
        header.Children.Add(displayName);

        var info = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        Grid.SetColumn(info, 1);

        var serialLabel = CreateSecondaryTextBlock();
        // A path like LocalizationStrings[SerialNumberTextBlock] reads the localized text through
        // an indexer on the LocalizationStrings property, using the bracketed word as the key.
        BindPath(serialLabel, TextBlock.TextProperty, "LocalizationStrings[SerialNumberTextBlock]");
        info.Children.Add(serialLabel);

        var serialValue = CreateTextBlock(12);
        serialValue.Foreground = WhiteBrush;
        BindPath(serialValue, TextBlock.TextProperty, "Config.SerialNumber");
        info.Children.Add(serialValue);

        var divider = CreateSecondaryTextBlock();
        divider.Text = "|";
        info.Children.Add(divider);

        var portLabel = CreateSecondaryTextBlock();
        BindPath(portLabel, TextBlock.TextProperty, "LocalizationStrings[UsbPortTextBlock]");
        info.Children.Add(portLabel);

        var portValue = CreateTextBlock(12);
        portValue.Foreground = WhiteBrush;
        BindPath(portValue, TextBlock.TextProperty, "Config.Address");
        // Character ellipsis shortens the bound address instead of wrapping it when there is less
        // space than the text needs.
        portValue.TextTrimming = TextTrimming.CharacterEllipsis;
        info.Children.Add(portValue);

        header.Children.Add(info);
        return header;
    }

    private static TabItem CreateSettingsTab()
    {
        var tab = new TabItem();
        AutomationProperties.SetAutomationId(tab, "Device.ConfigTab");
        BindPath(tab, HeaderedContentControl.HeaderProperty, "LocalizationStrings[SettingsTab]");

        var content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Top,
            Spacing = 8
        };

        // Each combo box takes its choices from a values list on the view model. It writes the
        // chosen item back into Port1Parameters.
        var breakTime = new RalbenorComboBox { Width = 80 };
        AutomationProperties.SetAutomationId(breakTime, "Device.BreakTime");
        breakTime.Classes.Add("sm");
        // The leading ! negates the boolean in the binding path. Editors are disabled exactly
        // while IsWorkingWithDevice is true, the same flag that shows the progress ring below.
        BindPath(breakTime, InputElement.IsEnabledProperty, "!IsWorkingWithDevice");
        BindPath(breakTime, ItemsControl.ItemsSourceProperty, "BreakTimeValues");
        // No binding mode is given here, so whether a selection is written back depends on
        // SelectedItemProperty's default binding mode.
        BindPath(breakTime, SelectingItemsControl.SelectedItemProperty, "Port1Parameters.BreakTime");
        content.Children.Add(CreateSettingRow(
            "LocalizationStrings[BreakTimeTextBlock]",
            "LocalizationStrings[SettingsBreakTimeDefault]",
            breakTime));

        var markAfterBreak = new RalbenorComboBox { Width = 80 };
        AutomationProperties.SetAutomationId(markAfterBreak, "Device.MarkAfterBreak");
        markAfterBreak.Classes.Add("sm");
        BindPath(markAfterBreak, InputElement.IsEnabledProperty, "!IsWorkingWithDevice");
        BindPath(markAfterBreak, ItemsControl.ItemsSourceProperty, "MarkAfterBreakValues");
        BindPath(markAfterBreak, SelectingItemsControl.SelectedItemProperty, "Port1Parameters.MarkAfterBreak");
        content.Children.Add(CreateSettingRow(
            "LocalizationStrings[MarkAfterBreakTextBlock]",
            "LocalizationStrings[SettingsMarkAfterBreakDefault]",
            markAfterBreak));

        var refreshRate = new RalbenorNumericUpDown
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(refreshRate, "Device.RefreshRate");
        refreshRate.Classes.Add("sm");
        BindPath(refreshRate, InputElement.IsEnabledProperty, "!IsWorkingWithDevice");
        // Maximum and Minimum are bound before Value, so both limits are set up before the value
        // binding is attached.
        BindPath(refreshRate, RalbenorNumericUpDown.MaximumProperty, "PacketRefreshRateMax");
        BindPath(refreshRate, RalbenorNumericUpDown.MinimumProperty, "PacketRefreshRateMin");
        // TwoWay is set explicitly so that edits in the number box are stored back into
        // Port1Parameters.PacketRefreshRate.
        refreshRate.Bind(RalbenorNumericUpDown.ValueProperty,
            new Binding("Port1Parameters.PacketRefreshRate") { Mode = BindingMode.TwoWay });
        // Each CreateSettingRow call takes two binding paths, one for the label and one for the
        // default-value hint, plus the editor to place on the right.
        content.Children.Add(CreateSettingRow(
            "LocalizationStrings[PacketRefreshRateTextBlock]",
            "LocalizationStrings[SettingsPacketRefreshRateDefault]",
            refreshRate));

        var buttons = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 0),
            Spacing = 6
        };

        var setParameters = new RalbenorButton();
        AutomationProperties.SetAutomationId(setParameters, "Device.SetParameters");
        setParameters.Classes.Add("sm");
        setParameters.Classes.Add("block");
        // Only the set-parameters button gets the fill class. This gives it a different style from
        // the set-defaults button beneath it.
        setParameters.Classes.Add("fill");
        BindPath(setParameters, RalbenorButton.CommandProperty, "SetParametersToDeviceCommand");
        BindPath(setParameters, RalbenorButton.TextProperty, "LocalizationStrings[SetParametersToDeviceButton]");
        buttons.Children.Add(setParameters);

        var setDefaults = new RalbenorButton();
        AutomationProperties.SetAutomationId(setDefaults, "Device.SetDefaults");
        setDefaults.Classes.Add("sm");
        setDefaults.Classes.Add("block");
        BindPath(setDefaults, RalbenorButton.CommandProperty, "SetAllParametersToDefaultCommand");
        BindPath(setDefaults, RalbenorButton.TextProperty, "LocalizationStrings[SetAllParametersToDefault]");
        buttons.Children.Add(setDefaults);

        content.Children.Add(buttons);

        var message = CreateTextBlock(12);
        message.HorizontalAlignment = HorizontalAlignment.Center;
        BindResource(message, TextBlock.ForegroundProperty, "Accent.Primary.Brush");
        // StringConverters.IsNotNullOrEmpty hides the message for both null and an empty string.
        // The block therefore takes no space until the view model sets some text.
        message.Bind(Visual.IsVisibleProperty,
            new Binding("Message") { Converter = StringConverters.IsNotNullOrEmpty });
        BindPath(message, TextBlock.TextProperty, "Message");
        content.Children.Add(message);

        var progress = new ProgressRing
        {
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        BindResource(progress, TemplatedControl.ForegroundProperty, "Accent.Primary.Brush");
        // Activity and visibility follow the same flag, so the ring is present only while a device
        // operation is running.
        BindPath(progress, ProgressRing.IsActiveProperty, "IsWorkingWithDevice");
        BindPath(progress, Visual.IsVisibleProperty, "IsWorkingWithDevice");
        content.Children.Add(progress);

        // With horizontal scrolling disabled, the content is limited to the tab's width. Vertical
        // scrolling appears only when the settings overflow.
        tab.Content = new ScrollViewer
        {
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content
        };

        return tab;
    }

    /// <summary>
    /// The header is a TextBlock instead of a bound string so that it can use the fixed firmware
    /// header colour.
    /// </summary>
    private TabItem CreateFirmwareTab()
    {
        var tab = new TabItem();
        AutomationProperties.SetAutomationId(tab, "Device.FirmwareTab");

        var header = CreateTextBlock();
        header.Foreground = FirmwareHeaderBrush;
        BindPath(header, TextBlock.TextProperty, "LocalizationStrings[FirmwareTab]");
        tab.Header = header;

        // A plain Panel places its children in the same space. The pro firmware view and the
        // selector are therefore layered on top of each other, and visibility decides what shows.
        var panel = new Panel();

        var proFirmware = new ContentControl
        {
            ContentTemplate = new FuncDataTemplate<ProFirmwareViewModel>((_, _) => CreateProFirmwareView())
        };
        BindPath(proFirmware, ContentControl.ContentProperty, "ProFirmware");
        panel.Children.Add(proFirmware);

        var selector = new FirmwareSelectorControl();
        // Rebinding DataContext makes every binding inside the selector resolve against
        // FirmwareSelectorViewModel instead of the dialog's view model.
        BindPath(selector, StyledElement.DataContextProperty, "FirmwareSelectorViewModel");

        var selectorScroll = new ScrollViewer
        {
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = selector
        };
        // The selector is hidden whenever HasFirmwarePanel is true. This leaves the layered pro
        // firmware content alone in the panel.
        BindPath(selectorScroll, Visual.IsVisibleProperty, "!HasFirmwarePanel");
        panel.Children.Add(selectorScroll);

        tab.Content = panel;
        return tab;
    }

    private static TabItem CreateRdmTab()
    {
        var tab = new TabItem();
        AutomationProperties.SetAutomationId(tab, "Device.RdmTab");
        BindPath(tab, HeaderedContentControl.HeaderProperty, "LocalizationStrings[RdmHeader]");
        // The whole tab is hidden for devices where HasRdmSupport is false.
        BindPath(tab, Visual.IsVisibleProperty, "HasRdmSupport");

        var rdm = new RdmControl();
        // $parent[ScrollViewer] finds the nearest ScrollViewer ancestor. The RDM control is
        // therefore at least as tall as the visible viewport, but it can grow taller and scroll.
        BindPath(rdm, Layoutable.MinHeightProperty, "$parent[ScrollViewer].Viewport.Height");

        tab.Content = new ScrollViewer
        {
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
            Content = rdm
        };

        return tab;
    }

    /// <summary>
    /// The label column stretches and the editor column is sized to fit, which keeps the editors
    /// against the right edge. For example, the break-time row shows the BreakTimeTextBlock label
    /// with the SettingsBreakTimeDefault hint underneath it, and the 80-wide combo box on the
    /// right.
    /// </summary>
    private static Grid CreateSettingRow(string labelPath, string defaultPath, Control editor)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var labels = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4
        };
        Grid.SetColumn(labels, 0);

        var label = CreateSecondaryTextBlock();
        BindPath(label, TextBlock.TextProperty, labelPath);
        labels.Children.Add(label);

        // The default-value hint uses a smaller font, a fixed gray brush and an underline, so it
        // reads as secondary to the label above it.
        var defaultValue = CreateTextBlock(10);
        defaultValue.Foreground = GrayBrush;
        BindPath(defaultValue, TextBlock.TextProperty, defaultPath);
        defaultValue.TextDecorations = TextDecorations.Underline;
        labels.Children.Add(defaultValue);

        row.Children.Add(labels);

        // The caller's editor is placed in column 1 here, so callers do not need to set a column
        // themselves.
        Grid.SetColumn(editor, 1);
        row.Children.Add(editor);

        return row;
    }

    /// <summary>
    /// This is the 12-point text block used for labels, with its colour taken from the secondary
    /// text resource.
    /// </summary>
    private static TextBlock CreateSecondaryTextBlock()
    {
        var textBlock = CreateTextBlock(12);
        BindResource(textBlock, TextBlock.ForegroundProperty, "Text.Secondary.Brush");
        return textBlock;
    }

    /// <summary>
    /// When fontSize is null, FontSize is left unset, so the size comes from styles or inherited
    /// values. Every block still gets the UiFont family from resources.
    /// </summary>
    private static TextBlock CreateTextBlock(double? fontSize = null)
    {
        var textBlock = new TextBlock();
        BindResource(textBlock, TextBlock.FontFamilyProperty, "UiFont");
        if (fontSize.HasValue)
        {
            textBlock.FontSize = fontSize.Value;
        }

        return textBlock;
    }

    /// <summary>
    /// GetResourceObservable resolves the key from the control's place in the logical tree. The
    /// value therefore appears once the control is attached, and it updates when the resource
    /// changes.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));

    /// <summary>
    /// A path-only Binding reads from the target's DataContext and uses the property's default
    /// binding mode.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path) =>
        target.Bind(property, new Binding(path));
}
