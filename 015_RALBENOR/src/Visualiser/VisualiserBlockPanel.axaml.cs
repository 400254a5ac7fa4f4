/*
 * A user control whose content comes from its matching XAML file.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Visualiser;

public sealed class VisualiserBlockPanel : UserControl
{
    public VisualiserBlockPanel()
    {
        // Loads the markup so its child controls exist once construction ends.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
