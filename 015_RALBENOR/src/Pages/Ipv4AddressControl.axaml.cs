using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace RALBENOR.Pages;

/// <summary>
/// A 4-octet IPv4 editor made of four NumericUpDown boxes separated by dots.
/// Each box binds its range and value to the data context.
/// </summary>
public partial class Ipv4AddressControl : UserControl
{
    public Ipv4AddressControl()
    {
        LoadLayout();
    }

    private void LoadLayout()
    {
        // Builds the four boxes from the XAML; they bind to the inherited data context, not to
        // this control.
        AvaloniaXamlLoader.Load(this);
    }
}
