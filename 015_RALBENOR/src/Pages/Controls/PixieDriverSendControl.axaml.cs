/*
 * Avalonia user control whose layout comes entirely from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace RALBENOR.Pages.Controls;

public partial class PixieDriverSendControl : UserControl
{
    public PixieDriverSendControl()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Applies the paired XAML to this instance at runtime.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
