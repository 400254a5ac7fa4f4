/*
 * Code-behind for a settings control; it only loads its markup.
 */
using Avalonia.Controls;

namespace RALBENOR.Pages.Controls;

public partial class ArtNetUniverseInputDeviceSettingsControl : UserControl
{
    public ArtNetUniverseInputDeviceSettingsControl()
    {
        InitializeComponent();
    }
}
