/*
 * Avalonia user control whose constructor only loads its XAML-declared layout.
 */
using Avalonia.Controls;

namespace RALBENOR.Pages.Controls;

public partial class DuplicateFixturePanel : UserControl
{
    public DuplicateFixturePanel()
    {
        InitializeComponent();
    }
}
