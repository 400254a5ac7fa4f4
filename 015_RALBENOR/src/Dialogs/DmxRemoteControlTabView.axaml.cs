/*
 * Avalonia user control whose code-behind only loads its XAML-defined layout when constructed.
 */
using Avalonia.Controls;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels.Dialogs.Preferences;

namespace RALBENOR.Dialogs
{
    public partial class DmxRemoteControlTabView : UserControl
    {
        public DmxRemoteControlTabView()
        {
            // Without this call the XAML-declared content is never built.
            InitializeComponent();
        }
    }
}
