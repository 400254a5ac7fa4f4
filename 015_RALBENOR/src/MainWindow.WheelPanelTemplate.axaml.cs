/*
 * Builds in code the control tree for one wheel panel: a vertical stack with the wheel name, a row
 * of tiles, mode buttons, a speed range fader and a pair of rotation-direction toggles. Most
 * bindings have no explicit source, so they resolve against the DataContext the panel inherits.
 * Localized labels and the MIDI learn flag instead go through a local helper that climbs to the
 * enclosing Window and reads its DataContext. Each section hides itself through its own boolean
 * binding, and the whole panel hides when IsAvailable is false.
 */
using System;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR;

public partial class MainWindow : global::Avalonia.Controls.Window
{
    private partial class Templates
    {
        /// <summary>
        /// The service provider is not used directly here; it is only handed to BuildModeItemsPanel
        /// and BuildModeItem for the mode-button list.
        /// </summary>
        public static object BuildWheelPanel(IServiceProvider serviceProvider)
        {
            // Prefixes the path with "DataContext." and searches up the tree for the nearest
            // Window, so FromWindow("AutomationLearning") reads DataContext.AutomationLearning of
            // that window. These bindings only produce a value once the panel sits inside a
            // Window.
            static Binding FromWindow(string path) => new Binding("DataContext." + path)
            {
                Mode = BindingMode.OneWay,
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            };

            var root = new StackPanel { Orientation = Orientation.Vertical };
            // The panel root is shown only while IsAvailable is true, and hiding it also hides
            // every section below.
            root.Bind(Visual.IsVisibleProperty, new Binding("IsAvailable"));

