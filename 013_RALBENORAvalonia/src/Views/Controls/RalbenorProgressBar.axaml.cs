/*
 * Declares a templated control with no drawing logic of its own: it only exposes four styled
 * properties (percentage, status text, label visibility and bar height) that its template and
 * styles can read and bindings can set.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace RALBENOR.Avalonia.Views.Controls;

public class RalbenorProgressBar : TemplatedControl
{
    /// <summary>
    /// Percentage defaults to 0 and is stored exactly as given, with no clamping or range check in
    /// this class.
    /// </summary>
    public static readonly StyledProperty<double> PercentageProperty =
        AvaloniaProperty.Register<RalbenorProgressBar, double>(
            nameof(Percentage), 0,
            defaultBindingMode: global::Avalonia.Data.BindingMode.OneWay);

    public static readonly StyledProperty<string> StatusTextProperty =
        AvaloniaProperty.Register<RalbenorProgressBar, string>(
            nameof(StatusText), "",
            defaultBindingMode: global::Avalonia.Data.BindingMode.OneWay);

    public static readonly StyledProperty<bool> ShowLabelsProperty =
        AvaloniaProperty.Register<RalbenorProgressBar, bool>(
            nameof(ShowLabels), true,
            defaultBindingMode: global::Avalonia.Data.BindingMode.OneWay);

    /// <summary>
    /// With OneWay as the default, a binding without an explicit mode pushes values into the
    /// control but never back to the source.
    /// </summary>
    public static readonly StyledProperty<double> BarHeightProperty =
        AvaloniaProperty.Register<RalbenorProgressBar, double>(
            nameof(BarHeight), 6,
            defaultBindingMode: global::Avalonia.Data.BindingMode.OneWay);

    public double Percentage
    {
        get => GetValue(PercentageProperty);
        set => SetValue(PercentageProperty, value);
    }

    public string StatusText
    {
        get => GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }

    public bool ShowLabels
    {
        get => GetValue(ShowLabelsProperty);
        set => SetValue(ShowLabelsProperty, value);
    }

    public double BarHeight
    {
        get => GetValue(BarHeightProperty);
        set => SetValue(BarHeightProperty, value);
    }
}
