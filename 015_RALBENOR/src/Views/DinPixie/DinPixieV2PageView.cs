/*
 * Builds in code the control for one setting row: a three-row grid with a header holding a label
 * and status note, a middle row holding one editor, and a last row holding an error. Every element
 * binds by property name to the data context the row receives, so one tree shape serves every kind
 * of setting. A choice list, a number box and a toggle are all created. Only the one matching the
 * context's Kind stays visible, so a change of Kind needs no rebuild.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.ViewModels.DinPixieV2;

namespace RALBENOR.Views.DinPixie
{
    public partial class DinPixieV2PageView : UserControl
    {
        /// <summary>
        /// Returns a new tree on each call, so no control is shared between rows.
        /// </summary>
        private static Control BuildSettingRow()
        {
            // Row heights are *,Auto,Auto and the header is pinned to the bottom of the first row.
            // This keeps the editors level across rows whose labels wrap to different heights.
            var row = new Grid
            {
                Margin = new Thickness(0, 0, 8, 0),
                RowDefinitions = new RowDefinitions("*,Auto,Auto")
            };

            var header = new WrapPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Orientation = Orientation.Horizontal
            };
            Grid.SetRow(header, 0);
            row.Children.Add(header);

            var label = new TextBlock { Margin = new Thickness(0, 0, 8, 0) };
            label.Classes.Add("fieldLabel");
            label.Bind(Visual.IsVisibleProperty, new Binding("HasLabel"));
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            header.Children.Add(label);

            var status = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            status.Bind(ToolTip.TipProperty, new Binding("StatusText"));
            // The status note shows only when HasStatus is true and ErrorText is null or empty, so
            // an error hides it rather than both appearing. For example, HasStatus true with
            // ErrorText "x" gives And(true, false), which hides the note.
            status.Bind(Visual.IsVisibleProperty, new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings =
                {
                    new Binding("HasStatus"),
                    new Binding("ErrorText") { Converter = StringConverters.IsNullOrEmpty }
                }
            });
            header.Children.Add(status);

            var dot = new Ellipse
            {
                Width = 6,
                Height = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The fill follows the resource lookup, so redefining that brush, as in a theme
            // change, recolours the dot without rebuilding it.
            dot.Bind(Shape.FillProperty, dot.GetResourceObservable("Accent.Primary.Brush"));
            status.Children.Add(dot);

            var statusText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            };
            statusText.Classes.Add("fieldNote");
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            status.Children.Add(statusText);

            // A Panel places all children in the same cell, so the three editors overlap and
            // visibility alone decides which one is seen. Binding IsEnabled here disables
            // whichever editor is showing.
            var editors = new Panel { Margin = new Thickness(0, 4, 0, 0) };
            Grid.SetRow(editors, 1);
            editors.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
            row.Children.Add(editors);

            var choice = new RalbenorComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetAutomationId(choice, "DinPixie.Setting.Choice");
            choice.Classes.Add("sm");
            // ObjectConverters.Equal compares Kind with the parameter, so this editor appears only
            // for choice rows; the number and toggle editors use the same test with their own
            // kinds.
            choice.Bind(Visual.IsVisibleProperty, new Binding("Kind")
            {
                Converter = ObjectConverters.Equal,
                ConverterParameter = DinPixieV2RowKind.Choice
            });
            choice.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
            choice.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOption"));
            // Each option of type DinPixieListItem is drawn by BuildListItem.
            choice.ItemTemplate = new FuncDataTemplate<DinPixieListItem>((_, _) => BuildListItem());
            editors.Children.Add(choice);

            var number = new RalbenorNumericUpDown
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                DecimalPlaces = 0
            };
            AutomationProperties.SetAutomationId(number, "DinPixie.Setting.Number");
            number.Classes.Add("sm");
            number.Bind(Visual.IsVisibleProperty, new Binding("Kind")
            {
                Converter = ObjectConverters.Equal,
                ConverterParameter = DinPixieV2RowKind.Number
            });
            // Maximum, Minimum and Unit are bound OneTime, so later changes to them on the context
            // are not picked up. Value is bound TwoWay and follows edits in both directions.
            number.Bind(RalbenorNumericUpDown.MaximumProperty, new Binding("Maximum") { Mode = BindingMode.OneTime });
            number.Bind(RalbenorNumericUpDown.MinimumProperty, new Binding("Minimum") { Mode = BindingMode.OneTime });
            number.Bind(RalbenorNumericUpDown.UnitProperty, new Binding("Unit") { Mode = BindingMode.OneTime });
            number.Bind(RalbenorNumericUpDown.ValueProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            editors.Children.Add(number);

            var toggle = new RalbenorToggle
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetAutomationId(toggle, "DinPixie.Setting.Toggle");
            // TwoWay writes the toggle's state back to IsOn as well as reading it.
            toggle.Bind(RalbenorToggle.EnabledProperty, new Binding("IsOn") { Mode = BindingMode.TwoWay });
            toggle.Bind(Visual.IsVisibleProperty, new Binding("Kind")
            {
                Converter = ObjectConverters.Equal,
                ConverterParameter = DinPixieV2RowKind.Toggle
            });
            editors.Children.Add(toggle);

            var warning = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
            Grid.SetRow(warning, 2);
            warning.Classes.Add("fieldNote");
            warning.Classes.Add("warn");
            // Shown only when ErrorText has text, which is the exact opposite of the status note's
            // second condition.
            warning.Bind(Visual.IsVisibleProperty, new Binding("ErrorText") { Converter = StringConverters.IsNotNullOrEmpty });
            warning.Bind(TextBlock.TextProperty, new Binding("ErrorText"));
            row.Children.Add(warning);

            return row;
        }
    }
}
