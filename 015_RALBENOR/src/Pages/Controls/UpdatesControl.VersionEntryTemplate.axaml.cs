/*
 * Builds the visual tree for one entry of a version list in code, as a template factory that takes
 * the template's service provider. A ToggleButton header shows a caret, the version, tags, a
 * summary and a release date. Its IsChecked state becomes one observable that drives both caret
 * icons and the visibility of the expanded details. The details hold three note sections built by
 * one helper, each bound under Notes by category name. Fonts and brushes are dynamic resources
 * looked up by key, and data bindings resolve against the entry's DataContext.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;
using ReactiveUI;
using RALBENOR.Avalonia;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels;

namespace RALBENOR.Pages.Controls
{
    public partial class UpdatesControl : UserControl
    {
        private partial class TemplateFactory
        {
            public static object BuildVersionEntry(IServiceProvider serviceProvider)
            {
                // The name scope is optional: when the provider has none, the cast yields null and
                // the toggle is simply not registered by name.
                var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

                var root = new StackPanel();

                var toggle = new ToggleButton
                {
                    Name = "VersionToggle",
                    Padding = new Thickness(0, 8, 0, 8)
                };
                AutomationProperties.SetAutomationId(toggle, "Updates.Version.Expand");
                nameScope?.Register("VersionToggle", toggle);
                toggle.Classes.Add("chromeless");
                root.Children.Add(toggle);

                // IsChecked is a bool?, so both null and false map to collapsed and only true
                // expands. The carets and the details panel share this one observable, which keeps
                // them in step.
                var isExpanded = toggle.GetObservable(ToggleButton.IsCheckedProperty).Select(isChecked => isChecked == true);

                // Caret and date columns size to their content, and the middle info column takes
                // the remaining width.
                var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
                toggle.Content = header;

                // Both caret icons sit in this fixed 10x10 panel and overlap, and their
                // visibilities are opposite, so one shows at a time.
                var caret = new Panel
                {
                    Width = 10,
                    Height = 10,
                    Margin = new Thickness(0, 2, 8, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetColumn(caret, 0);
                caret.Children.Add(CreateCaret("fa-solid fa-caret-right", isExpanded.Select(expanded => !expanded)));
                caret.Children.Add(CreateCaret("fa-solid fa-caret-down", isExpanded));
                header.Children.Add(caret);

                var info = new StackPanel { Spacing = 4 };
                Grid.SetColumn(info, 1);
                header.Children.Add(info);

                var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                info.Children.Add(titleRow);

                var title = CreateText(12, "Text.Primary.Brush");
                title.FontWeight = FontWeight.Bold;
                // StringFormat prefixes the bound value: for example, a Version of 1.2.0 renders
                // as v1.2.0.
                title.Bind(TextBlock.TextProperty, new Binding("Version") { StringFormat = "v{0}" });
                titleRow.Children.Add(title);

                // The item template ignores its item and scope arguments and calls BuildTag with
                // the same service provider for every item, so each item reaches its tag control
                // only through the inherited DataContext.
                var tags = new ItemsControl
                {
                    ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildTagsPanel(serviceProvider)),
                    ItemTemplate = new FuncDataTemplate<object>((item, scope) => (Control)BuildTag(serviceProvider))
                };
                tags.Bind(Visual.IsVisibleProperty, new Binding("HasTags"));
                tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
                titleRow.Children.Add(tags);

                var summary = CreateText(11, "Text.Secondary.Brush");
                // Hidden when the summary is null or empty, so an absent summary takes no space.
                summary.Bind(Visual.IsVisibleProperty, new Binding("Notes.Summary") { Converter = StringConverters.IsNotNullOrEmpty });
                summary.Bind(TextBlock.TextProperty, new Binding("Notes.Summary"));
                summary.TextWrapping = TextWrapping.Wrap;
                info.Children.Add(summary);

                var date = CreateText(12, "Text.Tertiary.Brush");
                Grid.SetColumn(date, 2);
                date.VerticalAlignment = VerticalAlignment.Top;
                date.Bind(TextBlock.TextProperty, new Binding("ReleaseDate"));
                header.Children.Add(date);

                // A left margin of 18 equals the caret panel's width of 10 plus its right margin
                // of 8, which lines the details up with the info column.
                var details = new StackPanel
                {
                    Margin = new Thickness(18, 4, 0, 8),
                    Spacing = 16
                };
                details.Bind(Visual.IsVisibleProperty, isExpanded);
                // Arguments are the category path under Notes, the body tint and its opacity, the
                // label background resource key, and the label text shown when the localized
                // string can't be resolved.
                details.Children.Add(CreateNoteSection(serviceProvider, "NewFeatures", 0xFF0EA5DF, 0.1, "Surface.Active.Brush", "New Features"));
                details.Children.Add(CreateNoteSection(serviceProvider, "Improvements", 0xFF323638, 0.1, "Surface.Elevated.Brush", "Improvements"));
                details.Children.Add(CreateNoteSection(serviceProvider, "BugFixes", 0xFF151618, 0.5, "Surface.Base.Brush", "Bug Fixes"));
                root.Children.Add(details);

                var separator = new Border { Height = 1 };
                // A 1-pixel rule after the details separates consecutive entries.
                separator.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Surface.Light.Brush"));
                root.Children.Add(separator);

                return root;
            }

            /// <summary>
            /// The returned icon's visibility follows the given observable, and value is the icon
            /// key handed to the Icon control.
            /// </summary>
            private static Icon CreateCaret(string value, IObservable<bool> isVisible)
            {
                var icon = new Icon { FontSize = 8 };
                icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
                icon.Bind(Visual.IsVisibleProperty, isVisible);
                icon.Value = value;
                return icon;
            }

            /// <summary>
            /// Font family and foreground are dynamic resources looked up by key, and only the size
            /// is fixed here.
            /// </summary>
            private static TextBlock CreateText(double fontSize, string foregroundKey)
            {
                var text = new TextBlock();
                text.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
                text.FontSize = fontSize;
                text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(foregroundKey));
                return text;
            }

            private static Panel CreateNoteSection(IServiceProvider serviceProvider, string category, uint color, double opacity, string labelBackgroundKey, string fallbackLabel)
            {
                var section = new Panel();
                // Visibility is bound to the Count of the category's collection, for example
                // Notes.BugFixes.Count for the bug fix section.
                section.Bind(Visual.IsVisibleProperty, new Binding($"Notes.{category}.Count"));

                var body = new Border
                {
                    Margin = new Thickness(0, 13, 0, 0),
                    Padding = new Thickness(12, 18, 12, 12),
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(Color.FromUInt32(color), opacity)
                };

                var entries = new ItemsControl
                {
                    Margin = new Thickness(8, 0, 0, 0),
                    ItemTemplate = new StaticResourceExtension("NoteEntryTemplate").ProvideValue(serviceProvider) as IDataTemplate
                };
                entries.Bind(ItemsControl.ItemsSourceProperty, new Binding($"Notes.{category}"));
                body.Child = entries;
                section.Children.Add(body);

                // Label and body overlap in the Panel: the body starts 13 below the top, its top
                // padding of 18 leaves room, and the label, added last, is drawn over the body's
                // top edge.
                var label = new Border
                {
                    Margin = new Thickness(18, 0, 0, 0),
                    Padding = new Thickness(12, 4, 12, 4),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    CornerRadius = new CornerRadius(2)
                };
                label.Bind(Border.BackgroundProperty, new DynamicResourceExtension(labelBackgroundKey));

                var labelText = CreateText(11, "Text.Primary.Brush");
                labelText.FontWeight = FontWeight.Bold;
                // The label text comes from Strings on the DataContext of the element named
                // VersionHistoryList, not from the entry; when that path can't be resolved, the
                // fallback label is shown.
                labelText.Bind(TextBlock.TextProperty, new Binding($"DataContext.Strings.{category}")
                {
                    ElementName = "VersionHistoryList",
                    FallbackValue = fallbackLabel
                });
                label.Child = labelText;
                section.Children.Add(label);

                return section;
            }
        }
    }
}
