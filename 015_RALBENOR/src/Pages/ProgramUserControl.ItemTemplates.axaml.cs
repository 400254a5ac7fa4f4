/*
 * Builds the Avalonia item templates for list boxes in code rather than XAML. One template gives a
 * vertical stacked panel, one gives an editable, draggable list item, and one gives a plain
 * selectable item. Per-item values bind to each item's own data context. List-wide values such as
 * localized text, the delete command and the lock flag bind through ListBoxContextBinding to the
 * DataContext of the enclosing ListBox.
 */
#nullable disable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using RALBENOR.Avalonia;

namespace RALBENOR.Pages
{
    public partial class ProgramUserControl : UserControl
    {
        /// <summary>
        /// Each use of the template creates a new StackPanel that stacks items top to bottom with 4
        /// units between them.
        /// </summary>
        private static ITemplate<Panel> CreateVerticalItemsPanel()
        {
            return new FuncTemplate<Panel>(() => new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 4
            });
        }

        private static IDataTemplate CreateProgramItemTemplate()
        {
            // The data type is object, so binding paths are only resolved at runtime against
            // whatever item object is shown.
            return new FuncDataTemplate<object>((_, _) =>
            {
                var item = new RalbenorListItem
                {
                    Cursor = new Cursor(StandardCursorType.Hand),
                    IsRenameable = true,
                    IsDraggable = true
                };

                // TwoWay lets an edit or selection made in the control flow back to the item
                // object.
                item.Bind(RalbenorListItem.IsEditingProperty, new Binding("IsEditing") { Mode = BindingMode.TwoWay });
                item.IsMidiLearnEnabled = false;
                item.Bind(RalbenorListItem.IsSelectedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
                item.Bind(RalbenorListItem.RenameTextProperty, ListBoxContextBinding("Localization.Rename", BindingMode.OneWay));
                item.Bind(RalbenorListItem.DeleteTextProperty, ListBoxContextBinding("Localization.Delete", BindingMode.OneWay));
                item.Bind(RalbenorListItem.LinkedValuesProperty, new Binding("LinkedValues"));
                item.Bind(RalbenorListItem.TextProperty, new Binding("Name"));
                item.Bind(RalbenorListItem.CommitRenameCommandProperty, new Binding("CommitRenameCommand"));
                // Every item shares the list's delete command and passes its own Id as the
                // parameter.
                item.Bind(RalbenorListItem.DeleteCommandProperty, ListBoxContextBinding("DeleteCommand", BindingMode.Default));
                item.Bind(RalbenorListItem.DeleteCommandParameterProperty, new Binding("Id"));
                // The same IsLocked value blocks both deleting and double-click renaming.
                item.Bind(RalbenorListItem.IsDeleteLockedProperty, ListBoxContextBinding("IsLocked", BindingMode.OneWay));
                item.Bind(RalbenorListItem.IsDoubleClickRenameLockedProperty, ListBoxContextBinding("IsLocked", BindingMode.OneWay));
                item.Bind(RalbenorListItem.ValidationFuncProperty, new Binding("ValidationFunc"));
                item.Bind(RalbenorListItem.ValidationMessageProperty, ListBoxContextBinding("Localization.ValidationMessage", BindingMode.OneWay));
                item.Bind(RalbenorListItem.ValueNotUniqueMessageProperty, ListBoxContextBinding("Localization.ValueNotUniqueMessage", BindingMode.OneWay));

                return item;
            });
        }

        private static IDataTemplate CreateSelectableItemTemplate()
        {
            // This variant turns off the context menu and does not set the rename or drag options.
            return new FuncDataTemplate<object>((_, _) =>
            {
                var item = new RalbenorListItem
                {
                    Cursor = new Cursor(StandardCursorType.Hand),
                    ShowContextMenu = false
                };

                // Selection is read from the enclosing ListBoxItem container rather than from the
                // item data.
                item.Bind(RalbenorListItem.IsSelectedProperty, new Binding("IsSelected")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) }
                });
                item.Bind(RalbenorListItem.TextProperty, new Binding("Name"));

                return item;
            });
        }

        /// <summary>
        /// For example, path "IsLocked" becomes "DataContext.IsLocked", read from the nearest
        /// ListBox ancestor once the item sits inside one.
        /// </summary>
        private static Binding ListBoxContextBinding(string path, BindingMode mode)
        {
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) },
                Mode = mode
            };
        }
    }
}
