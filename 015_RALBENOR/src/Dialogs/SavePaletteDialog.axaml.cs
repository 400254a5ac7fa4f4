/*
 * Save-palette window: loads its XAML, binds a view model, closes when that model raises
 * CloseRequested, and on opening focuses the name box with its text selected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using global::Avalonia.Markup.Xaml;

namespace RALBENOR.Dialogs;

public partial class SavePaletteDialog : Window
{
    public SavePaletteDialog()
    {
        InitializeComponent();
    }

    public SavePaletteDialog(SavePaletteDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.CloseRequested += (_, _) => Close();
        // This waits for Opened so focus lands in a shown window, and it is skipped if no
        // NameTextBox is found.
        Opened += (_, _) =>
        {
            var nameInput = this.FindControl<RALBENOR.Avalonia.Views.Controls.RalbenorTextBox>("NameTextBox");
            if (nameInput is not null)
            {
                nameInput.Focus();
                nameInput.SelectAll();
            }
        };
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
