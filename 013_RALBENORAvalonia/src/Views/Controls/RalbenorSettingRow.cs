using Avalonia;
using Avalonia.Controls;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// One row of a settings page: its <see cref="Title"/> and <see cref="Description"/> on the left,
/// the setting's own control (the row's content) on the right, and a divider under the row unless
/// <see cref="ShowDivider"/> is false. Drawn by the control's theme.
/// </summary>
public class RalbenorSettingRow : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<RalbenorSettingRow, string?>(nameof(Title));

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<RalbenorSettingRow, string?>(nameof(Description));

    public static readonly StyledProperty<bool> ShowDividerProperty =
        AvaloniaProperty.Register<RalbenorSettingRow, bool>(nameof(ShowDivider), true);

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public bool ShowDivider
    {
        get => GetValue(ShowDividerProperty);
        set => SetValue(ShowDividerProperty, value);
    }
}
