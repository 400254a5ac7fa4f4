/*
 * A dialog window that closes when Escape is pressed or its close button is clicked, and disposes
 * its view model after closing. It reports a fixed 800 by 600 size through the window-size
 * workaround interface.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;

namespace RALBENOR.Dialogs;

public partial class RalbenorHwDeviceDialog : ReactiveWindow<RalbenorHwDeviceDialogViewModel>, IAvaloniaDialogWindowSizeWorkaround
{
    public double HardcodedHeight => 600.0d;

    public double HardcodedWidth => 800.0d;

    public RalbenorHwDeviceDialog()
    {
        this.InitializeComponent();
        this.FixWindowPositionWorkaround();

    }

    public void KeyDownEventHandler(object? sender, KeyEventArgs e)
    {
        var handled = false;


        if (e.Key == Key.Escape)
        {
            Close();
            handled = true;
        }

        // Only Escape marks the event handled, so other keys keep routing to other handlers.
        e.Handled = handled;
    }

    public void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Null-conditional because no view model may have been assigned.
        ViewModel?.Dispose();
    }
}
