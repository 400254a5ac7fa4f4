/*
 * Avalonia user control whose constructor only builds its declared layout via InitializeComponent.
 */
using Avalonia.Controls;

namespace RALBENOR.Views.Firmware;

public partial class FirmwarePanelView : UserControl
{
    public FirmwarePanelView()
    {
        InitializeComponent();
    }
}
