/*
 * Avalonia user control that loads its markup and shares a bool-to-text converter.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace RALBENOR.Visualiser;

public sealed partial class VisualiserFixturePanel : UserControl
{
    /// <summary>
    /// Static, so bindings can reference it without an instance.
    /// </summary>
    public static readonly IValueConverter ChevronOf = new FuncValueConverter<bool, string>(GetChevron);

    public VisualiserFixturePanel()
    {
        InitializeComponent();
    }
}
