/*
 * Turns the update service's state stream into on-screen flags and localized texts, filters the
 * service's version history to the selected channel, and saves setting changes. The constructor
 * first builds the stage list and picks the selected stage from settings, then wires the
 * subscriptions. The state and history streams are moved to the main thread scheduler before any
 * bound property is set. Picking a stage other than the saved channel calls SetChannel on the
 * service, and the history filter follows the same selection. Restarting asks about unsaved work
 * before handing over to the service.
 */
using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.DependencyInjection;
using RALBENOR.Utils.Extensions;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Windows.Input;

namespace RALBENOR.ViewModels.Controls;

/// <summary>
/// ViewModel for the Updates screen, handling update checking and downloading from the selected update channel.
/// </summary>
public sealed partial class UpdatesViewModel : RalbenorBaseViewModel, IUpdatesViewModel, ILocalizableViewModel
{
    #region Private members
    /// <summary>
    /// The update service.
    /// </summary>
    private readonly IUpdateService _updateService;
    /// <summary>
    /// ApplyState rewrites every reactive field from here to _hasError, plus ShowUpdateInfo, on
    /// each state change, so none of them carries over from a previous state.
    /// </summary>
    [Reactive] private bool _isDownloading;
    [Reactive] private int _downloadProgress;
    [Reactive] private bool _isUpdateReady;
    [Reactive] private bool _isUpdateAvailable;
    /// <summary>
    /// ApplyState never touches this field; the constructor subscription writes it back to the app
    /// settings.
    /// </summary>
    [Reactive] private bool _autoDownloadUpdates;
    [Reactive] private bool _isUpToDate;
    [Reactive] private bool _isChecking;
    [Reactive] private bool _hasError;
    [Reactive] private bool _showUpdateInfo;
    [Reactive] private LocalizedValue<RalbenorStage> _selectedStage;
    /// <summary>
    /// The stages that should be shown for the selected installation channel.
    /// </summary>
    private readonly ReadOnlyObservableCollection<LocalizedValue<RalbenorStage>> _stages;
    /// <summary>
    /// RefreshList replaces this collection wholesale instead of changing its items.
    /// </summary>
    [Reactive] private ReadOnlyObservableCollection<VersionHistoryEntry> _versionHistoryEntries;
    [Reactive] private string _currentVersion = string.Empty;
    [Reactive] private string _statusText = string.Empty;
    [Reactive] private string _downloadStatusText = string.Empty;
    [Reactive] private string _updateAvailableText = string.Empty;
    [Reactive] private string _needsUpdateText = string.Empty;
    #endregion

    #region Public properties
    /// <summary>
    /// Gets the localized selectable stages for update channels.
    /// </summary>
    public ReadOnlyObservableCollection<LocalizedValue<RalbenorStage>> Stages => _stages;
    /// <summary>
    /// Gets the command that checks for updates.
    /// </summary>
    public ICommand CheckForUpdatesCommand { get; }
    /// <summary>
    /// Gets the command that restarts into the update.
    /// </summary>
    public ICommand RestartToUpdateCommand { get; }
    /// <summary>
    /// Gets the command that downloads the currently available update.
    /// </summary>
    public ICommand DownloadPendingUpdateCommand { get; }

    /// <summary>
    /// Restarts into the downloaded update, offering to save unsaved changes first.
    /// </summary>
    private async Task RestartApplicationAsync()
    {
        // Prompts only when persisted data is dirty; otherwise it restarts straight away.
        if (Services.PersistenceService.IsAnyDirty)
        {
            var title = FindLocalizedStringOrReturnTheKey("SaveShow");
            var message = FindLocalizedStringOrReturnTheKey("OverwriteCurrentShowBeforeExit");
            var choice = await Services.DialogManager
                .ShowYesNoCancelDialogAsync(title, message, CancellationToken.None, true)
                .ConfigureAwait(true);

            // Cancel abandons the restart. No falls through and restarts without saving. Yes saves
            // first and then restarts.
            if (choice == DialogResult.Cancel) return;
            if (choice == DialogResult.Yes) await Services.MainWindowViewModel.SaveForCloseAsync().ConfigureAwait(true);
        }

        _updateService.RestartToUpdate();
    }
    #endregion

