/*
 * Code-behind for an Avalonia user control whose constructor does nothing beyond loading the
 * control's layout from its markup.
 */
using RALBENOR.Behaviors;
using RALBENOR.Data;
using RALBENOR.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Models.Selection;
using Projektanker.Icons.Avalonia;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Pages.Controls;

public partial class NodeBrowserControl : UserControl
{
    public NodeBrowserControl()
    {
        // InitializeComponent builds the child controls from the XAML, so any code added here that
        // reads or changes those controls must run after this call.
        InitializeComponent();
    }
}
