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

public class FavouritesPanel : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.23.0")]
    internal global::Avalonia.Controls.UserControl Root;

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.23.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true) {
        if (loadXaml) {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        Root = this.FindControl<global::Avalonia.Controls.UserControl>("Root");
    }

    public FavouritesPanel()
    {
        InitializeComponent();
    }
}
