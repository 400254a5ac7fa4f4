/*
 * Reads theme colour and brush resources once, from the running application, into a single lazily
 * created instance. The constructor loads the colour, then the brushes, using whichever theme
 * variant is active at that moment. Nothing in this class reloads them, so a later theme switch is
 * not reflected. GetBrush is a separate static helper that yields a mutable solid brush from a
 * brush-like object.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using Avalonia.Controls;

namespace RALBENOR.Avalonia
{
    public class AvaloniaColors
    {
        /// <summary>
        /// The factory runs on first access to Instance and throws off the UI thread. With Lazy's
        /// default thread-safety mode, that exception is cached, so every later access rethrows it.
        /// </summary>
        private static readonly Lazy<AvaloniaColors> _instance = new(() =>
        {
            if (!Dispatcher.UIThread.CheckAccess())
                throw new InvalidOperationException(
                    "AvaloniaColors must be initialized from the UI thread. " +
                    "Access AvaloniaColors.Instance during App startup or MainWindow initialization.");
            return new AvaloniaColors();
        });

        public static AvaloniaColors Instance => _instance.Value;

        /// <summary>
        /// If Application.Current is null, or a resource is missing or of another type, these keep
        /// their initial values. Those are empty new brushes and the default Color.
        /// </summary>
        public SolidColorBrush TextPrimaryBrush { get; private set; } = new();
        public Color MidiSelectedColor { get; private set; }
        public SolidColorBrush MidiSelectedBrush { get; private set; } = new();

        private AvaloniaColors()
        {
            LoadColors();
            LoadBrushes();
        }

        private void LoadColors()
        {
            var app = Application.Current;
            if (app is null)
                return;

            var theme = app.ActualThemeVariant;
            // The type pattern guards against a resource under this key that is not a Color.
            if (app.TryFindResource("MidiSelectedColor", theme, out var color)
                && color is Color midiColor)
            {
                MidiSelectedColor = midiColor;
            }
        }

        private void LoadBrushes()
        {
            var app = Application.Current;
            if (app is null)
                return;

            var theme = app.ActualThemeVariant;
            if (app.TryFindResource("Text.Primary.Brush", theme, out var textBrush)
                && textBrush is SolidColorBrush textSolidBrush)
            {
                TextPrimaryBrush = textSolidBrush;
            }

            if (app.TryFindResource("MidiSelectedBrush", theme, out var brush)
                && brush is SolidColorBrush solidBrush)
            {
                MidiSelectedBrush = solidBrush;
            }
        }

        /// <summary>
        /// Converts an Avalonia brush to a mutable SolidColorBrush.
        /// Returns the input brush directly if it is already a SolidColorBrush;
        /// creates a new SolidColorBrush preserving color and opacity from an immutable one;
        /// otherwise returns null.
        /// </summary>
        public static SolidColorBrush? GetBrush(object? brush)
        {
            SolidColorBrush? newBrush = null;

            // The immutable case is tested first, so an immutable brush gets a new mutable copy.
            // Any other object, including null, falls through and returns null.
            if (brush is IImmutableSolidColorBrush immutableBrush)
                newBrush = new SolidColorBrush(immutableBrush.Color, immutableBrush.Opacity);
            else if (brush is SolidColorBrush solidBrush)
                newBrush = solidBrush;

            return newBrush;
        }
    }
}
