using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RALBENOR.Merge;

namespace RALBENOR.Views.Firmware
{
    public partial class FirmwarePanelView : UserControl
    {
    }
}
