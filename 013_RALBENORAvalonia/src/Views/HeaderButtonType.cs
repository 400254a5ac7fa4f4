/*
 * Kind of header button: Custom, or one of the built-in Palette, Eye, Menu and Help buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.VisualTree;
using CommunityToolkit.Diagnostics;
using ReactiveUI;
using System.Reactive.Disposables;

namespace RALBENOR.Avalonia.Views;

public enum HeaderButtonType
{
    Custom,
    Palette,
    Eye,
    Menu,
    Help
}
