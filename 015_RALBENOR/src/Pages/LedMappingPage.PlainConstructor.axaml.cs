/*
 * Builds the LED mapping page, a reactive user control typed to LedMappingPageViewModel.
 */
using Avalonia.ReactiveUI;
using RALBENOR.Avalonia.Views;
using RALBENOR.Behaviors;
using RALBENOR.Localization;
using RALBENOR.ViewModels;
using ReactiveUI;

namespace RALBENOR.Pages;

public partial class LedMappingPage : ReactiveUserControl<LedMappingPageViewModel>
{
    public LedMappingPage()
    {
        // Loads the paired AXAML markup, so controls declared there exist only after this call.
        InitializeComponent();
    }
}
