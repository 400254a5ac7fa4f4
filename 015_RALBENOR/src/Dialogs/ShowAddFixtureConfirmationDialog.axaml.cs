/*
 * Shows a confirmation window for adding a fixture, with a view model built from the manufacturer,
 * fixture and mode names, a favourite flag and a maximum instance count. The OK button or Enter
 * raises OkPressed with the view model's Value and AddToFavourites, then closes the window. The
 * Cancel button or Escape raises CancelPressed, then closes it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;

namespace RALBENOR.Dialogs;

public partial class ShowAddFixtureConfirmationDialog : Window, IAvaloniaDialogWindowSizeWorkaround
{
    public delegate void OkPressedHandler(int numberOfInstances, bool addToFavourites);
    public delegate void CancelPressedHandler();
    
    public double HardcodedHeight => 240;
    public double HardcodedWidth => 320;
    public event OkPressedHandler? OkPressed;
    public event CancelPressedHandler? CancelPressed;

    private ShowAddFixtureConfirmationDialogModelView viewModel;

    public ShowAddFixtureConfirmationDialog()
    {
        InitializeComponent();
        this.FixWindowPositionWorkaround();
    }
    
    /// <summary>
    /// Runs the parameterless constructor first, so the markup and button wiring exist before the
    /// view model becomes the DataContext.
    /// </summary>
    public ShowAddFixtureConfirmationDialog(
        string manufacturerName,
        string fixtureName,
        string modeName,
        bool isFavourite,
        int maxInstances)
        : this()
    {
        viewModel = new ShowAddFixtureConfirmationDialogModelView(manufacturerName, fixtureName, modeName, isFavourite, maxInstances);
        DataContext = viewModel;
    }

    /// <summary>
    /// Loads the markup, then attaches click handlers to the two named buttons; the ! asserts that
    /// both buttons exist in it.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);

        this.FindControl<RalbenorButton>("OkButton")!.Click += OkButton_Click;
        this.FindControl<RalbenorButton>("CancelButton")!.Click += CancelButton_Click;
    }

    /// <summary>
    /// Enter and Escape mirror OK and Cancel; setting Handled stops further routing of the key, and
    /// any other key is left untouched.
    /// </summary>
    public void keyDownEventHandler(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            OkPressed?.Invoke(viewModel.Value, viewModel.AddToFavourites);
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CancelPressed?.Invoke();
            Close();
            e.Handled = true;
        }
    }

    private void OkButton_Click(object? sender, RoutedEventArgs a)
    {
        // Does nothing while the window is hidden, so such a click neither raises OkPressed nor
        // calls Close.
        if (IsVisible)
        {
            OkPressed?.Invoke(viewModel.Value, viewModel.AddToFavourites);
            Close();
        }
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs a)
    {
        if (IsVisible)
        {
            CancelPressed?.Invoke();
            Close();
        }
    }
}
