/*
 * Builds the toolbar above the groups list as an Avalonia DockPanel. It holds a search toggle and
 * field, an add button, a selection chip with select-all and delete buttons, and a note for when
 * the search finds nothing. Each control is docked left in the order it is added. State and
 * commands come from "Panel."-prefixed bindings resolved against the DataContext the toolbar
 * inherits. Localized tooltips and watermarks are read from the DataContext of the nearest Window
 * ancestor.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Xaml.Interactions.Core;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Avalonia.Models;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.Midi;
using ReactiveUI;

namespace RALBENOR;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds only static members; nothing here keeps state between builds, so each call produces a
    /// fresh, independent set of controls.
    /// </summary>
    private class GroupsToolbarBuilder
    {
        /// <summary>
        /// Returns the DockPanel typed as object, so callers place it without depending on the
        /// panel type.
        /// </summary>
        public static object BuildGroupsToolbar(IServiceProvider serviceProvider)
        {
            // With LastChildFill off, the last child is not stretched across the leftover width,
            // and all the left-docked items stay packed at their natural sizes.
            var toolbar = new DockPanel
            {
                Height = 32d,
                LastChildFill = false
            };

            // Button that opens the search field
            var searchOpenButton = new RalbenorButton();
            toolbar.Children.Add(searchOpenButton);
            // Gives the button an automation identifier that does not change with localized text.
            AutomationProperties.SetAutomationId(searchOpenButton, "Groups.SearchOpen");
            searchOpenButton.Width = 32d;
            searchOpenButton.Height = 32d;
            searchOpenButton.MinHeight = 32d;
            DockPanel.SetDock(searchOpenButton, Dock.Left);
            searchOpenButton.Classes.Add("sm");
            searchOpenButton.Classes.Add("square");
            searchOpenButton.Classes.Add("listTool");
            searchOpenButton.Bind(RalbenorButton.CommandProperty, PanelBinding("Panel.OpenSearchCommand"));
            searchOpenButton.Icon = "fa-solid fa-magnifying-glass";
            searchOpenButton.IconSize = 12d;
            // The "!" prefix negates SearchShown, so this button and the search panel below are
            // shown alternately. Their fallbacks (true here, false there) keep the open button
            // visible when the path cannot be resolved.
            searchOpenButton.Bind(Visual.IsVisibleProperty, PanelBinding("!Panel.SearchShown", true));
            searchOpenButton.Bind(ToolTip.TipProperty, LocalizedBinding("GroupsSearchPlaceholder"));

            // Search field
            var searchPanel = new PreferredWidthPanel();
            toolbar.Children.Add(searchPanel);
            DockPanel.SetDock(searchPanel, Dock.Left);
            searchPanel.PreferredWidth = 150d;
            searchPanel.Bind(Visual.IsVisibleProperty, PanelBinding("Panel.SearchShown", false));

            var searchBox = new RalbenorTextBox();
            searchPanel.Children.Add(searchBox);
            AutomationProperties.SetAutomationId(searchBox, "Groups.Search");
            // A zero minimum lets the box shrink to whatever width its panel gives it instead of a
            // larger minimum from styles.
            searchBox.MinWidth = 0d;
            searchBox.Classes.Add("toolbarSearch");
            searchBox.Icon = "fa-solid fa-magnifying-glass";
            searchBox.Bind(Visual.IsVisibleProperty, PanelBinding("Panel.SearchShown", false));
            FocusOnShow.SetIsEnabled(searchBox, true);
            var searchTextBinding = PanelBinding("Panel.SearchText", "");
            // Two-way mode writes each edit back into Panel.SearchText; the empty-string fallback
            // shows a blank box when the path is unresolved.
            searchTextBinding.Mode = BindingMode.TwoWay;
            searchBox.Bind(TextBox.TextProperty, searchTextBinding);
            searchBox.Bind(TextBox.WatermarkProperty, LocalizedBinding("GroupsSearchPlaceholder"));

            // Escape runs CloseSearchCommand only while the key event passes through the search
            // box, that is, while it or a child has focus.
            var closeSearchKeyBinding = new KeyBinding();
            closeSearchKeyBinding.Bind(KeyBinding.CommandProperty, PanelBinding("Panel.CloseSearchCommand"));
            closeSearchKeyBinding.Gesture = KeyGesture.Parse("Escape");
            searchBox.KeyBindings.Add(closeSearchKeyBinding);

            // When the box loses focus, CloseSearchIfEmptyCommand is invoked; whether the search
            // actually closes is left to that command.
            var lostFocusTrigger = new EventTriggerBehavior { EventName = "LostFocus" };
            var closeIfEmptyAction = new InvokeCommandAction();
            closeIfEmptyAction.Bind(InvokeCommandAction.CommandProperty, PanelBinding("Panel.CloseSearchIfEmptyCommand"));
            lostFocusTrigger.Actions.Add(closeIfEmptyAction);
            Interaction.GetBehaviors(searchBox).Add(lostFocusTrigger);

            // Add button
            var addButton = new RalbenorButton();
            toolbar.Children.Add(addButton);
            AutomationProperties.SetAutomationId(addButton, "Groups.Add");
            addButton.Width = 32d;
            addButton.Height = 32d;
            addButton.MinHeight = 32d;
            addButton.Margin = new Thickness(4d, 0d, 0d, 0d);
            DockPanel.SetDock(addButton, Dock.Left);
            addButton.Classes.Add("sm");
            addButton.Classes.Add("square");
            addButton.Classes.Add("fill");
            addButton.Bind(RalbenorButton.CommandProperty, PanelBinding("Panel.NewCommand"));
            addButton.Icon = "fa-solid fa-plus";
            addButton.IconSize = 12d;
            // CanAdd falls back to true, so the button stays enabled if the path is unresolved.
            addButton.Bind(InputElement.IsEnabledProperty, PanelBinding("Panel.CanAdd", true));
            // ShowOnDisabled keeps the AddTip text available on hover even after CanAdd disables
            // the button.
            ToolTip.SetShowOnDisabled(addButton, true);
            addButton.Bind(ToolTip.TipProperty, PanelBinding("Panel.AddTip", ""));

            // Selection tools
            var selectionPanel = new StackPanel();
            toolbar.Children.Add(selectionPanel);
            selectionPanel.Margin = new Thickness(4d, 0d, 0d, 0d);
            DockPanel.SetDock(selectionPanel, Dock.Left);
            selectionPanel.Orientation = Orientation.Horizontal;
            selectionPanel.Spacing = 4d;
            // The "idle" class is on whenever HasSelection is false, including the unresolved case
            // through the true fallback; the style below reacts to it.
            selectionPanel.BindClass("idle", PanelBinding("!Panel.HasSelection", true), null);

            // Registered on selectionPanel itself, this style gives every TextBlock descendant of
            // an idle StackPanel the tertiary brush. That dims the chip's count text while nothing
            // is selected.
            var idleTextStyle = new Style(x => x.OfType<StackPanel>().Class("idle").Descendant().OfType<TextBlock>());
            idleTextStyle.Add(new Setter
            {
                Property = TextBlock.ForegroundProperty,
                Value = new DynamicResourceExtension("Text.Tertiary.Brush")
            });
            selectionPanel.Styles.Add(idleTextStyle);

            var selectionChip = new Border();
            selectionPanel.Children.Add(selectionChip);
            selectionChip.Classes.Add("selectionChip");

            var chipContent = new StackPanel();
            selectionChip.Child = chipContent;

            var selectedCountText = new TextBlock();
            chipContent.Children.Add(selectedCountText);
            // The count arrives as finished text from the panel, so no formatting happens here.
            selectedCountText.Bind(TextBlock.TextProperty, PanelBinding("Panel.SelectedCountText", ""));

            var clearSelectionButton = new RalbenorButton();
            chipContent.Children.Add(clearSelectionButton);
            AutomationProperties.SetAutomationId(clearSelectionButton, "Groups.PickedClear");
            clearSelectionButton.Classes.Add("xs");
            clearSelectionButton.Bind(RalbenorButton.CommandProperty, PanelBinding("Panel.ClearSelectionCommand"));
            clearSelectionButton.Icon = "fa-solid fa-xmark";
            clearSelectionButton.Bind(ToolTip.TipProperty, LocalizedBinding("AutomationListClearSelectionToolTip"));

            var selectAllButton = new RalbenorButton();
            selectionPanel.Children.Add(selectAllButton);
            AutomationProperties.SetAutomationId(selectAllButton, "Groups.SelectAll");
            selectAllButton.Width = 32d;
            selectAllButton.Height = 32d;
            selectAllButton.Classes.Add("sm");
            selectAllButton.Classes.Add("square");
            selectAllButton.Classes.Add("listTool");
            // Adds the "allSelected" class while every shown item is selected, so styles can mark
            // the select-all button as already applied.
            selectAllButton.BindClass("allSelected", PanelBinding("Panel.AllShownSelected", false), null);
            selectAllButton.Bind(RalbenorButton.CommandProperty, PanelBinding("Panel.SelectAllCommand"));
            selectAllButton.Icon = "fa-solid fa-check-double";
            selectAllButton.IconSize = 12d;
            selectAllButton.Bind(ToolTip.TipProperty, PanelBinding("Panel.SelectAllTip", ""));

            var deleteButton = new RalbenorButton();
            selectionPanel.Children.Add(deleteButton);
            AutomationProperties.SetAutomationId(deleteButton, "Groups.Delete");
            deleteButton.Width = 32d;
            deleteButton.Height = 32d;
            deleteButton.Classes.Add("sm");
            deleteButton.Classes.Add("square");
            deleteButton.Classes.Add("listTool");
            deleteButton.Classes.Add("delete");
            deleteButton.Bind(RalbenorButton.CommandProperty, PanelBinding("Panel.DeleteSelectedCommand"));
            deleteButton.Icon = "fa-solid fa-trash";
            deleteButton.IconSize = 14d;
            deleteButton.Bind(ToolTip.TipProperty, LocalizedBinding("GroupsDeletePickedToolTip"));

            // Note shown when the search has no matches
            var noMatchesText = new TextBlock();
            // Added last, so it sits to the right of the selection tools; with LastChildFill off
            // it keeps its natural width.
            toolbar.Children.Add(noMatchesText);
            noMatchesText.Margin = new Thickness(8d, 0d, 0d, 0d);
            noMatchesText.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(noMatchesText, Dock.Left);
            noMatchesText.FontSize = 12d;
            // A dynamic resource binding re-reads the brush when the resource changes, for example
            // on a theme switch.
            noMatchesText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            noMatchesText.Bind(Visual.IsVisibleProperty, PanelBinding("Panel.HasNoMatches", false));
            noMatchesText.Bind(TextBlock.TextProperty, PanelBinding("Panel.NoMatchesText", ""));

            return toolbar;
        }

        /// <summary>
        /// Wraps a path relative to the DataContext. A fallback is set only when one is given:
        /// PanelBinding("Panel.CanAdd", true) gets FallbackValue true, while
        /// PanelBinding("Panel.NewCommand") keeps the binding's own default.
        /// </summary>
        private static Binding PanelBinding(string path, object fallbackValue = null)
        {
            var binding = new Binding(path);
            // A null argument therefore means "no fallback", so null itself can never be passed as
            // a fallback value.
            if (fallbackValue != null)
                binding.FallbackValue = fallbackValue;
            return binding;
        }

        private static Binding LocalizedBinding(string key)
        {
            // The key is pasted unquoted into an indexer path. "GroupsSearchPlaceholder" becomes
            // "DataContext.LocalizationStrings[GroupsSearchPlaceholder]", read from the first
            // Window found up the tree. Until the control has a Window ancestor, the binding has
            // nothing to resolve and sets no fallback.
            return new Binding("DataContext.LocalizationStrings[" + key + "]")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            };
        }
    }
}
