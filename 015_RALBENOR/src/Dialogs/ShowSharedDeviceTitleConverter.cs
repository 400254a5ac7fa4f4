using Avalonia.Data;
using Avalonia.Data.Converters;
using RALBENOR.Dialogs;
using System;
using System.Globalization;

namespace RALBENOR.Dialogs;

/// <summary>
/// Converter that hides the "Shared device info" title for the Pixie driver, DIN Pixie host
/// and DMX USB Pro dialogs.
/// </summary>
public sealed class ShowSharedDeviceTitleConverter : IValueConverter
{
    public static readonly ShowSharedDeviceTitleConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only three types are listed here; the hardware device dialog still shows the title while
        // its shared info is hidden by the sibling converter.
        // The Pixie driver dialog and the DinPixie V2 host are out of the build.
        return !(value is DmxUsbProDialogViewModel);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // One-way binding only.
        throw new NotSupportedException();
    }
}