    #region Constructor / Destructor
    /// <summary>
    /// Initializes a new instance of the <see cref="UpdatesViewModel"/> class.
    /// </summary>
    public UpdatesViewModel(ViewModelServices services) : base(services)
    {
        _updateService = services.UpdateService;

        var stages = new ObservableCollection<LocalizedValue<RalbenorStage>>();
        // Stages arrive in the order Stable, Preview, then Dev, and Dev is included only for a Dev
        // install.
        foreach (var stage in GetSupportedStages(_updateService.InstallChannel)) stages.Add(this.Localize(stage, true));
        _stages = new ReadOnlyObservableCollection<LocalizedValue<RalbenorStage>>(stages);

        // Falls back to the first entry, Stable, when the saved channel is not offered. For
        // example, a saved Dev channel on a Stable install selects Stable.
        SelectedStage = Stages.SingleOrDefault(v => v.InitialValue == Services.AppSettings.SelectedUpdateChannel) ?? Stages.First();

        CurrentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "Unknown";

        var summaries = new ObservableCollection<VersionHistoryEntry>();
        // The list stays empty until the history stream emits.
        VersionHistoryEntries = new ReadOnlyObservableCollection<VersionHistoryEntry>(summaries);

        // Setting the field directly avoids a change notification during construction, and the
        // Skip(1) below drops the initial value as well.
        _autoDownloadUpdates = Services.AppSettings.AutoDownloadUpdates;

        CheckForUpdatesCommand = BuildCommand(ct => _updateService.CheckForUpdatesAsync(ct));
        RestartToUpdateCommand = ReactiveCommand.CreateFromTask(RestartApplicationAsync);
        DownloadPendingUpdateCommand = BuildCommand(ct => _updateService.DownloadPendingUpdateAsync(ct));

        // Skip(1) drops the value emitted on subscription, so only later changes are written to
        // settings.
        this.WhenAnyValue(x => x.AutoDownloadUpdates)
            .Skip(1)
            .Subscribe(value => Services.AppSettings.AutoDownloadUpdates = value)
            .AddToCompositeDisposable(Disposables);

        // Combining with LocalizationStrings reruns ApplyState with the last state whenever the
        // language changes, which re-localizes every text. The strings themselves are discarded.
        _updateService.State
            .CombineLatest(this.WhenAnyValue(x => x.LocalizationStrings), (state, _) => state)
            .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
            .Subscribe(ApplyState)
            .AddToCompositeDisposable(Disposables);

        // The filter is recomputed whenever either the history or the selected stage changes.
        _updateService.VersionHistory
            .CombineLatest(this.WhenAnyValue(x => x.SelectedStage), (summaries, stage) => (IReadOnlyList<VersionHistoryEntry>)GetSummariesForStage(summaries, stage?.InitialValue))
            .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
            .Subscribe(RefreshList)
            .AddToCompositeDisposable(Disposables);

        // The filter skips null and the already-saved channel, so a matching initial selection
        // does not call SetChannel. The Stable fallback for a saved Dev channel does call it once.
        this.WhenAnyValue(x => x.SelectedStage)
            .Where(value => value != null && value.InitialValue != Services.AppSettings.SelectedUpdateChannel)
            .Subscribe(value => _updateService.SetChannel(value.InitialValue))
            .AddToCompositeDisposable(Disposables);
    }
    #endregion

    #region Private methods
    /// <summary>
    /// Yields Stable and Preview for every install, and adds Dev only when the install channel is
    /// Dev.
    /// </summary>
    public static IEnumerable<RalbenorStage> GetSupportedStages(RalbenorStage installChannel)
    {
        yield return RalbenorStage.Stable;
        yield return RalbenorStage.Preview;

        if (installChannel == RalbenorStage.Dev)
        {
            yield return RalbenorStage.Dev;
        }
    }

