/*
 * Handles Escape key presses on the dialog by closing the current dialog host.
 */
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Projektanker.Icons.Avalonia;

namespace RALBENOR.Dialogs;

public partial class CustomFixtureDialog : Window
{
    private void KeyDownEventHandler(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.Escape)
        {
            // Marked handled so other key handlers skip this Escape press.
            e.Handled = true;
            DialogHost.CloseCurrent();
        }
    }
}
