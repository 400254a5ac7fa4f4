using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels.Dialogs;

namespace RALBENOR.Dialogs;

public partial class LedMappingLicenseLimitDialog : Window
{
    public LedMappingLicenseLimitDialog()
    {
        // The markup must be loaded first, since the FindControl call in InitializeComponents can
        // only find the continue button once the controls exist.
        AvaloniaXamlLoader.Load(this);
        InitializeComponents();
    }

    /// <summary>
    /// Handles key down events to close the dialog when the Escape key is pressed.
    /// This allows the user to quickly dismiss the dialog using keyboard interaction.
    /// If the Escape key is pressed, the dialog is closed and the event is marked as handled.
    /// </summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="e">The event arguments containing the key that was pressed.</param>
    public void KeyDownEventHandler(object sender, KeyEventArgs e)
    {
        var handled = false;

        if (e.Key == global::Avalonia.Input.Key.Escape)
        {
            Close();
            handled = true;
        }

        // Only Escape is marked handled, so other keys keep routing.
        e.Handled = handled;
    }

    private void ContinueButton_OnClick(object? sender, RoutedEventArgs? e)
    {
        if (DataContext is LedMappingLicenseLimitDialogViewModel viewModel)
        {
            // The command runs through Fabric rather than being invoked directly. The dialog
            // closes whether or not the data context is this view model.
            RALBENOR.Utils.CommandExecutor.ExecuteCommand(viewModel.ContinueCommand);
        }
        Close();
    }

    /// <summary>
    /// Initializes the components and sets up event handlers for the dialog.
    /// Finds the Continue button and attaches the click event handler to it.
    /// </summary>
    private void InitializeComponents()
    {
        var continueButton = this.FindControl<RalbenorButton>("BPContinue");
        // If the button is missing from the markup, the dialog still opens and can be closed with
        // Escape.
        if (continueButton is not null)
        {
            continueButton.Click += ContinueButton_OnClick;
        }
    }
}
