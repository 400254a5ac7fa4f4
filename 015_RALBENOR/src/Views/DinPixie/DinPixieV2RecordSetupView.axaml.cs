/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace RALBENOR.Views.DinPixie;

public partial class DinPixieV2RecordSetupView : UserControl
{
    public DinPixieV2RecordSetupView()
    {
        InitializeComponent();
    }
}
