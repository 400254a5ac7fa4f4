/*
 * Builds, in code, the pixel preview's controls: a centred horizontal wrap panel and, for each
 * item, a 28 by 28 PixelCircle. Each circle takes its pixel index from its own item and its frame
 * version and pixel store from the view model of the nearest UserControl ancestor. A hidden
 * zero-size border is also available as a placeholder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels;
using Avalonia.ReactiveUI;

namespace RALBENOR.Pages
{
    /// <summary>
    /// LED mapping page that shows a PixelCircle preview of the mapped pixels.
    /// </summary>
    public partial class LedMappingPage : ReactiveUserControl<LedMappingPageViewModel>
    {
        private static WrapPanel BuildPixelItemsPanel()
        {
            var panel = new WrapPanel();
            // Template priority sets these as defaults that a later local value still overrides.
            panel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        // A group's pixel is shown as its circle.
        private static Control BuildPixelItem() => BuildPixelCircle();

        private static PixelCircle BuildPixelCircle()
        {
            var circle = new PixelCircle
            {
                Width = 28,
                Height = 28,
                Margin = new Thickness(2, 2, 2, 2),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            circle.Bind(PixelCircle.FrameVersionProperty, CreatePageBinding("DataContext.PreviewFrameVersion"));
            // An empty binding uses the item's data context itself, so each item value is the
            // circle's pixel index.
            circle.Bind(PixelCircle.PixelIndexProperty, new Binding());
            circle.Bind(PixelCircle.PixelStoreProperty, CreatePageBinding("DataContext.LedPixelStore"));
            return circle;
        }

        /// <summary>
        /// Zero size plus invisibility means the placeholder takes no layout space.
        /// </summary>
        private static Border BuildHiddenPlaceholder()
        {
            return new Border
            {
                Width = 0,
                Height = 0,
                IsVisible = false
            };
        }

        /// <summary>
        /// The path is resolved against the nearest UserControl ancestor, hence the "DataContext."
        /// prefix to reach its view model; OneWay sends view-model changes to the circle only.
        /// </summary>
        private static Binding CreatePageBinding(string path)
        {
            return new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                },
                Mode = BindingMode.OneWay
            };
        }
    }
}
