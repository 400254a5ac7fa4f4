/*
 * Window that closes on Escape or either button click; the view-model constructor fills a null
 * Localization from the app's service container before binding it as DataContext.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RALBENOR.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace RALBENOR.Windows;

public partial class WhatsNewWindow : Window {
    public WhatsNewWindow() {
        InitializeComponent();
        // Marking Escape handled stops it from propagating; other keys pass through.
        KeyDown += (_, e) => {
            if (e.Key != Key.Escape) return;
            Close();
            e.Handled = true;
        };
    }

    public WhatsNewWindow(WhatsNewWindowViewModel viewModel) : this() {
        // GetRequiredService throws when no implementation is registered.
        viewModel.Localization ??= App.Services.GetRequiredService<ILocalizationViewModel>();
        DataContext = viewModel;
    }

    private void InitializeComponent() {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();

    private void OnGotItClicked(object sender, RoutedEventArgs e) => Close();
}
