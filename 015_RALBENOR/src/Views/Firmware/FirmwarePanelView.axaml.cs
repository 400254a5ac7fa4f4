/*
 * User control whose constructor only builds the firmware panel from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels.Firmware;

namespace RALBENOR.Views.Firmware
{
    public partial class FirmwarePanelView : UserControl
    {
        public FirmwarePanelView()
        {
            // Must run first so the controls declared in markup exist.
            InitializeComponent();
        }
    }
}
