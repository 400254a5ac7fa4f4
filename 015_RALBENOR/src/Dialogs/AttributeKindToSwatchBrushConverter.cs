using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using RALBENOR.Data.Enums;

namespace RALBENOR.Dialogs;

/// <summary>
/// Per-member swatch override for the haptic attributes. These seven name a family
/// but each gets its own fixed swatch color, so the family-keyed converter would
/// paint them all one shared color. This converter keys on the exact kind and falls
/// back to the family mapping for the rest.
/// </summary>
public sealed class AttributeKindToSwatchBrushConverter : IValueConverter
{
    /// <summary>
    /// Static instance for convenient XAML `x:Static` reference and reuse.
    /// </summary>
    public static readonly AttributeKindToSwatchBrushConverter Instance = new();

    private static readonly IBrush HapticDim = new SolidColorBrush(Color.Parse("#FF453A"));
    private static readonly IBrush HapticCondition = new SolidColorBrush(Color.Parse("#32D74B"));
    private static readonly IBrush HapticEffect = new SolidColorBrush(Color.Parse("#0A84FF"));
    private static readonly IBrush HapticEffectDuration = new SolidColorBrush(Color.Parse("#F2F2F2"));
    private static readonly IBrush HapticEffectIntensity = new SolidColorBrush(Color.Parse("#FF9F0A"));
    private static readonly IBrush HapticEffectTarget = new SolidColorBrush(Color.Parse("#BF5AF2"));
    private static readonly IBrush HapticRelativeCutoff = new SolidColorBrush(Color.Parse("#AEEA00"));

    /// <inheritdoc />
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not AttributeKind kind)
        {
            return Brushes.Gray;
        }

        return kind switch
        {
            AttributeKind.HapticDim => HapticDim,
            AttributeKind.HapticCondition => HapticCondition,
            AttributeKind.HapticEffect => HapticEffect,
            AttributeKind.HapticEffectDuration => HapticEffectDuration,
            AttributeKind.HapticEffectIntensity => HapticEffectIntensity,
            AttributeKind.HapticEffectTarget => HapticEffectTarget,
            AttributeKind.HapticRelativeCutoff => HapticRelativeCutoff,
            _ => AttributeFamilyToBrushConverter.Instance.Convert(kind.ToFamily(), targetType, "solid", culture) ?? Brushes.Gray
        };
    }

    /// <inheritdoc />
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
