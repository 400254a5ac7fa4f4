using Avalonia.Data.Converters;

namespace RALBENOR.ViewModels.Controls.Merge;

/// <summary>
/// Shared <see cref="IValueConverter"/> instances for the merge contributor rows, so XAML can
/// reference each converter via <c>{x:Static}</c>.
/// </summary>
public static class ContributorRowConverters
{
    /// <summary>
    /// Full opacity when <see langword="true"/>; dims to 0.25 opacity when <see langword="false"/>.
    /// </summary>
    public static readonly FuncValueConverter<bool, double> BoolToOpacity =
        new(enabled => enabled ? 1.0 : 0.25);
}
