/*
 * Builds one attribute row in code: a vertical panel with the row's name above a three-column grid
 * that holds a low percent box, a range slider and a high percent box. Most bindings resolve
 * against the row's own data context. The slider's header text and learning flag instead come from
 * the enclosing window's DataContext through an ancestor lookup. Both percent boxes come from one
 * builder that differs only by automation id, bound path and grid column.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using RALBENOR.Avalonia.Converters;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR;

public partial class MainWindow
{
    private static Control BuildAttributeRangeRow()
    {
        var root = new StackPanel { Orientation = Orientation.Vertical };
        // The whole row, its name included, is hidden whenever the row's IsAvailable is false.
        root.Bind(Visual.IsVisibleProperty, new Binding("IsAvailable"));

        var nameText = new TextBlock { Margin = new Thickness(0d, 8d, 0d, 0d) };
        Grid.SetRow(nameText, 0);
        Grid.SetColumn(nameText, 0);
        nameText.Classes.Add("info");
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        root.Children.Add(nameText);

        // With Auto,*,Auto columns, the two percent boxes keep their own width and the slider in
        // column 1 takes all remaining space between them.
        var grid = new Grid
        {
            Margin = new Thickness(10d, 4d, 10d, 4d),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto")
        };
        root.Children.Add(grid);

        grid.Children.Add(BuildPercentInput("Attributes.Row.Low", "PercentLowInput", 0));

        var slider = new RalbenorRangeSlider
        {
            Margin = new Thickness(4d, 0d, 4d, 0d),
            Orientation = Orientation.Horizontal
        };
        AutomationProperties.SetAutomationId(slider, "Attributes.Row.Range");
        Grid.SetColumn(slider, 1);
        // The relative source climbs to the enclosing Window, so the header and the learn flag
        // come from the window's view model rather than the row, with the header looked up under
        // the MidiHeader key.
        slider.Bind(RalbenorRangeSlider.HeaderTextProperty, new Binding("DataContext.LocalizationStrings[MidiHeader]", BindingMode.OneWay)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        slider.Bind(RalbenorRangeSlider.IsMidiLearnProperty, new Binding("DataContext.AutomationLearning", BindingMode.OneWay)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // These two-way bindings let the slider write back which of the MidiHi, MidiMedium and
        // MidiLow markers is selected, and their text.
        slider.Bind(RalbenorRangeSlider.IsMidiMaximumSelectedProperty, new Binding("MidiHi.IsSelected", BindingMode.TwoWay));
        slider.Bind(RalbenorRangeSlider.IsMidiMediumSelectedProperty, new Binding("MidiMedium.IsSelected", BindingMode.TwoWay));
        slider.Bind(RalbenorRangeSlider.IsMidiMinimumSelectedProperty, new Binding("MidiLow.IsSelected", BindingMode.TwoWay));
        // Only the selected range is written back; the bounds flow one way from PercentMin and
        // PercentMax.
        slider.Bind(RalbenorRangeSlider.SelectedRangeProperty, new Binding("PercentRange", BindingMode.TwoWay));
        slider.Bind(RalbenorRangeSlider.MaximumProperty, new Binding("PercentMax", BindingMode.OneWay));
        slider.Bind(RalbenorRangeSlider.MidiMaximumTextProperty, new Binding("MidiHi.Text", BindingMode.TwoWay));
        slider.Bind(RalbenorRangeSlider.MidiMediumTextProperty, new Binding("MidiMedium.Text", BindingMode.TwoWay));
        slider.Bind(RalbenorRangeSlider.MidiMinimumTextProperty, new Binding("MidiLow.Text", BindingMode.TwoWay));
        slider.Bind(RalbenorRangeSlider.MinimumProperty, new Binding("PercentMin", BindingMode.OneWay));
        // The thumb brush comes from a resource observable, so it follows later changes to
        // Accent.Primary.Brush.
        slider.Bind(RalbenorRangeSlider.ThumbBackgroundProperty, slider.GetResourceObservable("Accent.Primary.Brush"));
        grid.Children.Add(slider);

        grid.Children.Add(BuildPercentInput("Attributes.Row.High", "PercentHiInput", 2));

        return root;
    }

    /// <summary>
    /// Returns a horizontal panel for the given grid column: a small text box bound two-way to
    /// valuePath through PercentTextConverter, followed by a "%" label.
    /// </summary>
    private static StackPanel BuildPercentInput(string automationId, string valuePath, int column)
    {
        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Orientation = Orientation.Horizontal
        };
        Grid.SetColumn(panel, column);

        var input = new RalbenorTextBox
        {
            Width = 28d,
            Height = 24d,
            MinHeight = 24d,
            Padding = new Thickness(2d, 2d, 2d, 2d),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 11d,
            Style = RalbenorTextBoxStyle.V2
        };
        AutomationProperties.SetAutomationId(input, automationId);
        input.Bind(TemplatedControl.ForegroundProperty, input.GetResourceObservable("Text.Secondary.Brush"));
        // Explicit trigger: typing does not update the source; the text is pushed only when the
        // box's binding is updated explicitly (on Enter), so partial input is not converted on
        // every keystroke.
        var text = input.Bind(TextBox.TextProperty, new Binding(valuePath, BindingMode.TwoWay)
        {
            UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
            Converter = PercentTextConverter.Instance
        });
        // The expression returned by Bind is kept so this command can call UpdateSource on it;
        // with the explicit trigger nothing else writes the text back.
        input.EnterPressedCommand = ReactiveUI.ReactiveCommand.Create(text.UpdateSource);
        panel.Children.Add(input);

        var unit = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11d,
            Text = "%"
        };
        // The label uses the same secondary text brush as the box, so the pair stays matched when
        // the resource changes.
        unit.Bind(TextBlock.ForegroundProperty, unit.GetResourceObservable("Text.Secondary.Brush"));
        panel.Children.Add(unit);

        return panel;
    }
}
