/*
 * Builds, in code rather than markup, the item templates and items panel for the window's lists: a
 * clickable group-member row, a plain translation text block, and a stack panel with 10-unit
 * spacing. Each row binds its display data to its own item, but reaches its commands and the
 * hidden-on-main tooltip through the enclosing ItemsControl's DataContext. When the pointer enters
 * a row, SpotlightCommand runs with the row's item, and when it leaves, the command runs without a
 * parameter. A click runs ToggleCommand with the item. The templates are static fields shared by
 * every list that uses them, and each call to the build functions makes a fresh set of controls.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Xaml.Interactions.Core;
using Avalonia.Xaml.Interactivity;
using FontIcon = Projektanker.Icons.Avalonia.Icon;

namespace RALBENOR
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both template arguments are ignored, so the row's bindings resolve against whatever item
        /// becomes its DataContext.
        /// </summary>
        public static readonly FuncDataTemplate<object> GroupMemberRowTemplate =
            new FuncDataTemplate<object>((_, _) => BuildGroupMemberRow());

        public static readonly FuncDataTemplate<object> TranslationTemplate =
            new FuncDataTemplate<object>((_, _) => BuildTranslationText());

        public static readonly ITemplate<Panel?> SpacedItemsPanel =
            new FuncTemplate<Panel?>(BuildSpacedPanel);

        /// <summary>
        /// Binds to a member of the enclosing ItemsControl's DataContext, so per-item rows reach
        /// commands and strings owned by the list's view model rather than by the item. The logical tree
        /// is searched, as the row's trigger actions, which are no visuals, sit in it too.
        /// </summary>
        private static Binding ItemsControlContext(string member) =>
            new Binding("DataContext." + member)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl),
                    Tree = TreeType.Logical
                }
            };

        /// <summary>
        /// On enter (passItem true) the action receives the row's item, while on exit it leaves
        /// CommandParameter unset.
        /// </summary>
        private static EventTriggerBehavior SpotlightTrigger(string eventName, bool passItem)
        {
            var trigger = new EventTriggerBehavior { EventName = eventName };
            var action = new InvokeCommandAction();
            action.Bind(InvokeCommandAction.CommandProperty, ItemsControlContext("SpotlightCommand"));
            if (passItem)
                action.Bind(InvokeCommandAction.CommandParameterProperty, new Binding());
            trigger.Actions.Add(action);
            return trigger;
        }

        private static Control BuildGroupMemberRow()
        {
            var row = new Button();
            AutomationProperties.SetAutomationId(row, "Group.Members.Row");
            row.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
            row.Classes.Add("memberRow");
            row.Bind(Button.CommandProperty, ItemsControlContext("ToggleCommand"));
            // Hands the item itself to ToggleCommand, the same way the spotlight trigger does.
            row.Bind(Button.CommandParameterProperty, new Binding());

            var behaviors = Interaction.GetBehaviors(row);
            behaviors.Add(SpotlightTrigger("PointerEntered", true));
            behaviors.Add(SpotlightTrigger("PointerExited", false));

            // The columns hold the check box, the name, the hidden marker and the address, in that
            // order. Only the name column is star-sized, so it takes the leftover width and trims
            // with an ellipsis, while the other columns keep their natural size.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
            row.Content = grid;

            var check = new Border { VerticalAlignment = VerticalAlignment.Center };
            check.Classes.Add("check");
            // The "on" class is added or removed as IsMember changes, so styles keyed on it can
            // restyle the box.
            check.BindClass("on", new Binding("IsMember"), null);
            var checkIcon = new FontIcon
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 8,
                Value = "fa-solid fa-check"
            };
            // Taking the brush from a resource observable keeps the icon in step if the resource
            // is replaced later.
            checkIcon.Bind(TemplatedControl.ForegroundProperty, checkIcon.GetResourceObservable("Text.Primary.Brush"));
            checkIcon.Bind(Visual.IsVisibleProperty, new Binding("IsMember"));
            check.Child = checkIcon;
            grid.Children.Add(check);

            var name = new TextBlock
            {
                Margin = new Thickness(10, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("Text.Primary.Brush"));
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(name);

            // A transparent background makes the padded area hit-testable, so the tooltip also
            // appears when the pointer is between the edge and the icon.
            var hidden = new Border
            {
                Margin = new Thickness(0, 0, 4, 0),
                Padding = new Thickness(2),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent
            };
            Grid.SetColumn(hidden, 2);
            hidden.Bind(Visual.IsVisibleProperty, new Binding("IsHiddenOnMain"));
            // The tooltip text comes from the list's view model, not from the item.
            hidden.Bind(ToolTip.TipProperty, ItemsControlContext("HiddenOnMainTip"));
            var hiddenIcon = new FontIcon
            {
                FontSize = 10,
                Value = "fa-solid fa-eye-slash"
            };
            hiddenIcon.Bind(TemplatedControl.ForegroundProperty, hiddenIcon.GetResourceObservable("Text.Tertiary.Brush"));
            hidden.Child = hiddenIcon;
            grid.Children.Add(hidden);

            var address = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11
            };
            Grid.SetColumn(address, 3);
            address.Bind(TextBlock.ForegroundProperty, address.GetResourceObservable("Text.Tertiary.Brush"));
            address.Bind(TextBlock.TextProperty, new Binding("Address"));
            grid.Children.Add(address);

            return row;
        }

        private static Control BuildTranslationText()
        {
            // The transparent background makes the whole block, not just the glyphs, respond to
            // the pointer.
            var text = new TextBlock { Background = Brushes.Transparent };
            text.Bind(TextBlock.TextProperty, new Binding("Translation"));
            return text;
        }

        private static Panel BuildSpacedPanel()
        {
            var panel = new StackPanel();
            // Template priority sets the default spacing, and a local value can still override it.
            panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
            return panel;
        }
    }
}
