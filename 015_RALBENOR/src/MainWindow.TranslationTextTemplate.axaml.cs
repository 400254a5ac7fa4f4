/*
 * Creates a transparent TextBlock whose text is bound by reflection to the data context's
 * Translation property.
 */
using System;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using A = Avalonia.Controls;

namespace RALBENOR
{
    public partial class MainWindow
    {
        private partial class TranslationTextBuilder
        {
            public static object BuildTranslationText(IServiceProvider serviceProvider)
            {
                var textBlock = new A.TextBlock();
                // Setup runs between BeginInit and EndInit, and EndInit then marks the control as
                // initialized.
                textBlock.BeginInit();
                // This ARGB value has zero alpha, so the brush is fully transparent.
                textBlock.Background = new ImmutableSolidColorBrush(0x00FFFFFF);
                textBlock.Bind(A.TextBlock.TextProperty, new ReflectionBindingExtension("Translation").ProvideValue(serviceProvider));
                textBlock.EndInit();
                return textBlock;
            }
        }
    }

}
