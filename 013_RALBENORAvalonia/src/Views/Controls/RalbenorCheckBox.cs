using Avalonia;
using Avalonia.Controls;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// A check box whose box and check mark are sized by <see cref="BoxSize"/> and
/// <see cref="CheckIconSize"/>; drawn by the control's theme.
/// </summary>
public class RalbenorCheckBox : CheckBox
{
    public static readonly StyledProperty<double> BoxSizeProperty =
        AvaloniaProperty.Register<RalbenorCheckBox, double>(nameof(BoxSize), 16);

    public static readonly StyledProperty<double> CheckIconSizeProperty =
        AvaloniaProperty.Register<RalbenorCheckBox, double>(nameof(CheckIconSize), 12);

    public double BoxSize
    {
        get => GetValue(BoxSizeProperty);
        set => SetValue(BoxSizeProperty, value);
    }

    public double CheckIconSize
    {
        get => GetValue(CheckIconSizeProperty);
        set => SetValue(CheckIconSizeProperty, value);
    }
}
