/*
 * Builds a small wrapped text line that shows its data context with a bullet in front, taking font
 * and colour from theme resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace RALBENOR.Views
{
    public static class BulletItemView
    {
        public static Control Build()
        {
            var textBlock = new TextBlock();
            ((System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
            textBlock.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
            // Dynamic resource bindings follow the current theme, so changing the resource updates
            // this text.
            textBlock.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
            textBlock.FontSize = 11;
            textBlock.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            // A binding with no path uses the DataContext itself, so a context of "Alpha" displays
            // "• Alpha".
            textBlock.Bind(TextBlock.TextProperty, new Binding { StringFormat = "• {0}" });
            textBlock.TextWrapping = TextWrapping.Wrap;
            ((System.ComponentModel.ISupportInitialize)textBlock).EndInit();
            return textBlock;
        }
    }
}
