/*
 * Startup and dialog handling for the main window: starting background work, confirming quit,
 * taking a preloaded show and selecting the startup show, and opening the feedback dialog.
 * ApplyPreloadedShowAsync stores a pending show-load task in _pendingShowLoad, and
 * SelectStartupShowAsync later awaits and clears it, so the preload must be handed over first for
 * its result to be used. Quit sets _quitConfirmed before closing the window.
 */
#region

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Services;
using RALBENOR.Data.Shows;
using RALBENOR.Dialogs;
using RALBENOR.Models;
using RALBENOR.Services;
using RALBENOR.Services.Cloud;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using Microsoft.Extensions.DependencyInjection;

#endregion

namespace RALBENOR;

public partial class MainWindow : Window
{
  /// <summary>
  /// Lets a synchronous caller start the background work without awaiting it; ConfigureAwait(false)
  /// means nothing after the await needs the UI thread.
  /// </summary>
  private async void RunBackgroundTasks()
  {
    await RunBackgroundTasksAsync().ConfigureAwait(false);
  }

  /// <summary>
  /// Asks the user to confirm quitting and closes the window when confirmed.
  /// </summary>
  private async Task ConfirmQuitAsync(ITimingProvider timingProvider)
  {
    // ConfigureAwait(true) resumes on the UI thread, which Close needs; the last argument supplies
    // the localized "quit anyway" label.
    bool confirmed = await App.Services.GetRequiredService<IDialogManager>().ShowConfirmationAsync(
      _localizationSource.Localization.FindLocalizedStringOrReturnTheKey("DinPixieFw_QuitTitle"),
      _localizationSource.Localization.FindLocalizedStringOrReturnTheKey("DinPixieFw_QuitBody"),
      timingProvider,
      CancellationToken.None,
      null,
      true,
      _localizationSource.Localization.FindLocalizedStringOrReturnTheKey("DinPixieFw_QuitAnyway")).ConfigureAwait(true);
    if (confirmed)
    {
      // Set before Close, so the flag is already true once closing begins.
      _quitConfirmed = true;
      Close();
    }
  }

  private async Task ApplyPreloadedShowAsync(Task<ShowWithBanksState> showLoad)
  {
    MainWindowViewModel viewModel = GetMainViewModel();
    if (viewModel != null)
    {
      await Task.Delay(50).ConfigureAwait(true);
      ApplyViewModel(viewModel);
    }
    // Stored even when there is no view model; SelectStartupShowAsync picks it up later.
    _pendingShowLoad = showLoad;
  }

  private async Task SelectStartupShowAsync()
  {
    MainWindowViewModel viewModel = DataContext as MainWindowViewModel;
    if (viewModel == null)
    {
      return;
    }
    ShowWithBanksState preloadedState = null;
    if (_pendingShowLoad != null)
    {
      try
      {
        // A failed load is only logged, and startup carries on with preloadedState still null.
        preloadedState = await _pendingShowLoad.ConfigureAwait(true);
      }
      catch (Exception exception)
      {
        App.Logger.LogException(exception);
      }
      // Cleared so the same load task is awaited only once.
      _pendingShowLoad = null;
    }
    string name = _appSettings.Preferences.StartupShowName;
    string lastShow = _appSettings.Preferences.LastShow;
    var showNames = (from x in viewModel.ShowManager.Shows
    select x.Name).ToList();
    // A null result means no show is selected at startup.
    string startupShow = StartupShowResolver.Resolve(showNames, name, lastShow);
    if (startupShow != null)
    {
      try
      {
        // A ShowLoadFailedException is ignored, so a show that fails to load does not stop
        // startup.
        viewModel.ShowManager.Select(startupShow, preloadedState);
      }
      catch (ShowLoadFailedException)
      {
      }
    }
  }

  private async Task ShowFeedbackDialogAsync()
  {
    // Captured before the dialog opens, so the image shows the main window rather than the dialog.
    byte[] screenshot = await ScreenshotCapture.CaptureWindowAsync(this);
    IRalvoVoService requiredService = App.Services.GetRequiredService<IRalvoVoService>();
    PendingFeedbackQueue requiredService2 = App.Services.GetRequiredService<PendingFeedbackQueue>();
    IAppSettings requiredService3 = App.Services.GetRequiredService<IAppSettings>();
    INotificationService requiredService4 = App.Services.GetRequiredService<INotificationService>();
    ILocalizationViewModel requiredService5 = App.Services.GetRequiredService<ILocalizationViewModel>();
    IShowArchive requiredService6 = App.Services.GetRequiredService<IShowArchive>();
    IShowManager requiredService7 = App.Services.GetRequiredService<IShowManager>();
    IRalbenorLogger requiredService8 = App.Services.GetRequiredService<IRalbenorLogger>();
    FeedbackDialogViewModel dataContext = new FeedbackDialogViewModel(screenshot, requiredService, requiredService2, requiredService3, requiredService4, requiredService5, requiredService6, requiredService7, requiredService8);
    FeedbackDialog window = new FeedbackDialog
    {
      DataContext = dataContext
    };
    await App.Services.GetRequiredService<IDialogService>().ShowAsync(window);
  }
}
