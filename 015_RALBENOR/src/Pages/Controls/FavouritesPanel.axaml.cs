using System.CodeDom.Compiler;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Styling;
using RALBENOR.Behaviors;
using RALBENOR.Models;
using RALBENOR.ViewModels.Show;
using Projektanker.Icons.Avalonia;

namespace RALBENOR.Pages.Controls;

public partial class FavouritesPanel : UserControl
{
    public FavouritesPanel()
    {
        InitializeComponent();
    }
}
