/*
 * Builds, in code, the visual trees for three note templates: a single note line, a spaced list
 * panel, and a group made of a tag chip above its list of notes. The group template resolves the
 * "NoteEntryTemplate" resource through the given service provider, so that resource must be
 * reachable when a group is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace RALBENOR.Views.Firmware
{
    public partial class FirmwarePanelView : UserControl
    {
        private partial class NoteTemplates
        {
            public static object BuildNoteEntry(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock
                {
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                };
                textBlock.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
                // An empty binding has no path, so each note item itself becomes the text.
                textBlock.Bind(TextBlock.TextProperty, new Binding());
                return textBlock;
            }

            public static object BuildNoteListPanel(IServiceProvider serviceProvider)
            {
                var stackPanel = new StackPanel();
                // Template priority sits below local values, so spacing set directly on this panel
                // later overrides the 10.
                stackPanel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
                return stackPanel;
            }

            public static object BuildNoteGroup(IServiceProvider serviceProvider)
            {
                var stackPanel = new StackPanel
                {
                    Spacing = 6,
                };

                var chip = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(6, 1, 6, 1),
                };
                chip.Classes.Add("chip");
                stackPanel.Children.Add(chip);

                var chipText = new TextBlock
                {
                    FontSize = 10,
                };
                chip.Child = chipText;
                // The chip shows the group item's Tag.
                chipText.Bind(TextBlock.TextProperty, new Binding("Tag"));

                var itemsControl = new ItemsControl();
                stackPanel.Children.Add(itemsControl);
                // The resource is looked up once, at build time; anything that isn't an
                // IDataTemplate yields null here.
                itemsControl.ItemTemplate = new StaticResourceExtension("NoteEntryTemplate").ProvideValue(serviceProvider) as IDataTemplate;
                itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Notes"));

                return stackPanel;
            }
        }
    }
}
