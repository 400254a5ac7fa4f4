/*
 * Settings dialog window bound to its view model, which closes on Escape or the close button. It
 * reports a fixed 800 by 600 size through the size workaround interface and disposes its view
 * model once closed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using System;
using System.Reactive.Disposables;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Ralbenor;

namespace RALBENOR;

public partial class RalbenorOctoSettingsPage : ReactiveWindow<RalbenorOctoSettingsPageViewModel>, IAvaloniaDialogWindowSizeWorkaround
{
    public RalbenorOctoSettingsPage()
    {
        InitializeComponent();
    }

    public double HardcodedHeight => 600;
    public double HardcodedWidth => 800;
    /// <summary>
    /// Only Escape is consumed. Other keys leave Handled false so they still reach other handlers.
    /// </summary>
    public void KeyDownEventHandler(object sender, KeyEventArgs e)
    {
        var handled = false;
        if (e.Key == Key.Escape)
        {
            Close();
            handled = true;
        }

        e.Handled = handled;
    }
    public void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Runs after the base close handling. The null check covers a window that was never given
        // a view model.
        ViewModel?.Dispose();
    }
}
