/*
 * Builds, in code, the controls for the custom fixture dialog's channel rows and channel type
 * labels. Each factory returns a fresh control whose content comes only from bindings: to the
 * row's data context, to the enclosing ListBoxItem, and to the localization strings on the
 * window's data context.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Threading;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using RALBENOR.Pages;
using RALBENOR.Pages.Converters;
using RALBENOR.Avalonia;
using System.Windows.Input;
using RALBENOR.Dialogs;
using RALBENOR.Fixtures;
using RALBENOR.Models;
using Projektanker.Icons.Avalonia;
using ReactiveUI;

namespace RALBENOR.Dialogs
{
    public partial class CustomFixtureDialog : Window
    {
        public CustomFixtureDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns a draggable, compact list row. Its data context must expose Name and
        /// DeleteCommand for the text, context menu and delete button to work.
        /// </summary>
        internal static Control CreateChannelItem()
        {
            var item = new RalbenorListItem();
            item.Classes.Add("compact");
            item.Cursor = new Cursor(StandardCursorType.Hand);
            item.IsDraggable = true;
            // One-way binding, so the row's highlight follows the enclosing ListBoxItem's
            // selection but never writes selection back.
            item.Bind(RalbenorListItem.IsSelectedProperty, new Binding("IsSelected")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ListBoxItem)
                },
                Mode = BindingMode.OneWay
            });
            item.ShowContextMenu = true;
            item.Bind(RalbenorListItem.DeleteCommandProperty, new Binding("DeleteCommand"));
            item.Bind(RalbenorListItem.TextProperty, new Binding("Name"));

            var deleteButton = new Button();
            // The trash button goes into the row's actions area and runs the same DeleteCommand as
            // the context menu.
            item.Actions = deleteButton;
            AutomationProperties.SetAutomationId(deleteButton, "CustomFixture.DeleteChannel");
            deleteButton.Classes.Add("iconButton");
            deleteButton.Width = 20d;
            deleteButton.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
            // If the window's localization path cannot be resolved, the tooltip shows the fallback
            // text instead.
            deleteButton.Bind(ToolTip.TipProperty, new Binding("$parent[Window].DataContext.Localization.Strings.DeleteChannel")
            {
                FallbackValue = "Delete channel"
            });

            var icon = new Icon();
            deleteButton.Content = icon;
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.FontSize = 12d;
            // Binding to the resource observable keeps the icon colour in step with theme resource
            // changes.
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("Text.Tertiary.Brush"));
            icon.Value = "fa-solid fa-trash-can";

            return item;
        }

        /// <summary>
        /// Shows a channel type by its localized name.
        /// </summary>
        internal static Control CreateChannelTypeText()
        {
            var text = new TextBlock();
            var binding = new MultiBinding
            {
                Converter = LocalizedKeyMultiConverter.Instance,
                ConverterParameter = "ChannelType"
            };
            // The converter gets the strings first and the channel type value second, with
            // "ChannelType" as the parameter.
            binding.Bindings.Add(new Binding("$parent[Window].DataContext.Localization?.Strings"));
            binding.Bindings.Add(new Binding("."));
            text.Bind(TextBlock.TextProperty, binding);
            return text;
        }
    }
}
