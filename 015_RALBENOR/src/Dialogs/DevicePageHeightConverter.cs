using Avalonia.Data.Converters;

namespace RALBENOR.Dialogs;

public sealed class DevicePageHeightConverter : IMultiValueConverter
{
    public static readonly DevicePageHeightConverter Instance = new();

    private const double OverflowSlack = 32;
    private const double MinHeight = 240;

    public object Convert(System.Collections.Generic.IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Only the three device view models get a fixed height; any other content gets NaN, which
        // leaves the height unset.
        // The Pixie driver dialog and the DinPixie V2 host are out of the build.
        if (values.Count < 2 || values[1] is not DmxUsbProDialogViewModel)
            return double.NaN;

        if (values[0] is not double availableHeight || double.IsNaN(availableHeight) || availableHeight <= 0)
            return double.NaN;

        // Keep 32 units of slack under the available height but never go below 240, e.g. 500 gives
        // 468 and 200 gives 240.
        return Math.Max(MinHeight, availableHeight - OverflowSlack);
    }
}
