/*
 * Window whose Enter key and add button first commit any numeric fields still being edited
 * anywhere in its visual tree, then run the view model's add command and close. Escape and the
 * close button only close. Buttons are wired in InitializeComponent once the XAML has loaded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Dialogs;

public partial class LedStripDialog : Window
{
    public LedStripDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Only Enter and Escape set Handled; any other key leaves it false, so it keeps propagating.
    /// </summary>
    public void KeyDownEventHandler(object? sender, KeyEventArgs e)
    {
        var handled = false;

        switch (e.Key)
        {
            case Key.Enter:
                HandleAddStrip();
                handled = true;
                break;

            case Key.Escape:
                Close();
                handled = true;
                break;
        }

        e.Handled = handled;
    }

    private void HandleAddStrip()
    {
        // Commits values still being typed before the command runs.
        CommitAllNumericEdits();

        if (DataContext is LedStripDialogViewModel viewModel)
        {
            Utils.CommandExecutor.ExecuteCommand(viewModel.AddStripCommand);
        }
        // Closes even when DataContext is not the expected view model, so nothing is added then.
        Close();
    }

    private void CommitAllNumericEdits()
    {
        CommitEditsRecursively(this);
    }

    private void HandleCancel()
    {
        Close();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        
        // Set commands after XAML is loaded
        var addButton = this.FindControl<RalbenorButton>("AddButton");
        if (addButton != null)
        {
            addButton.Command = ReactiveUI.ReactiveCommand.Create(HandleAddStrip);
        }

        var closeButton = this.FindControl<RalbenorButton>("CloseButton");
        if (closeButton != null)
        {
            closeButton.Click += (_, _) => HandleCancel();
        }
    }

    internal static void CommitEditsRecursively(Visual parent)
    {
        foreach (var child in parent.GetVisualChildren())
        {
            // An editing control is committed without descending further; a non-editing one falls
            // through and its children are searched.
            if (child is RalbenorNumericUpDown upDown && upDown.IsEditing)
            {
                upDown.CommitEdit();
            }
            else if (child is Visual visual)
            {
                CommitEditsRecursively(visual);
            }
        }
    }
}
