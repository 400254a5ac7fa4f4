/*
 * Supplies, in code, the panel and item templates for two lists on this control: an editable
 * program list and a plain selection list. Each item template builds a RalbenorListItem and binds
 * it to that item's data context. Settings shared by the whole list, such as the delete command,
 * the lock state and the localized texts, come through FromListBox, which reads them from the
 * DataContext of the enclosing ListBox.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.ViewModels;
using RALBENOR.Data;
using RALBENOR.Midi;
using RALBENOR.Rendering;
using ReactiveUI;
using System.Reactive;
using System.Windows.Input;

namespace RALBENOR.Pages
{
    public partial class ProgramUserControl : UserControl
    {
        /// <summary>
        /// The templates are static and shared by every instance of the control; the data templates
        /// ignore their data and call the factory, so each realized item gets a new control.
        /// </summary>
        private static readonly ITemplate<Panel?> ProgramListPanelTemplate = new FuncTemplate<Panel?>(CreateProgramListPanel);
        private static readonly IDataTemplate ProgramItemTemplate = new FuncDataTemplate<object>((_, _) => CreateProgramItem());
        private static readonly ITemplate<Panel?> SelectionListPanelTemplate = new FuncTemplate<Panel?>(CreateSelectionListPanel);
        private static readonly IDataTemplate SelectionItemTemplate = new FuncDataTemplate<object>((_, _) => CreateSelectionItem());

        public ProgramUserControl()
        {
            this.InitializeComponent();
        }

        private static Panel? CreateProgramListPanel()
        {
            return new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 4
            };
        }

        private static Control CreateProgramItem()
        {
            var item = new RalbenorListItem
            {
                Cursor = new Cursor(StandardCursorType.Hand),
                IsRenameable = true,
                IsDraggable = true,
                IsMidiLearnEnabled = false
            };

            // IsEditing and IsSelected are TwoWay, so renaming or clicking inside the item writes
            // back to the item's view model.
            item.Bind(RalbenorListItem.IsEditingProperty, new Binding("IsEditing") { Mode = BindingMode.TwoWay });
            item.Bind(RalbenorListItem.IsSelectedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            item.Bind(RalbenorListItem.LinkedValuesProperty, new Binding("LinkedValues"));
            item.Bind(RalbenorListItem.TextProperty, new Binding("Name"));
            item.Bind(RalbenorListItem.CommitRenameCommandProperty, new Binding("CommitRenameCommand"));
            // One command on the list's data context serves every item, and the item's Program is
            // passed as its parameter so the command knows which program to delete.
            item.Bind(RalbenorListItem.DeleteCommandProperty, FromListBox("DeleteCommand", BindingMode.Default));
            item.Bind(RalbenorListItem.DeleteCommandParameterProperty, new Binding("Program"));
            // The same IsLocked value blocks both deleting and double-click renaming.
            item.Bind(RalbenorListItem.IsDeleteLockedProperty, FromListBox("IsLocked", BindingMode.OneWay));
            item.Bind(RalbenorListItem.IsDoubleClickRenameLockedProperty, FromListBox("IsLocked", BindingMode.OneWay));
            item.Bind(RalbenorListItem.ValidationFuncProperty, new Binding("ValidationFunc"));
            // Menu and validation texts come from the list's Localization object rather than from
            // each item.
            item.Bind(RalbenorListItem.RenameTextProperty, FromListBox("Localization.Rename", BindingMode.OneWay));
            item.Bind(RalbenorListItem.DeleteTextProperty, FromListBox("Localization.Delete", BindingMode.OneWay));
            item.Bind(RalbenorListItem.ValidationMessageProperty, FromListBox("Localization.InvalidName", BindingMode.OneWay));
            item.Bind(RalbenorListItem.ValueNotUniqueMessageProperty, FromListBox("Localization.NameNotUnique", BindingMode.OneWay));

            return item;
        }

        private static Panel? CreateSelectionListPanel()
        {
            return new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 4
            };
        }

        private static Control CreateSelectionItem()
        {
            var item = new RalbenorListItem
            {
                Cursor = new Cursor(StandardCursorType.Hand),
                ShowContextMenu = false
            };

            // Selection is read from the ListBoxItem container rather than from the item's data,
            // so it follows the ListBox's own selection.
            item.Bind(RalbenorListItem.IsSelectedProperty, new Binding("IsSelected")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) }
            });
            item.Bind(RalbenorListItem.TextProperty, new Binding("Name"));

            return item;
        }

        /// <summary>
        /// For example, "IsLocked" becomes the path "DataContext.IsLocked", resolved on the nearest
        /// ancestor ListBox.
        /// </summary>
        private static Binding FromListBox(string path, BindingMode mode)
        {
            return new Binding("DataContext." + path)
            {
                Mode = mode,
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) }
            };
        }
    }
}
