/*
 * Code-behind whose constructor loads this control's paired XAML markup through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace RALBENOR.Pages.Controls.Merge;

public partial class ContributorRowControl : UserControl
{
    public ContributorRowControl()
    {
        InitializeComponent();
    }
}
