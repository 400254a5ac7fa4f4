/*
 * Settings dialog window that closes on Escape or its close button, reports a fixed 800 by 600
 * size through the workaround interface, and disposes its view model once closed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Ralbenor;
using System;

namespace RALBENOR;

public partial class RalbenorOdeSettingsPage : ReactiveWindow<RalbenorOdeSettingsPageViewModel>, IAvaloniaDialogWindowSizeWorkaround
{

    public RalbenorOdeSettingsPage()
    {
        InitializeComponent();
    }
    #region "IAvaloniaDialogWindowSizeWorkaround"

    public double HardcodedHeight { get { return 600.0; } }
    public double HardcodedWidth { get { return 800.0; } }

    #endregion

    public void KeyDownEventHandler(object sender, KeyEventArgs e)
    {
        var handled = false;
        if (e.Key == Key.Escape)
        {
            Close();
            handled = true;
        }
        // Other keys stay unhandled so other handlers still see them.
        e.Handled = handled;
    }

    public void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Disposal runs after the base close handling, and the null check skips it when no view
        // model was set.
        ViewModel?.Dispose();
    }
}
