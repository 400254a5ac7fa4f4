/*
 * Avalonia user control whose content comes from its paired XAML, loaded when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace RALBENOR.Pages;

public partial class AboutControl : UserControl
{
    public AboutControl()
        => this.InitializeComponent();

    void InitializeComponent()
        => AvaloniaXamlLoader.Load(this);
}
