/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace RALBENOR.Pages
{
    public partial class LedMappingAboutControl : UserControl
    {
        public LedMappingAboutControl()
        {
            InitializeComponent();
        }
    }
}
