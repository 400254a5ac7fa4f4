/*
 * Builds, in code, one row of the trigger list in the preferences dialog, along with the item
 * template for that row's mode choice. BuildTriggerRow lays out a colour swatch, an editable name,
 * a read-only frequency range, a gain slider, a mode choice or beat label, and a remove button on
 * one grid. Each binding reads the trigger item that is the row's DataContext. The only exceptions
 * are the beat label, which reads the dialog window's strings, and the remove button, which
 * reaches the list's view model. IsAutoBeat decides which of the column-8 controls shows and
 * whether the row can be removed.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using RALBENOR.Audio;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Utils;

namespace RALBENOR.Dialogs;

public partial class PreferencesDialog : Window, IAvaloniaDialogWindowSizeWorkaround
{
    private partial class ListItemTemplates
    {
        /// <summary>
        /// Each call creates a new set of controls for one row and hands back only the outer
        /// Border. The trigger item bound to it must expose HexColor, Name, FreqFrom, FreqTo, Gain,
        /// Mode, IsAutoBeat and Index.
        /// </summary>
        public static object BuildTriggerRow(IServiceProvider serviceProvider)
        {
            // The top margin of 4 keeps stacked rows apart, and the corner radius rounds the row's
            // outline.
            var rowBorder = new Border
            {
                Margin = new Thickness(0, 4, 0, 0),
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                CornerRadius = new CornerRadius(4)
            };

            // The odd columns 1, 3, 5, 7 and 9 are 8-wide gaps. Content sits in columns 0, 2, 4,
            // 6, 8 and 10, and the star column 6 takes all leftover width, so the gain slider
            // stretches with the dialog.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("20,8,Auto,8,Auto,8,*,8,Auto,8,Auto")
            };
            rowBorder.Child = grid;

            var colorSwatch = new Border
            {
                Width = 12,
                Height = 12
            };
            Grid.SetColumn(colorSwatch, 0);
            // The swatch's fill follows the trigger's HexColor value, so a colour change in the
            // model shows here without rebuilding the row.
            colorSwatch.Bind(Border.BackgroundProperty, new Binding("HexColor"));
            colorSwatch.CornerRadius = new CornerRadius(3);
            grid.Children.Add(colorSwatch);

            var nameTextBox = new TextBox();
            AutomationProperties.SetAutomationId(nameTextBox, "Settings.Trigger.Name");
            Grid.SetColumn(nameTextBox, 2);
            nameTextBox.Width = 100;
            nameTextBox.Classes.Add("sm");
            nameTextBox.FontSize = 12;
            // With PropertyChanged, every keystroke writes Name back to the trigger, rather than
            // only when the box loses focus.
            nameTextBox.Bind(TextBox.TextProperty, new Binding("Name")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            grid.Children.Add(nameTextBox);

            var frequencyPanel = new StackPanel();
            Grid.SetColumn(frequencyPanel, 4);
            frequencyPanel.VerticalAlignment = VerticalAlignment.Center;
            frequencyPanel.Orientation = Orientation.Horizontal;
            frequencyPanel.Spacing = 0;
            grid.Children.Add(frequencyPanel);

            var freqFromText = new TextBlock { FontSize = 11 };
            freqFromText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            // StringFormat appends the unit. For example, FreqFrom 60 and FreqTo 250 read "60Hz -
            // 250Hz" together with the separator.
            freqFromText.Bind(TextBlock.TextProperty, new Binding("FreqFrom") { StringFormat = "{0}Hz" });
            frequencyPanel.Children.Add(freqFromText);

            var separatorText = new TextBlock { FontSize = 11 };
            separatorText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            separatorText.Text = " - ";
            frequencyPanel.Children.Add(separatorText);

            var freqToText = new TextBlock { FontSize = 11 };
            freqToText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            freqToText.Bind(TextBlock.TextProperty, new Binding("FreqTo") { StringFormat = "{0}Hz" });
            frequencyPanel.Children.Add(freqToText);

            var gainSlider = new Slider();
            AutomationProperties.SetAutomationId(gainSlider, "Settings.Trigger.Gain");
            Grid.SetColumn(gainSlider, 6);
            gainSlider.VerticalAlignment = VerticalAlignment.Center;
            gainSlider.Maximum = 100;
            gainSlider.Minimum = 0;
            // The slider keeps Value within 0 to 100, so the two-way binding writes back only
            // gains in that range.
            gainSlider.Bind(RangeBase.ValueProperty, new Binding("Gain") { Mode = BindingMode.TwoWay });
            grid.Children.Add(gainSlider);

            var modeComboBox = new ComboBox();
            AutomationProperties.SetAutomationId(modeComboBox, "Settings.Trigger.Mode");
            Grid.SetColumn(modeComboBox, 8);
            modeComboBox.VerticalAlignment = VerticalAlignment.Center;
            modeComboBox.Classes.Add("sm");
            // The "!" negates IsAutoBeat. This combo and beatText share column 8 with opposite
            // visibility, so for a given IsAutoBeat value only one of them shows.
            modeComboBox.Bind(Visual.IsVisibleProperty, new Binding("!IsAutoBeat"));
            modeComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Mode") { Mode = BindingMode.TwoWay });
            // The engine's two modes: a level follower, or a beat detector on the trigger's band.
            modeComboBox.Items.Add(TriggerMode.Level);
            modeComboBox.Items.Add(TriggerMode.Beat);
            // Every entry is drawn by BuildTriggerModeItem. The lambda ignores its arguments, and
            // the TextBlock it builds takes the mode value as its DataContext.
            modeComboBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildTriggerModeItem(serviceProvider));
            grid.Children.Add(modeComboBox);

            var beatText = new TextBlock();
            Grid.SetColumn(beatText, 8);
            beatText.VerticalAlignment = VerticalAlignment.Center;
            beatText.FontSize = 11;
            beatText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            beatText.Bind(Visual.IsVisibleProperty, new Binding("IsAutoBeat"));
            // The label text comes from the dialog-level localization strings, reached through the
            // dialog window, because the row's own DataContext is the trigger.
            beatText.Bind(TextBlock.TextProperty, new Binding("DataContext.LocalizationStrings[SettingsTriggerBeat]")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            grid.Children.Add(beatText);

            var removeButton = new RalbenorButton();
            AutomationProperties.SetAutomationId(removeButton, "Settings.Trigger.Remove");
            Grid.SetColumn(removeButton, 10);
            removeButton.Classes.Add("sm");
            removeButton.Classes.Add("danger");
            // The command is found by walking up to the nearest ItemsControl and casting its
            // DataContext to PreferencesModelView. A binding built in code has no XAML namespace
            // map, so TypeResolver supplies the types: "ItemsControl" resolves to ItemsControl,
            // and any other name resolves to PreferencesModelView.
            removeButton.Bind(RalbenorButton.CommandProperty, new Binding("$parent[ItemsControl].((local:PreferencesModelView)DataContext).RemoveTriggerCommand")
            {
                TypeResolver = (_, name) => name == nameof(ItemsControl) ? typeof(ItemsControl) : typeof(PreferencesModelView)
            });
            // The trigger's Index goes to RemoveTriggerCommand as its parameter, which identifies
            // the row to remove.
            removeButton.Bind(RalbenorButton.CommandParameterProperty, new Binding("Index"));
            removeButton.Icon = "fa-solid fa-xmark";
            // The icon draws no glyph here (the icon package's stand-in), so the button shows a text.
            removeButton.Text = "x";
            // Auto-beat triggers hide this button, so their rows offer no remove action.
            removeButton.Bind(Visual.IsVisibleProperty, new Binding("!IsAutoBeat"));
            grid.Children.Add(removeButton);

            // Only the Border is returned. The grid and every control are reached through its
            // Child.
            return rowBorder;
        }

        /// <summary>One mode entry of a trigger row's mode choice: the mode's name.</summary>
        public static object BuildTriggerModeItem(IServiceProvider serviceProvider)
        {
            var modeText = new TextBlock { FontSize = 12 };
            // "." binds to the DataContext itself, which is the TriggerMode value, so the entry
            // shows that value as text, such as Level or Beat.
            modeText.Bind(TextBlock.TextProperty, new Binding("."));
            return modeText;
        }
    }
}
