using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace RALBENOR.Avalonia.Themes;

/// <summary>
/// The plain control themes of the templated controls of this library, keyed by control type.
/// The application merges one instance into its resources.
/// </summary>
public partial class RalbenorControlThemes : ResourceDictionary
{
    public RalbenorControlThemes()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
