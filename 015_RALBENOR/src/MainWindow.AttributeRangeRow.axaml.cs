/*
 * Builds, in code, one attribute row: a vertical panel holding a name label above a three-column
 * grid, with a low percent box on the left, a range slider in the middle and a high percent box on
 * the right. Most bindings resolve against the row item's DataContext. The slider's header text
 * and learn flag instead come from the enclosing Window's DataContext through CreateWindowBinding.
 * Theme brushes are attached through BindResource, so they follow the resource rather than a fixed
 * value.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using RALBENOR.Avalonia.Converters;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR
{
    public partial class MainWindow : Window
    {
        private static Control BuildAttributeRangeRow()
        {
            var row = new StackPanel();
            // Visibility follows the item's IsAvailable, so the label and grid hide together as
            // one unit.
            row.Bind(Visual.IsVisibleProperty, new Binding("IsAvailable"));
            row.Orientation = Orientation.Vertical;

            var nameText = new TextBlock
            {
                Margin = new Thickness(0, 8, 0, 0)
            };
            Grid.SetRow(nameText, 0);
            Grid.SetColumn(nameText, 0);
            nameText.Classes.Add("info");
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            row.Children.Add(nameText);

            // Auto,*,Auto lets each percent panel take only its own width (the 28-wide box plus
            // the sign) while the slider fills the rest.
            var grid = new Grid
            {
                Margin = new Thickness(10, 4, 10, 4),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto")
            };
            row.Children.Add(grid);

            var lowPanel = CreatePercentPanel(0, "Attributes.Row.Low", "PercentLowInput");
            grid.Children.Add(lowPanel);

            var slider = new RalbenorRangeSlider
            {
                Margin = new Thickness(4, 0, 4, 0)
            };
            AutomationProperties.SetAutomationId(slider, "Attributes.Row.Range");
            Grid.SetColumn(slider, 1);
            // The row's DataContext is the item, so window-level values need the ancestor lookup;
            // plain Binding("LocalizationStrings[MidiHeader]") would resolve against the item
            // instead.
            slider.Bind(RalbenorRangeSlider.HeaderTextProperty, CreateWindowBinding("DataContext.LocalizationStrings[MidiHeader]"));
            slider.Bind(RalbenorRangeSlider.IsMidiLearnProperty, CreateWindowBinding("DataContext.AutomationLearning"));
            // These three selection flags and the three Midi text bindings are two-way, so changes
            // made in the slider are written back to the item's MidiHi, MidiMedium and MidiLow
            // objects.
            slider.Bind(RalbenorRangeSlider.IsMidiMaximumSelectedProperty, new Binding("MidiHi.IsSelected", BindingMode.TwoWay));
            slider.Bind(RalbenorRangeSlider.IsMidiMediumSelectedProperty, new Binding("MidiMedium.IsSelected", BindingMode.TwoWay));
            slider.Bind(RalbenorRangeSlider.IsMidiMinimumSelectedProperty, new Binding("MidiLow.IsSelected", BindingMode.TwoWay));
            slider.Bind(RalbenorRangeSlider.SelectedRangeProperty, new Binding("PercentRange", BindingMode.TwoWay));
            // Minimum and Maximum are one-way, so the slider reads its limits from the item but
            // never writes them back, while SelectedRange is two-way.
            slider.Bind(RalbenorRangeSlider.MaximumProperty, new Binding("PercentMax", BindingMode.OneWay));
            slider.Bind(RalbenorRangeSlider.MidiMaximumTextProperty, new Binding("MidiHi.Text", BindingMode.TwoWay));
            slider.Bind(RalbenorRangeSlider.MidiMediumTextProperty, new Binding("MidiMedium.Text", BindingMode.TwoWay));
            slider.Bind(RalbenorRangeSlider.MidiMinimumTextProperty, new Binding("MidiLow.Text", BindingMode.TwoWay));
            slider.Bind(RalbenorRangeSlider.MinimumProperty, new Binding("PercentMin", BindingMode.OneWay));
            slider.Orientation = Orientation.Horizontal;
            BindResource(slider, RalbenorRangeSlider.ThumbBackgroundProperty, "Accent.Primary.Brush");
            grid.Children.Add(slider);

            var highPanel = CreatePercentPanel(2, "Attributes.Row.High", "PercentHiInput");
            grid.Children.Add(highPanel);

            return row;
        }

        private static StackPanel CreatePercentPanel(int column, string automationId, string inputPath)
        {
            var panel = new StackPanel();
            Grid.SetColumn(panel, column);
            panel.VerticalAlignment = VerticalAlignment.Center;
            panel.Orientation = Orientation.Horizontal;

            // Column is set on the panel, not the input, because the panel is the grid child.
            var input = new RalbenorTextBox();
            AutomationProperties.SetAutomationId(input, automationId);
            input.Width = 28;
            input.Height = 24;
            input.MinHeight = 24;
            input.Padding = new Thickness(2, 2, 2, 2);
            input.HorizontalContentAlignment = HorizontalAlignment.Center;
            input.VerticalContentAlignment = VerticalAlignment.Center;
            input.FontSize = 11;
            BindResource(input, TemplatedControl.ForegroundProperty, "Text.Secondary.Brush");
            input.Style = RalbenorTextBoxStyle.Compact;
            // With an Explicit trigger, typing changes only the box; the bound Percent value is
            // written only when UpdateSource is called on this binding, and PercentTextConverter
            // converts between the text and that value in each direction.
            input.Bind(TextBox.TextProperty, new Binding(inputPath, BindingMode.TwoWay)
            {
                UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
                Converter = PercentTextConverter.Instance
            });
            panel.Children.Add(input);

            var percentSign = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11
            };
            BindResource(percentSign, TextBlock.ForegroundProperty, "Text.Secondary.Brush");
            percentSign.Text = "%";
            panel.Children.Add(percentSign);

            return panel;
        }

        private static Binding CreateWindowBinding(string path)
        {
            // FindAncestor with AncestorType Window resolves to the nearest Window above the
            // target, so the path starts at that window's DataContext.
            return new Binding(path, BindingMode.OneWay)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            };
        }

        private static void BindResource(StyledElement target, AvaloniaProperty property, string resourceKey)
        {
            // The resource observable yields the current value and then each later change to that
            // key, so a swapped resource updates the bound brush.
            target.Bind(property, target.GetResourceObservable(resourceKey));
        }
    }
}
