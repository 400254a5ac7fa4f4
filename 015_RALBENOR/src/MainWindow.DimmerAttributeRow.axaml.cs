/*
 * Builds, in code, one attribute row of Avalonia controls whose bindings resolve against the row's
 * own DataContext. The bindings used are Name, IsAvailable, PercentRange, PercentMin/PercentMax,
 * MidiLow/MidiMedium/MidiHi, IsDimmer and the SetPercentNCommand properties. CreateAttributeRow
 * stacks a name label, a low-input/range-slider/high-input grid and a dimmer button strip, calling
 * the small factory helpers for each repeated piece. Header text, learn mode and tooltips instead
 * go through CreateWindowBinding, which reaches past the row to the enclosing Window's
 * DataContext.
 */
using System;
using System.Globalization;
using System.Timers;
using System.Text.Json;
using Google.Protobuf;
using Input = Avalonia.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using RALBENOR;
using Avalonia.Threading;
using ReactiveUI;
using RALBENOR.Avalonia.Rendering;
using RALBENOR.Avalonia.Model;
using RALBENOR.Avalonia.Managers;
using RALBENOR.Avalonia.Observers;
using RALBENOR.Avalonia.PartyMode;
using RALBENOR.Avalonia.Merge;
using RALBENOR.Avalonia.EmulatorMode;
using RALBENOR.Avalonia.Streaming;
using RALBENOR.Avalonia.Dormerel;
using RALBENOR.Avalonia.Views.Dialogs;
using VstPlugin.Avalonia;
using SkiaSharp;
using RALBENOR.Avalonia.Localization;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Avalonia.Converters;
using RALBENOR.PluginInstall;

namespace RALBENOR
{
    public partial class MainWindow : Window
    {
        private static Control CreateAttributeRow()
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 6
            };
            // The whole row, including slider and buttons, collapses out of layout whenever the
            // row model reports IsAvailable as false.
            row.Bind(Visual.IsVisibleProperty, new Binding("IsAvailable"));

