/*
 * Shows a dialog window for an EspDeviceViewModel that closes on Escape or its close button and
 * disposes the view model after closing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using RALBENOR.Utils.Extensions;
using Avalonia.Input;
using Avalonia.ReactiveUI;

namespace RALBENOR.Dialogs;

public partial class EspDevice : ReactiveWindow<EspDeviceViewModel>
{
    public double HardcodedHeight => 80;
    public double HardcodedWidth => 79;

    public EspDevice()
    {
        this.InitializeComponent();
        this.FixWindowPositionWorkaround();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public void Dialog_KeyUp(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                // Marks the key as handled so the Escape press is not routed on to other handlers.
                e.Handled = true;
                break;
            default:
                break;
        }
    }

    public void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // The Escape key and the close button both close the window, so both reach this disposal
        // after the base close handling.
        ViewModel.Dispose();
    }
}
