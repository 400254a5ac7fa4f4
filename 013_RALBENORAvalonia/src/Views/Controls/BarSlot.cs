/*
 * Where a child sits in a bar: at the start, stretched to fill, or at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace RALBENOR.Avalonia.Views.Controls;

public enum BarSlot
{
    Start,
    Fill,
    End
}
