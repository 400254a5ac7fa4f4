using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using RALBENOR.Rendering;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Firmware;
using RALBENOR.Views.DinPixie;
using RALBENOR.Views.Firmware;
using ReactiveUI;

namespace RALBENOR.Dialogs;

public partial class PreferencesDialog : Window, IAvaloniaDialogWindowSizeWorkaround
{
    public PreferencesDialog()
    {
        // Loads the XAML layout; named controls are unset before this runs.
        InitializeComponent();
    }

    /// <summary>
    /// Deferred content: the firmware panel, with its data context bound to <c>Panel</c>.
    /// </summary>
    private static Control CreateFirmwarePanelView()
    {
        // Each call builds a fresh view; nothing here caches it, so state held only in the view is
        // not kept between creations.
        var view = new FirmwarePanelView();
        // A binding on DataContext itself resolves against the parent's data context, so this view
        // follows the host's Panel property and is re-pointed whenever Panel changes; a null Panel
        // leaves the view without a context.
        view.Bind(DataContextProperty, new Binding("Panel"));
        return view;
    }

    /// <summary>
    /// Deferred content: the pixel-controller device host page.
    /// </summary>
    private static Control CreateDinPixieDeviceHostView()
    {
        return new DinPixieDeviceHostView();
    }

    /// <summary>
    /// Deferred content: the second-generation controller page.
    /// </summary>
    private static Control CreateDinPixieV2PageView()
    {
        return new DinPixieV2PageView();
    }

    /// <summary>
    /// Deferred content: the controller firmware page.
    /// </summary>
    private static Control CreateDinPixieFirmwareView()
    {
        return new DinPixieFirmwareView();
    }
}
