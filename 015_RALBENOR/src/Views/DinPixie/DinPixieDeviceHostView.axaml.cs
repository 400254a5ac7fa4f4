/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace RALBENOR.Views.DinPixie;

public partial class DinPixieDeviceHostView : UserControl
{
    public DinPixieDeviceHostView()
    {
        // Named controls from the markup exist only after this call.
        InitializeComponent();
    }
}
