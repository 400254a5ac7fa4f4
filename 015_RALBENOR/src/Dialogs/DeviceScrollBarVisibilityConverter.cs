using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;

namespace RALBENOR.Dialogs;

public sealed class DeviceScrollBarVisibilityConverter : IValueConverter
{
    public static readonly DeviceScrollBarVisibilityConverter Instance = new();

    /// <summary>
    /// The three device pages get Disabled scrolling so they fit the height they are given; other
    /// content keeps scrolling with the bar hidden.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        // The Pixie driver dialog and the DinPixie V2 host are out of the build.
        => value is DmxUsbProDialogViewModel
            ? ScrollBarVisibility.Disabled
            : ScrollBarVisibility.Hidden;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