            var nameText = new TextBlock();
            row.Children.Add(nameText);
            Grid.SetRow(nameText, 0);
            Grid.SetColumn(nameText, 0);
            nameText.Classes.Add("info");
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));

            // Three columns: the Auto columns size to the percent inputs, and the star column
            // gives all remaining width to the slider.
            var rangeGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto")
            };
            row.Children.Add(rangeGrid);

            var lowPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Orientation = Orientation.Horizontal
            };
            Grid.SetColumn(lowPanel, 0);
            rangeGrid.Children.Add(lowPanel);
            lowPanel.Children.Add(CreatePercentInput("Attributes.Row.Low", "PercentLowInput"));
            lowPanel.Children.Add(CreatePercentSign());

            var rangeSlider = new RalbenorRangeSlider
            {
                Margin = new Thickness(4, 0, 4, 0)
            };
            rangeGrid.Children.Add(rangeSlider);
            AutomationProperties.SetAutomationId(rangeSlider, "Attributes.Row.Range");
            Grid.SetColumn(rangeSlider, 1);
            rangeSlider.Bind(RalbenorRangeSlider.HeaderTextProperty, CreateWindowBinding("LocalizationStrings[MidiHeader]"));
            rangeSlider.Bind(RalbenorRangeSlider.IsMidiLearnProperty, CreateWindowBinding("AutomationLearning"));
            // The MIDI selection and MIDI text bindings are two-way so edits made on the slider
            // flow back into the MidiLow/MidiMedium/MidiHi models, not only the other way.
            rangeSlider.Bind(RalbenorRangeSlider.IsMidiMaximumSelectedProperty, new Binding("MidiHi.IsSelected") { Mode = BindingMode.TwoWay });
            rangeSlider.Bind(RalbenorRangeSlider.IsMidiMediumSelectedProperty, new Binding("MidiMedium.IsSelected") { Mode = BindingMode.TwoWay });
            rangeSlider.Bind(RalbenorRangeSlider.IsMidiMinimumSelectedProperty, new Binding("MidiLow.IsSelected") { Mode = BindingMode.TwoWay });
            // PercentRange is two-way so dragging the thumbs updates the model, while
            // PercentMin/PercentMax below are one-way because the model alone sets the slider's
            // limits.
            rangeSlider.Bind(RalbenorRangeSlider.SelectedRangeProperty, new Binding("PercentRange") { Mode = BindingMode.TwoWay });
            rangeSlider.Bind(RalbenorRangeSlider.MaximumProperty, new Binding("PercentMax") { Mode = BindingMode.OneWay });
            rangeSlider.Bind(RalbenorRangeSlider.MidiMaximumTextProperty, new Binding("MidiHi.Text") { Mode = BindingMode.TwoWay });
            rangeSlider.Bind(RalbenorRangeSlider.MidiMediumTextProperty, new Binding("MidiMedium.Text") { Mode = BindingMode.TwoWay });
            rangeSlider.Bind(RalbenorRangeSlider.MidiMinimumTextProperty, new Binding("MidiLow.Text") { Mode = BindingMode.TwoWay });
            rangeSlider.Bind(RalbenorRangeSlider.MinimumProperty, new Binding("PercentMin") { Mode = BindingMode.OneWay });
            rangeSlider.Orientation = Orientation.Horizontal;
            // A dynamic resource rather than a fixed brush lets the thumb colour follow runtime
            // theme or resource changes.
            rangeSlider.Bind(RalbenorRangeSlider.ThumbBackgroundProperty, new DynamicResourceExtension("Accent.Primary.Brush"));

            var highPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Orientation = Orientation.Horizontal
            };
            Grid.SetColumn(highPanel, 2);
            rangeGrid.Children.Add(highPanel);
            highPanel.Children.Add(CreatePercentInput("Attributes.Row.High", "PercentHiInput"));
            highPanel.Children.Add(CreatePercentSign());

            // Five columns match the five buttons added below, so each takes an equal share of the
            // width.
            var dimmerGrid = new UniformGrid
            {
                Columns = 5
            };
            row.Children.Add(dimmerGrid);
            dimmerGrid.Bind(Visual.IsVisibleProperty, new Binding("IsDimmer"));
            // Outer edges get zero margin and inner edges 5, so the strip lines up with the row
            // edges and neighbouring buttons sit 10 apart.
            dimmerGrid.Children.Add(CreateDimmerButton(0, new Thickness(0, 0, 5, 0)));
            dimmerGrid.Children.Add(CreateDimmerButton(25, new Thickness(5, 0, 5, 0)));
            dimmerGrid.Children.Add(CreateDimmerButton(50, new Thickness(5, 0, 5, 0)));
            dimmerGrid.Children.Add(CreateDimmerButton(75, new Thickness(5, 0, 5, 0)));
            dimmerGrid.Children.Add(CreateDimmerButton(100, new Thickness(5, 0, 0, 0)));

            return row;
        }

        /// <summary>
        /// Both the low and the high box are built here; only the automation id and the bound model
        /// path differ between them.
        /// </summary>
        private static RalbenorTextBox CreatePercentInput(string automationId, string path)
        {
            var input = new RalbenorTextBox
            {
                Width = 28,
                Height = 24,
                MinHeight = 24,
                Padding = new Thickness(2, 2, 2, 2),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontSize = 11
            };
            AutomationProperties.SetAutomationId(input, automationId);
            input.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            input.Style = RalbenorTextBoxStyle.Compact;
            // With an Explicit trigger, typing does not write to the model; the source updates
            // only when something calls UpdateSource on this binding. PercentTextConverter
            // translates between the text and the bound value in both directions.
            input.Bind(TextBox.TextProperty, new Binding(path)
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
                Converter = PercentTextConverter.Instance
            });
            return input;
        }

        private static TextBlock CreatePercentSign()
        {
            var sign = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11
            };
            sign.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            sign.Text = "%";
            return sign;
        }

        /// <summary>
        /// One button per fixed percentage, with its id, command, label and tooltip key all derived
        /// from that number. For percent 25 this gives id "Attributes.Dimmer.25", command
        /// "SetPercent25Command", text "25%" and tooltip key "MainAttributesDimmer25ToolTip".
        /// </summary>
        private static RalbenorButton CreateDimmerButton(int percent, Thickness margin)
        {
            var button = new RalbenorButton
            {
                Margin = margin
            };
            // InvariantCulture keeps the digits culture-independent, so the generated ids, command
            // names and resource keys stay identical in every locale.
            AutomationProperties.SetAutomationId(button, "Attributes.Dimmer." + percent.ToString(CultureInfo.InvariantCulture));
            button.Classes.Add("sm");
            button.FontSize = 12;
            // The command is looked up by name on the row model, so a percentage with no matching
            // SetPercentNCommand property leaves the button with no command bound.
            button.Bind(RalbenorButton.CommandProperty, new Binding("SetPercent" + percent.ToString(CultureInfo.InvariantCulture) + "Command"));
            button.Text = percent.ToString(CultureInfo.InvariantCulture) + "%";
            button.Bind(ToolTip.TipProperty, CreateWindowBinding("LocalizationStrings[MainAttributesDimmer" + percent.ToString(CultureInfo.InvariantCulture) + "ToolTip]"));
            return button;
        }

        /// <summary>
        /// Prefixing "DataContext." and searching for the nearest Window ancestor makes the path
        /// resolve on the window's view model rather than the row's. For example,
        /// "AutomationLearning" becomes DataContext.AutomationLearning on the window. Until the
        /// control is attached under a Window, there is no ancestor and the binding has no source.
        /// </summary>
        private static Binding CreateWindowBinding(string path)
        {
            // The binding is one-way, so these window-level values only drive the row's controls
            // and are never written back.
            return new Binding("DataContext." + path)
            {
                Mode = BindingMode.OneWay,
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            };
        }
    }
}
