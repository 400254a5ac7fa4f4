/*
 * Splash window that loads its layout, then binds a new SplashWindowViewModel, built from
 * application-wide ViewModelServices, as its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using RALBENOR.DependencyInjection;
using RALBENOR.ViewModels;
using RALBENOR.Views;
using Microsoft.Extensions.DependencyInjection;

namespace RALBENOR.Pages;

public partial class RalbenorLedMappingSplashScreen : Window
{
    public RalbenorLedMappingSplashScreen()
    {
        InitializeComponent();

        // App.ServiceProvider must already be built here; GetRequiredService throws if
        // ViewModelServices is not registered.
        ViewModelServices viewModelServices = App.ServiceProvider.GetRequiredService<ViewModelServices>();
        this.DataContext = new SplashWindowViewModel(viewModelServices);

    }


}
