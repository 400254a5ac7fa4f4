/*
 * Builds the splash window with a view model made from services in App.Services, which must be set
 * up before this constructor runs.
 */
using Avalonia.Controls;
using RALBENOR.DependencyInjection;
using RALBENOR.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace RALBENOR.Pages;

public partial class SplashWindow : Window
{
	public SplashWindow()
	{
		InitializeComponent();

		ViewModelServices viewModelServices = App.Services.GetRequiredService<ViewModelServices>();

		DataContext = new SplashWindowViewModel(viewModelServices);
	}
}
