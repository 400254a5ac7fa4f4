/*
 * Models one pixel as a selectable RGB value that the view can bind to. Each colour setter stores
 * its channel and then rebuilds PixelColor from all three channels, so the brush always follows
 * the latest Red, Green and Blue. PixelColor has a private setter and is only written by those
 * setters.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ReactiveUI;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public sealed class PixelItemViewModel : ReactiveObject
{
    private readonly int _index;
    private readonly int _displayNumber;

    private bool _isSelected;
    private byte _red;
    private byte _green;
    private byte _blue;
    /// <summary>
    /// Starts black, matching the zero defaults of the three channel fields.
    /// </summary>
    private ImmutableSolidColorBrush _pixelColor = new(Color.FromRgb(0, 0, 0));

    public PixelItemViewModel(int index)
    {
        _index = index;
        // One-based number for display, so index 0 shows as 1.
        _displayNumber = index + 1;
        // New pixels start selected.
        _isSelected = true;
    }

    public int Index => _index;
    public int DisplayNumber => _displayNumber;

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    public byte Red
    {
        get => _red;
        set
        {
            this.RaiseAndSetIfChanged(ref _red, value);
            // Built after RaiseAndSetIfChanged has stored the new red value, so the brush combines
            // it with the current green and blue. The brush is rebuilt even when the value did not
            // change.
            PixelColor = new ImmutableSolidColorBrush(Color.FromRgb(_red, _green, _blue));
        }
    }

    public byte Green
    {
        get => _green;
        set
        {
            this.RaiseAndSetIfChanged(ref _green, value);
            PixelColor = new ImmutableSolidColorBrush(Color.FromRgb(_red, _green, _blue));
        }
    }

    public byte Blue
    {
        get => _blue;
        set
        {
            this.RaiseAndSetIfChanged(ref _blue, value);
            PixelColor = new ImmutableSolidColorBrush(Color.FromRgb(_red, _green, _blue));
        }
    }

    public ImmutableSolidColorBrush PixelColor
    {
        get => _pixelColor;
        private set => this.RaiseAndSetIfChanged(ref _pixelColor, value);
    }
}
