using Avalonia;
using Avalonia.Input;
using Vector2 = System.Numerics.Vector2;

namespace RALBENOR.Visualiser {
    /// <summary>
    /// What the wheel does to the Visualiser: Alt turns the picture. On a Mac, Command
    /// zooms and the plain wheel pans; elsewhere, Shift pans and the plain wheel zooms.
    /// </summary>
    public static class VisualiserScroll {
        /// <summary>
        /// Pixels one wheel notch moves the picture.
        /// </summary>
        public const double PixelsPerStep = 50;

        /// <summary>
        /// Maps the held modifiers to a wheel action; other modifiers such as Control are ignored.
        /// </summary>
        public static VisualiserScrollAction Of(
            KeyModifiers held,
            bool isMac)
            => held.HasFlag(KeyModifiers.Alt)
                ? VisualiserScrollAction.Turn
                : isMac
                    ? held.HasFlag(KeyModifiers.Meta)
                        ? VisualiserScrollAction.Zoom
                        : VisualiserScrollAction.Pan
                    : held.HasFlag(KeyModifiers.Shift)
                        ? VisualiserScrollAction.Pan
                        : VisualiserScrollAction.Zoom;

        /// <summary>
        /// What one pan delta does to the picture, as a percentage of the visualiser's
        /// width and height; nothing when the visualiser has no size.
        /// </summary>
        public static Vector2 Shift(
            Vector delta,
            double width,
            double height)
            => !(width <= 0)
               && !(height <= 0)
                    ? new Vector2(
                        (float)(100d * delta.X / width),
                        (float)(-100d * delta.Y / height))
                    : Vector2.Zero;
    }
}
