/*
 * Avalonia user control whose constructor builds its visual content from the paired XAML markup.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
#pragma warning disable 219, 414, 649, 1591, 0169

namespace RALBENOR.Dialogs
{
    public partial class RemoteControlSettingsPageView : global::Avalonia.Controls.UserControl
    {
        public RemoteControlSettingsPageView()
        {
            // Builds the control tree from the XAML; without this call the control shows nothing.
            InitializeComponent();
        }
    }
}
