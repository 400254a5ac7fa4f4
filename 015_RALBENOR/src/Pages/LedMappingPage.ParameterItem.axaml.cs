/*
 * Builds in code the card shown for one LED parameter: a bordered grid with the parameter name, an
 * editable value box, a reset button, a slider and a row of two automation buttons. Every control
 * binds to an item data context that exposes IsSelected and a Value object carrying the name,
 * slider value, range, default state and automation flags. The value box and the slider both bind
 * two-way to Value.SliderValue, so an edit in either shows in the other. Converters are looked up
 * once with FindResource while the item is built, whereas brushes bound through
 * DynamicResourceExtension follow later resource changes.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Pages.Controls.LedMapping;
using RALBENOR.ViewModels;
using Projektanker.Icons.Avalonia;
using Avalonia.ReactiveUI;

namespace RALBENOR.Pages;

/// <summary>
/// Page for viewing and editing LED mapping definitions.
/// </summary>
public partial class LedMappingPage : ReactiveUserControl<LedMappingPageViewModel>
{
    public LedMappingPage()
    {
        // Loads the page's XAML; resources defined there can then be found by the FindResource
        // calls in BuildParameterItem.
        InitializeComponent();
    }

    /// <summary>
    /// Builds the item shown for a single LED parameter: name, value box, reset button,
    /// slider and the automation buttons.
    /// </summary>
    private Control BuildParameterItem()
    {
        var border = new Border
        {
            Margin = new Thickness(0),
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(4)
        };
        border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Surface.Primary.Brush"));
        // IsSelected is read from the item itself, not from Value, so list selection drives both
        // border brush and thickness through the two converters.
        border.Bind(Border.BorderBrushProperty, new Binding("IsSelected")
        {
            Mode = BindingMode.OneWay,
            Converter = (IValueConverter?)this.FindResource("HighlightBorderForSelectedConverter")
        });
        border.Bind(Border.BorderThicknessProperty, new Binding("IsSelected")
        {
            Mode = BindingMode.OneWay,
            Converter = (IValueConverter?)this.FindResource("IsSelectedToBorderThicknessConverter")
        });

        // Columns: the name takes the remaining width, 65 px holds the 60 px value box, and Auto
        // fits the reset button; rows are header, slider and automation buttons.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,65,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        };
        border.Child = grid;

        var nameText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetRow(nameText, 0);
        Grid.SetColumn(nameText, 0);
        nameText.Classes.Add("centered");
        nameText.Classes.Add("info");
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
        // OneTime reads the translated name once when the binding starts; a later change to the
        // translation is not shown.
        nameText.Bind(TextBlock.TextProperty, new Binding("Value.Name.Translation") { Mode = BindingMode.OneTime });
        grid.Children.Add(nameText);

        var valueBox = new RalbenorTextBox
        {
            Width = 60,
            Height = 24,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            TextAlignment = TextAlignment.Center
        };
        AutomationProperties.SetAutomationId(valueBox, "Led.Parameter.Value");
        Grid.SetRow(valueBox, 0);
        Grid.SetColumn(valueBox, 1);
        valueBox.Classes.Add("centered");
        valueBox.Classes.Add("info");
        valueBox.Bind(TextBox.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
        // Shares Value.SliderValue with the slider below, so typing a number moves the slider and
        // dragging updates the text.
        valueBox.Bind(TextBox.TextProperty, new Binding("Value.SliderValue") { Mode = BindingMode.TwoWay });
        grid.Children.Add(valueBox);

        var resetButton = new Button
        {
            Width = 18,
            Height = 18,
            Margin = new Thickness(4, 0, 0, 0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        AutomationProperties.SetAutomationId(resetButton, "Led.Parameter.Reset");
        Grid.SetRow(resetButton, 0);
        Grid.SetColumn(resetButton, 2);
        // The command is read once; replacing ResetToDefaultCommand on Value afterwards would not
        // reach the button.
        resetButton.Bind(Button.CommandProperty, new Binding("Value.ResetToDefaultCommand") { Mode = BindingMode.OneTime });
        resetButton.Bind(ToolTip.TipProperty, LocalizedBinding("LedResetToDefaultToolTip"));

        var resetIcon = new Icon
        {
            FontSize = 12,
            Value = "fa-solid fa-redo"
        };
        // The icon colour tells whether the parameter already holds its default, via the converter
        // applied to IsAtDefaultValue.
        resetIcon.Bind(Icon.ForegroundProperty, new Binding("Value.IsAtDefaultValue")
        {
            Mode = BindingMode.OneWay,
            Converter = (IValueConverter?)this.FindResource("DefaultValueIndicatorColor")
        });
        resetButton.Content = resetIcon;
        grid.Children.Add(resetButton);

        // With snapping on and TickFrequency 1, the slider moves in whole steps between the bound
        // minimum and maximum.
        var slider = new Slider
        {
            Height = 32,
            Margin = new Thickness(0, 4, 0, 4),
            VerticalAlignment = VerticalAlignment.Center,
            IsSnapToTickEnabled = true,
            TickFrequency = 1
        };
        AutomationProperties.SetAutomationId(slider, "Led.Parameter.Slider");
        Grid.SetRow(slider, 1);
        Grid.SetColumn(slider, 0);
        Grid.SetColumnSpan(slider, 3);
        slider.Bind(Slider.MaximumProperty, new Binding("Value.MaxValue"));
        slider.Bind(Slider.MinimumProperty, new Binding("Value.MinValue"));
        slider.Bind(Slider.ValueProperty, new Binding("Value.SliderValue") { Mode = BindingMode.TwoWay });
        grid.Children.Add(slider);

        var automationGrid = new Grid
        {
            Margin = new Thickness(0, 2, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*,4,*")
        };
        Grid.SetRow(automationGrid, 2);
        Grid.SetColumn(automationGrid, 0);
        Grid.SetColumnSpan(automationGrid, 3);
        // The flag comes from the data context of the nearest ListBox ancestor, so one page-level
        // setting shows or hides the automation row in every item at once.
        automationGrid.Bind(Visual.IsVisibleProperty, new Binding("DataContext.ShowAutomationControls")
        {
            Mode = BindingMode.OneWay,
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) }
        });

        // Oscillator and audio buttons sit in columns 0 and 2, with the 4 px column between them
        // as a gap.
        automationGrid.Children.Add(BuildAutomationButton(
            "Led.Parameter.Oscillator",
            0,
            "Mode.Oscillator.Brush",
            "Value.HasOscillator",
            OnOscillatorButtonClick,
            "LedOscillatorAutomationToolTip",
            new OscillatorPopup(),
            "fa-solid fa-wave-square",
            "LedAutomationOscillator"));

        automationGrid.Children.Add(BuildAutomationButton(
            "Led.Parameter.Audio",
            2,
            "Mode.Audio.Brush",
            "Value.HasAudio",
            OnAudioButtonClick,
            "LedAudioReactiveAutomationToolTip",
            new AudioPopup(),
            "fa-solid fa-music",
            "LedAutomationAudio"));

        grid.Children.Add(automationGrid);

        return border;
    }

    /// <summary>
    /// Builds one automation button: its border, icon and label share the mode brush, its border
    /// thickness shows whether that automation is active, and clicking both runs the handler and
    /// opens a flyout holding the given popup.
    /// </summary>
    private Button BuildAutomationButton(
        string automationId,
        int column,
        string modeBrushKey,
        string activePath,
        EventHandler<RoutedEventArgs> onClick,
        string toolTipKey,
        Control popup,
        string iconValue,
        string labelKey)
    {
        var button = new Button
        {
            Height = 24,
            Padding = new Thickness(8, 0, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(4),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        AutomationProperties.SetAutomationId(button, automationId);
        Grid.SetColumn(button, column);
        button.Bind(Button.BackgroundProperty, new DynamicResourceExtension("Surface.Elevated.Brush"));
        button.Bind(Button.BorderBrushProperty, new DynamicResourceExtension(modeBrushKey));
        // activePath is a flag such as Value.HasOscillator; the selection-thickness converter is
        // reused so an active automation gets the same thicker border as a selected item.
        button.Bind(Button.BorderThicknessProperty, new Binding(activePath)
        {
            Converter = (IValueConverter?)this.FindResource("IsSelectedToBorderThicknessConverter")
        });
        // The handler is attached directly and Tag is bound to the item's Value, so the parameter
        // object can be reached from the clicked button.
        button.Click += onClick;
        button.Bind(Control.TagProperty, new Binding("Value"));
        button.Bind(ToolTip.TipProperty, LocalizedBinding(toolTipKey));

        // The popup works on the parameter object itself rather than on the list item that wraps
        // it.
        popup.Bind(StyledElement.DataContextProperty, new Binding("Value"));
        // Attaching a Flyout makes the button open the popup on click, in addition to raising the
        // Click handler above.
        button.Flyout = new Flyout
        {
            Placement = PlacementMode.Left,
            ShowMode = FlyoutShowMode.Transient,
            Content = popup
        };

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var icon = new Icon
        {
            FontSize = 12,
            Value = iconValue
        };
        // Icon and label use the same mode brush as the border, so each automation keeps one
        // colour throughout.
        icon.Bind(Icon.ForegroundProperty, new DynamicResourceExtension(modeBrushKey));
        content.Children.Add(icon);

        var label = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(modeBrushKey));
        label.Bind(TextBlock.TextProperty, LocalizedBinding(labelKey));
        content.Children.Add(label);

        button.Content = content;
        return button;
    }

    private static Binding LocalizedBinding(string key)
    {
        // The key is placed unquoted in an indexer path; for example "LedAutomationAudio" yields
        // DataContext.LocalizationStrings[LedAutomationAudio]. The source is the nearest
        // UserControl ancestor, which is this page unless another UserControl lies between the
        // control and the page.
        return new Binding($"DataContext.LocalizationStrings[{key}]")
        {
            Mode = BindingMode.OneWay,
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };
    }
}