            // Header with the wheel name
            var headerGrid = new Grid
            {
                Margin = new Thickness(0, 4, 0, 4),
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            root.Children.Add(headerGrid);

            var wheelName = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            // Column 0 is the star column, so the name takes all the width left after the Auto
            // column is sized.
            Grid.SetColumn(wheelName, 0);
            wheelName.Classes.Add("info");
            // A dynamic resource is looked up again when the resource changes, for example on a
            // theme switch, instead of being fixed at build time.
            wheelName.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
            wheelName.Bind(TextBlock.TextProperty, new Binding("WheelName"));
            headerGrid.Children.Add(wheelName);

            // Tiles
            var tileRow = new RalbenorTileRow
            {
                Margin = new Thickness(0, 4, 0, 4),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            tileRow.Bind(RalbenorTileRow.ItemsSourceProperty, new Binding("Tiles"));
            root.Children.Add(tileRow);

            // Mode buttons
            var modeButtons = new ItemsControl
            {
                Margin = new Thickness(-5, 4, 0, 4),
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildModeItemsPanel(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildModeItem(serviceProvider))
            };
            // The list can be hidden by HasModeButtons while its items are still bound.
            modeButtons.Bind(Visual.IsVisibleProperty, new Binding("HasModeButtons"));
            modeButtons.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableModes"));
            root.Children.Add(modeButtons);

            // Speed fader
            var speedPanel = new StackPanel
            {
                Margin = new Thickness(0, 4, 0, 8),
                Orientation = Orientation.Vertical
            };
            speedPanel.Bind(Visual.IsVisibleProperty, new Binding("IsSpeedFaderVisible"));
            root.Children.Add(speedPanel);

            var faderLabel = new TextBlock { Margin = new Thickness(0, 0, 0, 4) };
            faderLabel.Classes.Add("info");
            faderLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
            faderLabel.Bind(TextBlock.TextProperty, new Binding("FaderLabel"));
            speedPanel.Children.Add(faderLabel);

            // The two 56-pixel side columns hold the lower and upper value texts, and the slider
            // gets the rest. For example, a 400-pixel-wide grid loses 20 pixels to the side
            // margins, leaving 380 − 112 = 268 pixels for the slider column.
            var faderGrid = new Grid
            {
                Margin = new Thickness(10, 0, 10, 4),
                ColumnDefinitions = new ColumnDefinitions("56,*,56"),
                RowDefinitions = new RowDefinitions("Auto")
            };
            speedPanel.Children.Add(faderGrid);

            var lowerText = new TextBlock
            {
                Margin = new Thickness(4),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Grid.SetRow(lowerText, 0);
            Grid.SetColumn(lowerText, 0);
            lowerText.Classes.Add("centered");
            lowerText.Classes.Add("info");
            lowerText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
            lowerText.Bind(TextBlock.TextProperty, new Binding("FaderDisplayTextLower"));
            faderGrid.Children.Add(lowerText);

            var speedSlider = new RalbenorRangeSlider
            {
                Margin = new Thickness(4, 0, 4, 0),
                Orientation = Orientation.Horizontal
            };
            // The automation id gives UI automation and tests a fixed handle on the slider,
            // independent of its localized header.
            AutomationProperties.SetAutomationId(speedSlider, "Attributes.Wheel.Speed");
            Grid.SetRow(speedSlider, 0);
            Grid.SetColumn(speedSlider, 1);
            speedSlider.Bind(RalbenorRangeSlider.HeaderTextProperty, FromWindow("LocalizationStrings[MidiHeader]"));
            speedSlider.Bind(RalbenorRangeSlider.IsMidiLearnProperty, FromWindow("AutomationLearning"));
            // The three MIDI selection flags and texts are two-way, so edits made in the slider
            // write back to the MidiHi, MidiMedium and MidiLow objects on the wheel item.
            speedSlider.Bind(RalbenorRangeSlider.IsMidiMaximumSelectedProperty, new Binding("MidiHi.IsSelected", BindingMode.TwoWay));
            speedSlider.Bind(RalbenorRangeSlider.IsMidiMediumSelectedProperty, new Binding("MidiMedium.IsSelected", BindingMode.TwoWay));
            speedSlider.Bind(RalbenorRangeSlider.IsMidiMinimumSelectedProperty, new Binding("MidiLow.IsSelected", BindingMode.TwoWay));
            // The two thumbs write back two-way to SpeedPercent and SpeedPercentUpper. The range
            // limits PercentMin and PercentMax only flow one way, from the wheel item into the
            // slider.
            speedSlider.Bind(RalbenorRangeSlider.LowerSelectedValueProperty, new Binding("SpeedPercent", BindingMode.TwoWay));
            speedSlider.Bind(RalbenorRangeSlider.MaximumProperty, new Binding("PercentMax", BindingMode.OneWay));
            speedSlider.Bind(RalbenorRangeSlider.MidiMaximumTextProperty, new Binding("MidiHi.Text", BindingMode.TwoWay));
            speedSlider.Bind(RalbenorRangeSlider.MidiMediumTextProperty, new Binding("MidiMedium.Text", BindingMode.TwoWay));
            speedSlider.Bind(RalbenorRangeSlider.MidiMinimumTextProperty, new Binding("MidiLow.Text", BindingMode.TwoWay));
            speedSlider.Bind(RalbenorRangeSlider.MinimumProperty, new Binding("PercentMin", BindingMode.OneWay));
            speedSlider.Bind(RalbenorRangeSlider.ThumbBackgroundProperty, new DynamicResourceExtension("Accent.Primary.Brush"));
            speedSlider.Bind(RalbenorRangeSlider.UpperSelectedValueProperty, new Binding("SpeedPercentUpper", BindingMode.TwoWay));
            faderGrid.Children.Add(speedSlider);

            var upperText = new TextBlock
            {
                Margin = new Thickness(4),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetRow(upperText, 0);
            Grid.SetColumn(upperText, 2);
            upperText.Classes.Add("centered");
            upperText.Classes.Add("info");
            upperText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
            upperText.Bind(TextBlock.TextProperty, new Binding("FaderDisplayTextUpper"));
            faderGrid.Children.Add(upperText);

            // Rotation direction
            var directionPanel = new StackPanel
            {
                Margin = new Thickness(-5, 0, 0, 8),
                Orientation = Orientation.Horizontal
            };
            // The direction panel's −5 left margin cancels the first button's 5-pixel left margin,
            // so the CW button lines up with the content above it.
            directionPanel.Bind(Visual.IsVisibleProperty, new Binding("IsCwCcwVisible"));
            root.Children.Add(directionPanel);

            var cwButton = new RalbenorButton
            {
                Margin = new Thickness(5, 0, 5, 0),
                FontSize = 12,
                Mode = RalbenorButtonMode.Toggle
            };
            AutomationProperties.SetAutomationId(cwButton, "Attributes.Wheel.Cw");
            cwButton.Classes.Add("sm");
            cwButton.Bind(RalbenorButton.CommandProperty, new Binding("SelectCwCommand"));
            // The toggled look only follows IsCwSelected; changing the direction is left to
            // SelectCwCommand.
            cwButton.Bind(RalbenorButton.IsToggledProperty, new Binding("IsCwSelected"));
            cwButton.Bind(RalbenorButton.TextProperty, FromWindow("LocalizationStrings[MainAttributesWheelCw]"));
            directionPanel.Children.Add(cwButton);

            var ccwButton = new RalbenorButton
            {
                Margin = new Thickness(5, 0, 5, 0),
                FontSize = 12,
                Mode = RalbenorButtonMode.Toggle
            };
            AutomationProperties.SetAutomationId(ccwButton, "Attributes.Wheel.Ccw");
            ccwButton.Classes.Add("sm");
            ccwButton.Bind(RalbenorButton.CommandProperty, new Binding("SelectCcwCommand"));
            // The "!" prefix negates the bound value, so CCW shows as toggled exactly when
            // IsCwSelected is false. The two buttons therefore never appear toggled together.
            ccwButton.Bind(RalbenorButton.IsToggledProperty, new Binding("!IsCwSelected"));
            ccwButton.Bind(RalbenorButton.TextProperty, FromWindow("LocalizationStrings[MainAttributesWheelCcw]"));
            directionPanel.Children.Add(ccwButton);

            // The root is returned as object, and the caller casts it to the control it needs.
            return root;
        }
    }
}
