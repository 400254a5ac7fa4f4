/*
 * Builds the wheel attributes panel in code, stacking from top to bottom: a name header, a
 * segmented colour ring, a row of mode buttons, a speed range slider with lower and upper value
 * texts, and clockwise and counter-clockwise toggles. Each control takes its data from bindings
 * against the inherited DataContext, so the view itself keeps no state. View-model flags set the
 * visibility of the whole panel and of each section. Localized texts and the MIDI-learn flag are
 * read from the enclosing Window's DataContext through ancestor bindings. The order of the
 * Children.Add calls sets the vertical order.
 */
using RALBENOR.Models;
using RALBENOR.ViewModels;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Avalonia.Views.Editor.Attributes;

public partial class AttributesWheelView : StackPanel {
	public AttributesWheelView() {
		// The `!` indexer creates a binding, so the whole panel collapses whenever IsAvailable is
		// false on the data context.
		this[!IsVisibleProperty] = new Binding("IsAvailable");
		Orientation = Orientation.Vertical;

		var header = new Grid {
			Margin = new Thickness(0, 4, 0, 4),
			ColumnDefinitions = new ColumnDefinitions("*,Auto")
		};
		var wheelName = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
		Grid.SetColumn(wheelName, 0);
		wheelName.Classes.Add("info");
		// Binding to the resource observable rather than reading the brush once keeps the text
		// colour in step when the resource changes.
		wheelName.Bind(TextBlock.ForegroundProperty, wheelName.GetResourceObservable("Text.Primary.Brush"));
		wheelName[!TextBlock.TextProperty] = new Binding("WheelName");
		header.Children.Add(wheelName);
		Children.Add(header);

		var ring = new RalbenorColorWheelRing {
			Margin = new Thickness(0, 8, 0, 12),
			HorizontalAlignment = HorizontalAlignment.Center,
			RingSize = 140,
			RingThickness = 24
		};
		// The ring receives the same collection that drives the mode buttons, along with the
		// selection command and the selected index.
		ring[!RalbenorColorWheelRing.SegmentsProperty] = new Binding("Segments");
		ring[!RalbenorColorWheelRing.SelectSegmentCommandProperty] = new Binding("SelectSegmentCommand");
		ring[!RalbenorColorWheelRing.SelectedIndexProperty] = new Binding("SelectedIndex");
		Children.Add(ring);

		var modes = new ItemsControl {
			Margin = new Thickness(-5, 4, 0, 4),
			ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)MainWindow.ModeTemplates.CreateModeButtonGrid(null!)),
			ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)MainWindow.ModeTemplates.CreateModeButton(null!))
		};
		// Hidden unless AvailableModes holds at least two items.
		modes[!IsVisibleProperty] = new Binding("HasModeButtons");
		modes[!ItemsControl.ItemsSourceProperty] = new Binding("AvailableModes");
		Children.Add(modes);

		var fader = new StackPanel {
			Margin = new Thickness(0, 4, 0, 8),
			Orientation = Orientation.Vertical
		};
		fader[!IsVisibleProperty] = new Binding("IsSpeedFaderVisible");

		var faderLabel = new TextBlock { Margin = new Thickness(0, 0, 0, 4) };
		faderLabel.Classes.Add("info");
		faderLabel.Bind(TextBlock.ForegroundProperty, faderLabel.GetResourceObservable("Text.Primary.Brush"));
		faderLabel[!TextBlock.TextProperty] = new Binding("FaderLabel");
		fader.Children.Add(faderLabel);

		// The outer columns have a fixed width of 56 for the value texts, and the slider takes
		// whatever width is left.
		var faderGrid = new Grid {
			Margin = new Thickness(10, 0, 10, 4),
			ColumnDefinitions = new ColumnDefinitions("56,*,56"),
			RowDefinitions = new RowDefinitions("Auto")
		};

		var lowerText = new TextBlock {
			Margin = new Thickness(4),
			HorizontalAlignment = HorizontalAlignment.Left
		};
		Grid.SetRow(lowerText, 0);
		Grid.SetColumn(lowerText, 0);
		lowerText.Classes.Add("centered");
		lowerText.Classes.Add("info");
		lowerText.Bind(TextBlock.ForegroundProperty, lowerText.GetResourceObservable("Text.Primary.Brush"));
		lowerText[!TextBlock.TextProperty] = new Binding("FaderDisplayTextLower");
		faderGrid.Children.Add(lowerText);

		var speedSlider = new RalbenorRangeSlider { Margin = new Thickness(4, 0, 4, 0) };
		// A stable automation id lets UI automation find this slider regardless of the localized
		// header text.
		AutomationProperties.SetAutomationId(speedSlider, "Attributes.Wheel.Speed");
		Grid.SetRow(speedSlider, 0);
		Grid.SetColumn(speedSlider, 1);
		// The indexer path looks up the key MidiHeader in the window-level LocalizationStrings,
		// not in the wheel's own data context.
		speedSlider[!RalbenorRangeSlider.HeaderTextProperty] = new Binding("DataContext.LocalizationStrings[MidiHeader]") { Mode = BindingMode.OneWay, RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } };
		speedSlider[!RalbenorRangeSlider.IsMidiLearnProperty] = new Binding("DataContext.AutomationLearning") { Mode = BindingMode.OneWay, RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } };
		// The three MIDI selection flags and their texts are TwoWay, so edits made in the slider
		// flow back into MidiHi, MidiMedium and MidiLow.
		speedSlider[!RalbenorRangeSlider.IsMidiMaximumSelectedProperty] = new Binding("MidiHi.IsSelected") { Mode = BindingMode.TwoWay };
		speedSlider[!RalbenorRangeSlider.IsMidiMediumSelectedProperty] = new Binding("MidiMedium.IsSelected") { Mode = BindingMode.TwoWay };
		speedSlider[!RalbenorRangeSlider.IsMidiMinimumSelectedProperty] = new Binding("MidiLow.IsSelected") { Mode = BindingMode.TwoWay };
		// The lower thumb writes SpeedPercent and the upper thumb writes SpeedPercentUpper. Both
		// move within PercentMin and PercentMax, which are bound OneWay.
		speedSlider[!RalbenorRangeSlider.LowerSelectedValueProperty] = new Binding("SpeedPercent") { Mode = BindingMode.TwoWay };
		speedSlider[!RalbenorRangeSlider.MaximumProperty] = new Binding("PercentMax") { Mode = BindingMode.OneWay };
		speedSlider[!RalbenorRangeSlider.MidiMaximumTextProperty] = new Binding("MidiHi.Text") { Mode = BindingMode.TwoWay };
		speedSlider[!RalbenorRangeSlider.MidiMediumTextProperty] = new Binding("MidiMedium.Text") { Mode = BindingMode.TwoWay };
		speedSlider[!RalbenorRangeSlider.MidiMinimumTextProperty] = new Binding("MidiLow.Text") { Mode = BindingMode.TwoWay };
		speedSlider[!RalbenorRangeSlider.MinimumProperty] = new Binding("PercentMin") { Mode = BindingMode.OneWay };
		speedSlider.Orientation = Orientation.Horizontal;
		speedSlider.Bind(RalbenorRangeSlider.ThumbBackgroundProperty, speedSlider.GetResourceObservable("Accent.Primary.Brush"));
		speedSlider[!RalbenorRangeSlider.UpperSelectedValueProperty] = new Binding("SpeedPercentUpper") { Mode = BindingMode.TwoWay };
		faderGrid.Children.Add(speedSlider);

		var upperText = new TextBlock {
			Margin = new Thickness(4),
			HorizontalAlignment = HorizontalAlignment.Right
		};
		Grid.SetRow(upperText, 0);
		Grid.SetColumn(upperText, 2);
		upperText.Classes.Add("centered");
		upperText.Classes.Add("info");
		upperText.Bind(TextBlock.ForegroundProperty, upperText.GetResourceObservable("Text.Primary.Brush"));
		upperText[!TextBlock.TextProperty] = new Binding("FaderDisplayTextUpper");
		faderGrid.Children.Add(upperText);

		fader.Children.Add(faderGrid);
		Children.Add(fader);

		// The -5 left margin cancels the first button's 5-unit left margin, so that button lines
		// up with the panel edge. The mode row uses the same offset.
		var direction = new StackPanel {
			Margin = new Thickness(-5, 0, 0, 8),
			Orientation = Orientation.Horizontal
		};
		direction[!IsVisibleProperty] = new Binding("IsCwCcwVisible");

		var cwButton = new RalbenorButton {
			Margin = new Thickness(5, 0, 5, 0),
			FontSize = 12,
			Mode = RalbenorButtonMode.Toggle
		};
		AutomationProperties.SetAutomationId(cwButton, "Attributes.Wheel.Cw");
		cwButton.Classes.Add("sm");
		// Each toggle runs its own command, and the view model decides how IsCwSelected changes in
		// response.
		cwButton[!RalbenorButton.CommandProperty] = new Binding("SelectCwCommand");
		cwButton[!RalbenorButton.IsToggledProperty] = new Binding("IsCwSelected");
		cwButton[!RalbenorButton.TextProperty] = new Binding("DataContext.LocalizationStrings[MainAttributesWheelCw]") { Mode = BindingMode.OneWay, RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } };
		direction.Children.Add(cwButton);

		var ccwButton = new RalbenorButton {
			Margin = new Thickness(5, 0, 5, 0),
			FontSize = 12,
			Mode = RalbenorButtonMode.Toggle
		};
		AutomationProperties.SetAutomationId(ccwButton, "Attributes.Wheel.Ccw");
		ccwButton.Classes.Add("sm");
		ccwButton[!RalbenorButton.CommandProperty] = new Binding("SelectCcwCommand");
		// The negated path makes this button show the opposite of the clockwise toggle, so exactly
		// one of the two appears pressed.
		ccwButton[!RalbenorButton.IsToggledProperty] = new Binding("!IsCwSelected");
		ccwButton[!RalbenorButton.TextProperty] = new Binding("DataContext.LocalizationStrings[MainAttributesWheelCcw]") { Mode = BindingMode.OneWay, RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } };
		direction.Children.Add(ccwButton);

		Children.Add(direction);
	}
}
