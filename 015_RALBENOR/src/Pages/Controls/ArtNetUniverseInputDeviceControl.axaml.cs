/*
 * Code-behind for a user control that only loads its markup layout when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.ReactiveUI;


namespace RALBENOR.Pages.Controls;

public partial class ArtNetUniverseInputDeviceControl : UserControl
{
    public ArtNetUniverseInputDeviceControl()
    {
        InitializeComponent();
    }
}
