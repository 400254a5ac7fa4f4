/*
 * Builds a user control whose contents come entirely from its Avalonia markup, which the
 * constructor loads through the XAML loader; the code itself adds no behaviour.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Utils.Devices.Firmwares;
using Projektanker.Icons.Avalonia;

namespace RALBENOR.Pages;

public partial class FirmwareSelectorControl : UserControl
{
    /// <summary>
    /// The markup must load here, before anything touches the control, because child controls and
    /// bindings declared in markup exist only after loading.
    /// </summary>
    public FirmwareSelectorControl() => InitializeComponent();

    /// <summary>
    /// Loading requires the markup's x:Class to match this type's full name,
    /// RALBENOR.Pages.FirmwareSelectorControl.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
