using System;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// The automation list's list box: a plain list box that also removes its selected rows with
/// Delete or Backspace, handing them to <see cref="RemoveCommand"/> as an object array.
/// </summary>
public class AutomationListBox : ListBox
{
    public static readonly StyledProperty<ICommand?> RemoveCommandProperty =
        AvaloniaProperty.Register<AutomationListBox, ICommand?>(nameof(RemoveCommand));

    public ICommand? RemoveCommand
    {
        get => GetValue(RemoveCommandProperty);
        set => SetValue(RemoveCommandProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(ListBox);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key is Key.Delete or Key.Back && RemoveCommand is { } remove && SelectedItems is { Count: > 0 } selected)
        {
            // A copy is handed on, because removing rows changes the live selection.
            var rows = selected.Cast<object>().ToArray();
            if (remove.CanExecute(rows))
            {
                remove.Execute(rows);
                e.Handled = true;
                return;
            }
        }

        base.OnKeyDown(e);
    }
}
