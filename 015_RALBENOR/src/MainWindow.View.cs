/*
 * Builds in code the panels and templates that the main window's lists use to lay out and draw
 * their items. Three panel templates give a virtualizing vertical stack, a horizontal wrap and a
 * two-column grid. A control template wraps content in a rounded border, and two data templates
 * build a program list row and a palette filter button. Rows and buttons read per-item values from
 * their own DataContext and reach the enclosing ListBox or Window through AncestorBinding for
 * shared commands, locks and localized text.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using RALBENOR.Avalonia;

namespace RALBENOR;

public partial class MainWindow : Window {
    private partial class ListTemplates {
        public static readonly ITemplate<Panel?> VerticalItemsPanel = new FuncTemplate<Panel?>(CreateVerticalItemsPanel);
        /// <summary>
        /// The true argument lets the list reuse built rows for other items. This works because
        /// each per-item value comes through a binding that follows the DataContext rather than
        /// being set once at build time.
        /// </summary>
        public static readonly IDataTemplate ProgramListItemTemplate = new FuncDataTemplate<object>((_, _) => CreateProgramListItem(), true);
        public static readonly IControlTemplate RoundedContentTemplate = new FuncControlTemplate((_, _) => CreateRoundedContent());
        public static readonly ITemplate<Panel?> WrapItemsPanel = new FuncTemplate<Panel?>(CreateWrapItemsPanel);
        public static readonly IDataTemplate PaletteFilterTemplate = new FuncDataTemplate<object>((_, _) => CreatePaletteFilterButton(), true);
        public static readonly ITemplate<Panel?> TwoColumnItemsPanel = new FuncTemplate<Panel?>(CreateTwoColumnItemsPanel);

        public static Panel? CreateVerticalItemsPanel() {
            return new VirtualizingStackPanel {
                Orientation = Orientation.Vertical
            };
        }

        public static Control CreateProgramListItem() {
            RalbenorListItem item = new();
            // The label is read from the Window's DataContext through the indexer entry keyed
            // Delete, so every row shows the same text.
            item.Bind(RalbenorListItem.DeleteTextProperty, AncestorBinding("DataContext.LocalizationStrings[Delete]", typeof(Window), BindingMode.OneWay));
            item.Cursor = new Cursor(StandardCursorType.Hand);
            item.HorizontalAlignment = HorizontalAlignment.Stretch;
            item.Bind(RalbenorListItem.CommitRenameCommandProperty, new Binding("RenameCommand"));
            // The delete command sits on the ListBox's DataContext, not on the program item. The
            // row's Id, bound next, is passed as its parameter, so one shared command serves every
            // row.
            item.Bind(RalbenorListItem.DeleteCommandProperty, AncestorBinding("DataContext.ProgramViewModel.DeleteProgramCommand", typeof(ListBox), BindingMode.Default));
            item.Bind(RalbenorListItem.DeleteCommandParameterProperty, new Binding("Id"));
            // The delete lock and the double-click rename lock both follow the same IsLiveLocked
            // flag on the ListBox's DataContext.
            item.Bind(RalbenorListItem.IsDeleteLockedProperty, AncestorBinding("DataContext.IsLiveLocked", typeof(ListBox), BindingMode.OneWay));
            item.Bind(RalbenorListItem.IsDoubleClickRenameLockedProperty, AncestorBinding("DataContext.IsLiveLocked", typeof(ListBox), BindingMode.OneWay));
            item.IsDraggable = true;
            item.Bind(RalbenorListItem.IsMidiLearnActiveProperty, AncestorBinding("DataContext.AutomationLearning", typeof(Window), BindingMode.OneWay));
            item.IsMidiLearnEnabled = true;
            item.Bind(RalbenorListItem.RenameTextProperty, AncestorBinding("DataContext.LocalizationStrings[Rename]", typeof(Window), BindingMode.OneWay));
            // TwoWay lets the row write this flag back to its program item, unlike the OneWay
            // bindings around it.
            item.Bind(RalbenorListItem.IsMidiLearnTargetProperty, new Binding("IsMidiLearnTarget") { Mode = BindingMode.TwoWay });
            item.IsRenameable = true;
            // The page's Rename asks for the naming box through the program's IsRenaming.
            item.Bind(RalbenorListItem.IsEditingProperty, new Binding("IsRenaming") { Mode = BindingMode.TwoWay });
            // Selection flows only from the program item into the row; a change on the row is not
            // written back through this binding.
            item.Bind(RalbenorListItem.IsSelectedProperty, new Binding("Selected") { Mode = BindingMode.OneWay });
            item.Bind(RalbenorListItem.MidiAssignmentProperty, new Binding("Midi.Text") { Mode = BindingMode.OneWay });
            item.Bind(RalbenorListItem.TextProperty, new Binding("Name"));
            return item;
        }

        public static Control CreateRoundedContent() {
            Border border = new() {
                CornerRadius = new global::Avalonia.CornerRadius(11d, 11d, 11d, 11d)
            };
            // TemplateBinding passes the templated control's Background and Padding to the border,
            // so styling the control styles the border. The corner radius stays fixed at 11 on
            // every corner.
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            border.Bind(Border.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

            ContentPresenter presenter = new() {
                VerticalAlignment = VerticalAlignment.Center
            };
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            border.Child = presenter;
            return border;
        }

        public static Panel? CreateWrapItemsPanel() {
            return new WrapPanel {
                Orientation = Orientation.Horizontal
            };
        }

        public static Control CreatePaletteFilterButton() {
            Button button = new();
            button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
            button.Classes.Add("paletteFilter");
            // Adds the "on" style class while IsOn is true and removes it while it is false.
            button.BindClass("on", new Binding("IsOn"), null);
            button.Bind(Button.CommandProperty, new Binding("ChooseCommand"));

            StackPanel content = new() {
                Orientation = Orientation.Horizontal,
                Spacing = 5d
            };
            button.Content = content;

            Projektanker.Icons.Avalonia.Icon icon = new() {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 9d
            };
            content.Children.Add(icon);
            // A resource observable keeps the icon colour in step if the Text.Tertiary.Brush
            // resource changes later.
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("Text.Tertiary.Brush"));
            icon.Bind(Visual.IsVisibleProperty, new Binding("HasIcon"));
            // A null Icon is turned into an empty string before it reaches the icon's Value.
            icon.Bind(Projektanker.Icons.Avalonia.Icon.ValueProperty, new Binding("Icon") { TargetNullValue = "" });

            TextBlock label = new() {
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));

            return button;
        }

        public static Panel? CreateTwoColumnItemsPanel() {
            // Cells fill left to right, two per row, all the same size. For example, five items
            // give three rows, with one empty cell in the last row.
            return new UniformGrid {
                Columns = 2
            };
        }

        /// <summary>
        /// The path is read from the nearest ancestor of ancestorType instead of the control's own
        /// DataContext. For example, "DataContext.IsLiveLocked" with typeof(ListBox) reads
        /// IsLiveLocked from the enclosing ListBox's DataContext.
        /// </summary>
        private static Binding AncestorBinding(string path, Type ancestorType, BindingMode mode) {
            return new Binding(path) {
                Mode = mode,
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                    AncestorType = ancestorType
                }
            };
        }
    }
}
