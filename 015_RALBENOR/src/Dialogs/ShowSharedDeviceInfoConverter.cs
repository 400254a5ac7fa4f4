using Avalonia.Data;
using Avalonia.Data.Converters;
using RALBENOR.Dialogs;
using System;
using System.Globalization;

namespace RALBENOR.Dialogs;

/// <summary>
/// Converter that hides the shared device info for device dialogs that carry their own
/// device configuration. Returns true for every other value.
/// </summary>
public sealed class ShowSharedDeviceInfoConverter : IValueConverter
{
    public static readonly ShowSharedDeviceInfoConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Every value that is not one of these four dialog models, including null, shows the
        // shared info.
        return value is not RalbenorHwDeviceDialogViewModel
               && value is not DmxUsbProDialogViewModel;
        // The Pixie driver dialog and the DinPixie V2 host are out of the build.
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // One-way binding only.
        throw new NotSupportedException();
    }
}
