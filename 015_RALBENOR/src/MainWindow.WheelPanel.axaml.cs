/*
 * Builds the wheel attribute panel in code as one vertical stack: a header with the wheel name,
 * the tile wheel, mode buttons, a speed range fader with MIDI slots, and
 * clockwise/counter-clockwise toggles. Each section after the header and wheel has its own
 * visibility flag, so the view model decides which controls appear for a given wheel. Most
 * bindings are relative paths on the inherited DataContext. Captions, the fader header and the
 * learn state go through FromWindow to the window's view model instead. No call order is required
 * beyond placing the returned panel in the visual tree.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the wheel attribute panel in code. Relative bindings resolve against the selected
    /// attribute's view model, inherited as DataContext. FromWindow bindings reach the window's
    /// view model instead.
    /// </summary>
    private static Control CreateWheelAttributesPanel()
    {
        var panel = new StackPanel();
        // The whole panel hides when the attribute reports IsAvailable false, but every child is
        // still built and bound.
        panel.Bind(Visual.IsVisibleProperty, new Binding("IsAvailable"));
        panel.Orientation = Orientation.Vertical;

        var headerGrid = new Grid();
        panel.Children.Add(headerGrid);
        headerGrid.Margin = new Thickness(0, 4, 0, 4);
        // The star column gives the name all the remaining width. Only column 0 is filled here, so
        // the Auto column sizes to zero.
        headerGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");

        var wheelName = new TextBlock();
        headerGrid.Children.Add(wheelName);
        Grid.SetColumn(wheelName, 0);
        wheelName.VerticalAlignment = VerticalAlignment.Center;
        wheelName.Classes.Add("info");
        // A DynamicResource lookup keeps the foreground following theme resource changes at
        // runtime instead of taking the brush once.
        wheelName.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
        wheelName.Bind(TextBlock.TextProperty, new Binding("WheelName"));

        var wheel = new RalbenorWheelControl();
        panel.Children.Add(wheel);
        // Automation IDs give UI automation a stable handle that does not change with localized
        // captions.
        AutomationProperties.SetAutomationId(wheel, "Attributes.Wheel.Tiles");
        wheel.Margin = new Thickness(0, 4, 0, 4);
        wheel.HorizontalAlignment = HorizontalAlignment.Center;
        // The wheel's items come from the view model's Tiles collection, so the wheel follows
        // whatever that collection holds.
        wheel.Bind(RalbenorWheelControl.ItemsSourceProperty, new Binding("Tiles"));

        var modes = new ItemsControl();
        panel.Children.Add(modes);
        modes.Margin = new Thickness(-5, 4, 0, 4);
        modes.Bind(Visual.IsVisibleProperty, new Binding("HasModeButtons"));
        modes.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableModes"));
        // The panel factory runs once for this ItemsControl. The item template ignores its
        // parameters and returns a new button for each mode; ItemsControl sets that mode item as
        // the button's DataContext, so the button's bindings resolve against the mode rather than
        // the attribute.
        modes.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ModeTemplates.CreateModeButtonGrid(null!));
        modes.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ModeTemplates.CreateModeButton(null!));

        var speedPanel = new StackPanel();
        panel.Children.Add(speedPanel);
        speedPanel.Margin = new Thickness(0, 4, 0, 8);
        // The speed section exists in the tree even when hidden, so its two-way bindings stay live
        // while IsSpeedFaderVisible is false.
        speedPanel.Bind(Visual.IsVisibleProperty, new Binding("IsSpeedFaderVisible"));
        speedPanel.Orientation = Orientation.Vertical;

        var faderLabel = new TextBlock();
        speedPanel.Children.Add(faderLabel);
        faderLabel.Margin = new Thickness(0, 0, 0, 4);
        faderLabel.Classes.Add("info");
        faderLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
        faderLabel.Bind(TextBlock.TextProperty, new Binding("FaderLabel"));

        var faderGrid = new Grid();
        speedPanel.Children.Add(faderGrid);
        faderGrid.Margin = new Thickness(10, 0, 10, 4);
        // Two fixed 56-unit side columns hold the lower and upper readouts, and the slider takes
        // the rest. For example, 300 units of width minus the 10-unit side margins leaves 280, and
        // 280 − 112 gives the slider 168.
        faderGrid.ColumnDefinitions = new ColumnDefinitions("56,*,56");
        faderGrid.RowDefinitions = new RowDefinitions("Auto");

        var lowerText = new TextBlock();
        faderGrid.Children.Add(lowerText);
        Grid.SetRow(lowerText, 0);
        Grid.SetColumn(lowerText, 0);
        lowerText.Margin = new Thickness(4);
        lowerText.HorizontalAlignment = HorizontalAlignment.Left;
        lowerText.Classes.Add("centered");
        lowerText.Classes.Add("info");
        lowerText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
        lowerText.Bind(TextBlock.TextProperty, new Binding("FaderDisplayTextLower"));

        var speedSlider = new RalbenorRangeSlider();
        faderGrid.Children.Add(speedSlider);
        AutomationProperties.SetAutomationId(speedSlider, "Attributes.Wheel.Speed");
        Grid.SetRow(speedSlider, 0);
        Grid.SetColumn(speedSlider, 1);
        speedSlider.Margin = new Thickness(4, 0, 4, 0);
        // The window's bindings resolve only once the panel is attached to a Window. Until then the
        // header and learn state stay unset.
        speedSlider.Bind(RalbenorRangeSlider.HeaderTextProperty, FromWindow("LocalizationStrings[MidiHeader]"));
        speedSlider.Bind(RalbenorRangeSlider.IsMidiLearnProperty, FromWindow("AutomationLearning"));
        // These are two-way, so picking a MIDI slot on the slider writes back to MidiHi,
        // MidiMedium or MidiLow.IsSelected, and view-model changes move the selection on the
        // slider.
        speedSlider.Bind(RalbenorRangeSlider.IsMidiMaximumSelectedProperty, new Binding("MidiHi.IsSelected") { Mode = BindingMode.TwoWay });
        speedSlider.Bind(RalbenorRangeSlider.IsMidiMediumSelectedProperty, new Binding("MidiMedium.IsSelected") { Mode = BindingMode.TwoWay });
        speedSlider.Bind(RalbenorRangeSlider.IsMidiMinimumSelectedProperty, new Binding("MidiLow.IsSelected") { Mode = BindingMode.TwoWay });
        // Both thumbs are two-way: the lower thumb maps to SpeedPercent and the upper thumb to
        // SpeedPercentUpper.
        speedSlider.Bind(RalbenorRangeSlider.LowerSelectedValueProperty, new Binding("SpeedPercent") { Mode = BindingMode.TwoWay });
        // The range bounds are one-way, so the view model owns PercentMin and PercentMax and the
        // slider cannot push them back.
        speedSlider.Bind(RalbenorRangeSlider.MaximumProperty, new Binding("PercentMax") { Mode = BindingMode.OneWay });
        speedSlider.Bind(RalbenorRangeSlider.MidiMaximumTextProperty, new Binding("MidiHi.Text") { Mode = BindingMode.TwoWay });
        speedSlider.Bind(RalbenorRangeSlider.MidiMediumTextProperty, new Binding("MidiMedium.Text") { Mode = BindingMode.TwoWay });
        speedSlider.Bind(RalbenorRangeSlider.MidiMinimumTextProperty, new Binding("MidiLow.Text") { Mode = BindingMode.TwoWay });
        speedSlider.Bind(RalbenorRangeSlider.MinimumProperty, new Binding("PercentMin") { Mode = BindingMode.OneWay });
        speedSlider.Orientation = Orientation.Horizontal;
        speedSlider.Bind(RalbenorRangeSlider.ThumbBackgroundProperty, new DynamicResourceExtension("Accent.Primary.Brush"));
        speedSlider.Bind(RalbenorRangeSlider.UpperSelectedValueProperty, new Binding("SpeedPercentUpper") { Mode = BindingMode.TwoWay });

        var upperText = new TextBlock();
        faderGrid.Children.Add(upperText);
        Grid.SetRow(upperText, 0);
        Grid.SetColumn(upperText, 2);
        upperText.Margin = new Thickness(4);
        upperText.HorizontalAlignment = HorizontalAlignment.Right;
        upperText.Classes.Add("centered");
        upperText.Classes.Add("info");
        upperText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
        // The upper readout is right-aligned in column 2, mirroring the lower readout in column 0
        // on the other side of the slider.
        upperText.Bind(TextBlock.TextProperty, new Binding("FaderDisplayTextUpper"));

        var directionPanel = new StackPanel();
        panel.Children.Add(directionPanel);
        // The −5 left margin cancels cwButton's 5-unit left margin, so the first toggle lines up
        // with the panel's edge.
        directionPanel.Margin = new Thickness(-5, 0, 0, 8);
        directionPanel.Bind(Visual.IsVisibleProperty, new Binding("IsCwCcwVisible"));
        directionPanel.Orientation = Orientation.Horizontal;

        var cwButton = new RalbenorButton();
        directionPanel.Children.Add(cwButton);
        AutomationProperties.SetAutomationId(cwButton, "Attributes.Wheel.Cw");
        cwButton.Margin = new Thickness(5, 0, 5, 0);
        cwButton.Classes.Add("sm");
        cwButton.FontSize = 12d;
        // Clicking runs the view model's command. The toggled look comes only from IsCwSelected,
        // not from the click itself.
        cwButton.Bind(RalbenorButton.CommandProperty, new Binding("SelectCwCommand"));
        cwButton.Bind(RalbenorButton.IsToggledProperty, new Binding("IsCwSelected"));
        cwButton.Mode = RalbenorButtonMode.Toggle;
        // The caption is looked up by key through the indexer on the window view model's
        // LocalizationStrings.
        cwButton.Bind(RalbenorButton.TextProperty, FromWindow("LocalizationStrings[MainAttributesWheelCw]"));

        var ccwButton = new RalbenorButton();
        directionPanel.Children.Add(ccwButton);
        AutomationProperties.SetAutomationId(ccwButton, "Attributes.Wheel.Ccw");
        ccwButton.Margin = new Thickness(5, 0, 5, 0);
        ccwButton.Classes.Add("sm");
        ccwButton.FontSize = 12d;
        ccwButton.Bind(RalbenorButton.CommandProperty, new Binding("SelectCcwCommand"));
        // The leading "!" negates the bound value. While IsCwSelected is a bool, exactly one of
        // the two buttons shows as toggled.
        ccwButton.Bind(RalbenorButton.IsToggledProperty, new Binding("!IsCwSelected"));
        ccwButton.Mode = RalbenorButtonMode.Toggle;
        ccwButton.Bind(RalbenorButton.TextProperty, FromWindow("LocalizationStrings[MainAttributesWheelCcw]"));

        // The panel has no DataContext of its own, so it takes the selected attribute's view model
        // from whatever parent it is placed under.
        return panel;
    }

    /// <summary>
    /// A one-way binding to the window's DataContext (a "$parent[Window]" path has no type resolver
    /// in code).
    /// </summary>
    private static Binding FromWindow(string path) => new Binding("DataContext." + path)
    {
        Mode = BindingMode.OneWay,
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
    };
}
