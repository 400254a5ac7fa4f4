using System;
using System.ComponentModel;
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
                var obj = new A.TextBlock();
                ((ISupportInitialize)obj).BeginInit();
                var tb = (A.TextBlock)obj;
                // The ARGB value has alpha zero, so the block shows nothing yet still has a
                // background, which makes its whole area hit-testable rather than only the glyphs.
                tb.Background = new ImmutableSolidColorBrush(0x00FFFFFF);
                // A reflection binding on "Translation" resolves against the inherited
                // DataContext, so the text updates when the interface language changes.
                tb.Bind(A.TextBlock.TextProperty, new ReflectionBindingExtension("Translation").ProvideValue(serviceProvider));
                ((ISupportInitialize)obj).EndInit();
                return obj;
            }
        }
    }

}
