using CommunityToolkit.Diagnostics;
using RALBENOR.ViewModels;

namespace RALBENOR.Utils.LedMapping;

/// <summary>
/// The LED mapping page's answers to its licence limit dialog: Stop halts the page's playback
/// when the dialog opens, Continue restarts the page's licence timer and resumes playback.
/// </summary>
public sealed class LedMappingLicenseDialogActions : ILedMappingLicenseDialogActions
{
    private readonly ILedMappingPageViewModel _ledMappingPageViewModel;

    public LedMappingLicenseDialogActions(ILedMappingPageViewModel ledMappingPageViewModel)
    {
        Guard.IsNotNull(ledMappingPageViewModel);

        _ledMappingPageViewModel = ledMappingPageViewModel;
    }

    /// <summary>
    /// The timer is restarted before playback resumes, so the next limit is counted from now.
    /// </summary>
    public void Continue()
    {
        CommandExecutor.ExecuteCommand(_ledMappingPageViewModel.RestartLicenseTimerCommand);
        _ledMappingPageViewModel.StartPlayback();
    }

    public void Stop()
    {
        _ledMappingPageViewModel.StopPlayback();
    }
}
