/*
 * Builds in code one row control for the dialog's value list. The row holds a drag grip, the
 * item's Name, From and To values, and a button that removes the item. The text fields read from
 * the DataContext the row inherits. The remove button instead reaches up to the enclosing Window's
 * DataContext for its command and tooltip text. Brushes come from dynamic resources, so they
 * update when the resources change.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace RALBENOR.Dialogs
{
    public partial class CustomFixtureDialog : Window
    {
        /// <summary>
        /// Each call builds a new, independent control tree, so rows share no state.
        /// </summary>
        private static Control CreateValueRow()
        {
            // Column widths are 12 for the grip, 8 as an empty spacer, the rest for the name, 40
            // each for From and To, and 28 for the button. For example, a 300-wide row loses 8 to
            // margins, leaving 292, so the name gets 292 - 128 = 164.
            var row = new Grid
            {
                Margin = new Thickness(4, 6, 4, 6),
                ColumnDefinitions = new ColumnDefinitions("12,8,*,40,40,28")
            };

            var dragHandle = new Projektanker.Icons.Avalonia.Icon
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Value = "fa-solid fa-grip-vertical"
            };
            Grid.SetColumn(dragHandle, 0);
            dragHandle.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            row.Children.Add(dragHandle);

            var nameText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 10,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameText, 2);
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            // TargetNullValue shows "-" when Name is null.
            nameText.Bind(TextBlock.TextProperty, new Binding("Name") { TargetNullValue = "-" });
            row.Children.Add(nameText);

            var fromText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 10
            };
            Grid.SetColumn(fromText, 3);
            fromText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            // From and To have no null fallback, so a null value shows as empty text.
            fromText.Bind(TextBlock.TextProperty, new Binding("From"));
            row.Children.Add(fromText);

            var toText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 10
            };
            Grid.SetColumn(toText, 4);
            toText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            toText.Bind(TextBlock.TextProperty, new Binding("To"));
            row.Children.Add(toText);

            var removeButton = new Button
            {
                Width = 20,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            AutomationProperties.SetAutomationId(removeButton, "CustomFixture.RemoveValue");
            Grid.SetColumn(removeButton, 5);
            removeButton.Classes.Add("iconButton");
            // The command resolves only once the row sits inside a Window, because it is looked up
            // through the ancestor Window's DataContext.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveValueCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // An empty Binding passes the row's own DataContext, the item itself, so the command
            // knows which entry to remove.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            // FallbackValue supplies the tooltip when the path cannot be resolved, such as when
            // there is no Window ancestor.
            removeButton.Bind(ToolTip.TipProperty, new Binding("DataContext.Localization.Strings.DeleteMapping")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
                FallbackValue = "Delete mapping"
            });

            var removeIcon = new Projektanker.Icons.Avalonia.Icon
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Value = "fa-solid fa-trash-can"
            };
            removeIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Text.Tertiary.Brush"));
            removeButton.Content = removeIcon;
            row.Children.Add(removeButton);

            return row;
        }
    }
}
