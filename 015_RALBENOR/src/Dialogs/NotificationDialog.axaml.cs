/*
 * Builds a notification window whose view model is resolved from the app's service container and
 * given a title, message, optional link and level. Enter and the OK button raise OkPressed and
 * then close the window. Escape and the close button close it without raising OkPressed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.DependencyInjection;
using RALBENOR.Utils.Extensions;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using RALBENOR.Data.Services;

namespace RALBENOR.Dialogs;

public partial class NotificationDialog : Window
{
    public delegate void OkPressedHandler();
    // Custom event that other classes can subscribe to
    public event OkPressedHandler? OkPressed;

    public NotificationDialog()
    {
        // Loads the markup and attaches the button handlers, so the chained constructor runs it
        // before DataContext is set.
        InitializeComponent();
        this.FixWindowPositionWorkaround();
    }

    public NotificationDialog(string title, string outputMessage, string? moreInfoUrl = null,
        NotificationLevel level = NotificationLevel.Information)
        : this()
    {
        var viewModel =
            new NotificationDialogModelView(App.Services.GetRequiredService<ViewModelServices>(), title,
                outputMessage, moreInfoUrl ?? string.Empty, level);
        DataContext = viewModel;
    }

    public void keyDownEventHandler(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Subscribers run before Close, while the window is still open.
            OkPressed?.Invoke();
            this.Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape cancels: it closes like the close button and skips OkPressed.
            this.Close();
            e.Handled = true;
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        var OkButton = this.FindControl<RalbenorButton>("OkButton");

        OkButton.Click += OnOkButtonOnClick;
        var CloseButton = this.FindControl<RalbenorButton>("CloseButton");
        CloseButton.Click += (_, _) => Close();
    }

    private void OnOkButtonOnClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        OkPressed?.Invoke();
        this.Close();
    }
}
