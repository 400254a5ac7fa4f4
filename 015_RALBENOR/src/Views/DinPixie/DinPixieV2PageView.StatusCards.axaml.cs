/*
 * Builds, in code, the controls that the page's item templates produce: a text line showing a
 * bound Translation, a panel that lays items out in one row, and a bordered status card. Each
 * builder ignores its service provider and returns a new control whose bindings resolve against
 * the item it is shown for. The status card shows a Label caption and then either the item's Value
 * or a shared "no value" text, switching on HasValue.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;

namespace RALBENOR.Views.DinPixie;

public partial class DinPixieV2PageView : UserControl
{
    private partial class StatusCardTemplates
    {
        public static object BuildTranslationText(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock
            {
                Margin = new Thickness(2d, 2d, 2d, 2d)
            };
            textBlock.Bind(TextBlock.TextProperty, new Binding("Translation"));
            return textBlock;
        }

        public static object BuildSingleRowPanel(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            // Rows fixed at 1 makes every child share one row and split the width evenly, so three
            // cards each get a third. Template priority lets a value set directly on the panel
            // override it.
            grid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
            return grid;
        }

        public static object BuildStatusCard(IServiceProvider serviceProvider)
        {
            // The 8 right margin keeps neighbouring cards apart when they sit side by side in the
            // one-row panel.
            var border = new Border
            {
                Margin = new Thickness(0d, 0d, 8d, 0d),
                Padding = new Thickness(10d, 8d, 10d, 8d)
            };
            // Dynamic resources re-read the brush whenever the theme's resources change, so the
            // card follows theme switches.
            border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Surface.Dark.Brush"));
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Surface.Primary.Brush"));
            border.BorderThickness = new Thickness(1d, 1d, 1d, 1d);
            border.CornerRadius = new CornerRadius(4d, 4d, 4d, 4d);

            var content = new StackPanel
            {
                Spacing = 4d
            };
            border.Child = content;

            var caption = new TextBlock();
            content.Children.Add(caption);
            caption.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
            caption.FontSize = 11d;
            caption.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Tertiary.Brush"));
            caption.Bind(TextBlock.TextProperty, new Binding("Label"));

            var statusRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6d
            };
            content.Children.Add(statusRow);

            var dot = new Ellipse();
            statusRow.Children.Add(dot);
            dot.Classes.Add("dot");
            // The warn class is on only while HasValue is false, so styles that select dot and
            // warn can mark a missing value.
            dot.BindClass("warn", new Binding("!HasValue"), null);

            var valueText = new TextBlock();
            statusRow.Children.Add(valueText);
            valueText.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
            valueText.FontSize = 12d;
            // uint.MaxValue is ARGB 0xFFFFFFFF, opaque white, and stays fixed instead of following
            // the theme like the other brushes.
            valueText.Foreground = new ImmutableSolidColorBrush(uint.MaxValue);
            // This binding and the fallback's negated one keep exactly one of the two texts
            // visible.
            valueText.Bind(Visual.IsVisibleProperty, new Binding("HasValue"));
            valueText.Bind(TextBlock.TextProperty, new Binding("Value"));

            var fallbackText = new TextBlock();
            statusRow.Children.Add(fallbackText);
            fallbackText.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
            fallbackText.FontSize = 12d;
            fallbackText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            fallbackText.Bind(Visual.IsVisibleProperty, new Binding("!HasValue"));
            // The item's own data context has no shared texts, so the binding climbs to the
            // nearest UserControl and reads Texts.NoValue from that control's data context.
            fallbackText.Bind(TextBlock.TextProperty, new Binding("DataContext.Texts.NoValue")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });

            return border;
        }
    }
}
