/*
 * Two ordering rules for a flexible panel: by filling space or by weight.
 */
using Avalonia;
using Avalonia.Controls;

namespace RALBENOR.Avalonia.Views;

public enum FlexiblePanelOrder
{
    ByFillingSpace,
    ByWeight,
}
