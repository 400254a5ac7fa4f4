/*
 * Avalonia user control whose constructor loads its layout from markup.
 */
using Avalonia.Controls;
using RALBENOR.Models.Devices;

namespace RALBENOR.Pages.Controls
{
    public partial class PatchDetailPanel : UserControl
{
    public PatchDetailPanel()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}

}