    private void ApplyState(UpdateState state)
    {
        // Status starts from the current StatusText, so a state the switch does not match keeps
        // the last status. Every other value starts from its default.
        var status = StatusText;
        var downloading = false;
        var updateReady = false;
        var updateAvailable = false;
        var upToDate = false;
        var checking = false;
        var errorStatus = false;
        var updateInfoVisible = false;
        var progress = 0;
        var downloadStatus = string.Empty;
        var availableText = string.Empty;
        var readyText = string.Empty;

        switch (state)
        {
            case IdleState: status = FindLocalizedStringOrReturnTheKey("UpToDate"); upToDate = true; break;
            case CheckingState: status = FindLocalizedStringOrReturnTheKey("CheckingForUpdates"); checking = true; break;
            // The available text reuses the status string. The ready text is prepared, but
            // IsUpdateReady stays false.
            case UpdateAvailableState u: status = Loc("UpdateVersionAvailable", u.Version); readyText = Loc("UpdateToVersionReady", u.Version); availableText = status; updateAvailable = true; updateInfoVisible = true; break;
            case DownloadingState d: downloadStatus = Loc("DownloadingUpdate", d.Version); status = downloadStatus; downloading = true; progress = d.ProgressPercent; availableText = Loc("UpdateVersionAvailable", d.Version); updateInfoVisible = true; break;
            case ReadyState r: status = Loc("UpdateToVersionReady", r.Version); readyText = status; availableText = Loc("UpdateVersionAvailable", r.Version); updateReady = true; updateInfoVisible = true; break;
            // Null MessageArgs becomes an empty array, so Loc returns the localized text without
            // formatting.
            case ErrorState e: status = Loc(e.MessageKey, e.MessageArgs ?? []); errorStatus = true; break;
            // All flags stay false here, so no update info or progress is flagged.
            case UpdateNotEntitledState: status = FindLocalizedStringOrReturnTheKey("UpdatesNotEntitled"); break;
        }

        StatusText = status;
        IsDownloading = downloading;
        IsUpdateReady = updateReady;
        IsUpdateAvailable = updateAvailable;
        IsUpToDate = upToDate;
        IsChecking = checking;
        HasError = errorStatus;
        ShowUpdateInfo = updateInfoVisible;
        DownloadProgress = progress;
        DownloadStatusText = downloadStatus;
        UpdateAvailableText = availableText;
        NeedsUpdateText = readyText;
    }

    private string Loc(string key, params object[] args)
    {
        var text = FindLocalizedStringOrReturnTheKey(key);
        // string.Format runs only when arguments are given. Text returned for a key without
        // arguments is used as is, even if it contains braces.
        return args.Length > 0 ? string.Format(text, args) : text;
    }

    private void RefreshList(IReadOnlyList<VersionHistoryEntry> summaries)
    {
        // Copying into a new collection and replacing the property raises one property change
        // instead of one notification per item.
        var collection = new ObservableCollection<VersionHistoryEntry>(summaries);
        VersionHistoryEntries = new ReadOnlyObservableCollection<VersionHistoryEntry>(collection);
    }

    private static IReadOnlyList<VersionHistoryEntry> GetSummariesForStage(IReadOnlyList<VersionHistoryEntry> summaries, RalbenorStage? stage)
    {
        // With no stage selected, the list shown is empty.
        if (!stage.HasValue) return [];
        // Any stage other than Dev or Preview maps to "stable".
        var selectedChannel = stage.Value switch
        {
            RalbenorStage.Dev => "dev",
            RalbenorStage.Preview => "preview",
            _ => "stable"
        };

        // The comparison ignores case, so an entry whose Channel is "Preview" matches "preview".
        return summaries.Where(v => string.Equals(v.Channel, selectedChannel, StringComparison.OrdinalIgnoreCase)).ToList();
    }
    #endregion
}
