/*
 * Builds and caches Avalonia text presenters that show a fader thumb's value text, one per
 * distinct string, styled bold, black and centered inside a 34x34 box. GetOrAddFromCache looks up
 * a string; on a miss it builds a presenter through CreateTextPresenter and SetText, then stores
 * it so concurrent callers share one instance. SetText can also restyle a presenter created
 * elsewhere.
 */
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Fixtures;
using System.Collections.Concurrent;

namespace RALBENOR.Avalonia
{
    internal sealed class FaderTextBlocksCache
    {
        private const int MaxTextLengthForThumb = 12;

        public static readonly string FontFamilyPath = "avares://RALBENOR.Avalonia/Assets/Fonts/JetBrainsMono-Bold.ttf#JetBrains Mono";

        // Calculate TextBlock font size depending on text length      
        private const int MaxBigSizeTextLengthForThumb = 8;
        private const double BigFontSize = 12.0;
        private const double SmallFontSize = 8.0;

        private readonly ConcurrentDictionary<string, TextPresenter> _cache
            = new();

        public FaderTextBlocksCache()
        {
        }

        public TextPresenter GetOrAddFromCache(string text)
        {
            // ConcurrentDictionary rejects null keys, so null is cached under the empty string.
            text ??= string.Empty;

            if (_cache.TryGetValue(text, out TextPresenter? tb))
                return tb;

            // Two threads can both miss and build a presenter here; AddOrUpdate keeps the first
            // stored value and returns it, so the extra one is dropped.
            tb = CreateTextBlock(text);

            // atomic add/update
            return _cache.AddOrUpdate(
                text,
                tb,
                (t, existing) => existing  // keep the existing value
            );
        }

        private TextPresenter CreateTextBlock(string text)
        {
            var textBlock = CreateTextPresenter();
            SetText(textBlock, text);
            return textBlock;
        }

        public TextPresenter CreateTextPresenter()
        {
            var textBlock = new TextPresenter()
            {
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0), 1.0),
                FontFamily = FontFamilyPath,
                MaxWidth = 34,
                MaxHeight = 34,
                Margin = new global::Avalonia.Thickness(0),
            };

            return textBlock;
        }

        public static void SetText(TextPresenter textBlock, string? text)
        {
            Guard.IsNotNull(textBlock);

            // A null text leaves the presenter's current text and font size untouched.
            if (text is not null)
            {
                textBlock.Text = FaderValueText.ThumbText(text);
                // Size comes from the raw text length, not from the formatted thumb text.
                textBlock.FontSize = CalculateThumbFontSize(text);
            }
        }

        public static double CalculateThumbFontSize(string value)
        {
            // Example: "1234567" (7 chars) gets 12.0, "12345678" gets 8.0; a null value compares
            // false and gets 12.0.
            return value?.Length >= MaxBigSizeTextLengthForThumb
                ? SmallFontSize
                : BigFontSize;
        }
    }
}
