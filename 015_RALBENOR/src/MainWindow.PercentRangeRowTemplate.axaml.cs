/*
 * Builds, in code rather than markup, the visual tree for one percent-range row. The tree is a
 * name label above a three-column grid: a low-value text box, a range slider, and a high-value
 * text box. Most bindings resolve against the row's inherited DataContext. The slider's header
 * text and learn flag instead reach up to the enclosing Window's DataContext. Brushes come from
 * resource lookups, so theme changes flow through without rebuilding the row.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using RALBENOR.Avalonia.Converters;
using RALBENOR.Avalonia.Views.Controls;
using System;

namespace RALBENOR;
#nullable enable
public partial class MainWindow : Window {
  private partial class TemplateBuilders {
    /// <summary>
    /// Each call creates a new, independent tree and returns its root StackPanel. All relative
    /// bindings take effect only once the root receives a DataContext from wherever the template is
    /// applied.
    /// </summary>
    public static object BuildPercentRangeRow(IServiceProvider serviceProvider) {
      var root = new StackPanel();
      // The whole row, label and grid included, is hidden while IsAvailable is false.
      root.Bind(Visual.IsVisibleProperty, new Binding("IsAvailable"));
      root.Orientation = Orientation.Vertical;

      var nameText = new TextBlock();
      root.Children.Add(nameText);
      nameText.Margin = new Thickness(0, 8, 0, 0);
      nameText.Classes.Add("info");
      nameText.Bind(TextBlock.TextProperty, new Binding("Name"));

      var grid = new Grid();
      root.Children.Add(grid);
      grid.Margin = new Thickness(10, 4, 10, 4);
      // With "Auto,*,Auto", the two text-box panels take their natural width and the slider fills
      // whatever width remains between them.
      grid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
      grid.RowDefinitions = new RowDefinitions("Auto");

      var lowPanel = new StackPanel();
      grid.Children.Add(lowPanel);
      Grid.SetColumn(lowPanel, 0);
      lowPanel.VerticalAlignment = VerticalAlignment.Center;
      lowPanel.Orientation = Orientation.Horizontal;
      // The low box edits PercentLowInput, and the high box in column 2 edits PercentHiInput, so
      // the two boxes differ only in id and path.
      lowPanel.Children.Add(CreatePercentTextBox("Attributes.Row.Low", "PercentLowInput"));
      lowPanel.Children.Add(CreatePercentSign());

      var rangeSlider = new RalbenorRangeSlider();
      grid.Children.Add(rangeSlider);
      AutomationProperties.SetAutomationId(rangeSlider, "Attributes.Row.Range");
      Grid.SetColumn(rangeSlider, 1);
      rangeSlider.Margin = new Thickness(4, 0, 4, 0);
      // FindAncestor of type Window makes the binding read the window's DataContext, not the
      // row's. Every row therefore shows the same header text and learn state.
      rangeSlider.Bind(RalbenorRangeSlider.HeaderTextProperty, new Binding("DataContext.LocalizationStrings[MidiHeader]") {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        Mode = BindingMode.OneWay
      });
      rangeSlider.Bind(RalbenorRangeSlider.IsMidiLearnProperty, new Binding("DataContext.AutomationLearning") {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        Mode = BindingMode.OneWay
      });
      // TwoWay lets the slider write back which of the three markers is selected, so the row's
      // MidiHi, MidiMedium and MidiLow objects track the user's choice.
      rangeSlider.Bind(RalbenorRangeSlider.IsMidiMaximumSelectedProperty, new Binding("MidiHi.IsSelected") { Mode = BindingMode.TwoWay });
      rangeSlider.Bind(RalbenorRangeSlider.IsMidiMediumSelectedProperty, new Binding("MidiMedium.IsSelected") { Mode = BindingMode.TwoWay });
      rangeSlider.Bind(RalbenorRangeSlider.IsMidiMinimumSelectedProperty, new Binding("MidiLow.IsSelected") { Mode = BindingMode.TwoWay });
      // Only the selected range is written back to the row. Minimum and Maximum flow one way from
      // PercentMin and PercentMax.
      rangeSlider.Bind(RalbenorRangeSlider.SelectedRangeProperty, new Binding("PercentRange") { Mode = BindingMode.TwoWay });
      rangeSlider.Bind(RalbenorRangeSlider.MaximumProperty, new Binding("PercentMax") { Mode = BindingMode.OneWay });
      rangeSlider.Bind(RalbenorRangeSlider.MidiMaximumTextProperty, new Binding("MidiHi.Text") { Mode = BindingMode.TwoWay });
      rangeSlider.Bind(RalbenorRangeSlider.MidiMediumTextProperty, new Binding("MidiMedium.Text") { Mode = BindingMode.TwoWay });
      rangeSlider.Bind(RalbenorRangeSlider.MidiMinimumTextProperty, new Binding("MidiLow.Text") { Mode = BindingMode.TwoWay });
      rangeSlider.Bind(RalbenorRangeSlider.MinimumProperty, new Binding("PercentMin") { Mode = BindingMode.OneWay });
      rangeSlider.Orientation = Orientation.Horizontal;
      BindResource(rangeSlider, RalbenorRangeSlider.ThumbBackgroundProperty, "Accent.Primary.Brush");

      var highPanel = new StackPanel();
      grid.Children.Add(highPanel);
      Grid.SetColumn(highPanel, 2);
      highPanel.VerticalAlignment = VerticalAlignment.Center;
      highPanel.Orientation = Orientation.Horizontal;
      highPanel.Children.Add(CreatePercentTextBox("Attributes.Row.High", "PercentHiInput"));
      highPanel.Children.Add(CreatePercentSign());

      return root;
    }

    private static RalbenorTextBox CreatePercentTextBox(string automationId, string path) {
      var textBox = new RalbenorTextBox();
      AutomationProperties.SetAutomationId(textBox, automationId);
      // A fixed 28-by-24 size, with MinHeight also set to 24, keeps the box from growing with its
      // text or shrinking below 24.
      textBox.Width = 28;
      textBox.Height = 24;
      textBox.MinHeight = 24;
      textBox.Padding = new Thickness(2, 2, 2, 2);
      textBox.HorizontalContentAlignment = HorizontalAlignment.Center;
      textBox.VerticalContentAlignment = VerticalAlignment.Center;
      textBox.FontSize = 11;
      BindResource(textBox, TemplatedControl.ForegroundProperty, "Text.Secondary.Brush");
      textBox.Style = RalbenorTextBoxStyle.Default;
      // With Explicit, typed text reaches PercentLowInput or PercentHiInput only when UpdateSource
      // is called on this binding. PercentTextConverter converts values in both directions.
      textBox.Bind(TextBox.TextProperty, new Binding(path) {
        Mode = BindingMode.TwoWay,
        UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
        Converter = PercentTextConverter.Instance
      });
      return textBox;
    }

    private static TextBlock CreatePercentSign() {
      var percentSign = new TextBlock();
      percentSign.VerticalAlignment = VerticalAlignment.Center;
      percentSign.FontSize = 11;
      BindResource(percentSign, TextBlock.ForegroundProperty, "Text.Secondary.Brush");
      percentSign.Text = "%";
      return percentSign;
    }

    private static void BindResource(Control control, AvaloniaProperty property, string resourceKey) {
      // GetResourceObservable emits a new value whenever the resource under this key changes, so
      // the property follows theme or resource-dictionary switches.
      control.Bind(property, control.GetResourceObservable(resourceKey));
    }
  }
}
