/*
 * Holds the update page's state: check and download flags, status texts, the version history and
 * the stage and channel pickers. Picking a stage rebuilds the channel list from the channel cache,
 * keeping the channels that match that stage. Picking a channel saves it to settings, copies its
 * tier flags onto the view model and pushes it to a subject for observers. The remaining
 * properties store their value and raise a change notification only when it differs.
 */
namespace RALBENOR.ViewModels.Controls;

using Avalonia.Platform.Storage;
using DynamicData;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Enums;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using Sentry;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;

public partial class UpdatesViewModel : ViewModelBase
{
    private readonly object _selectedUpdateChannelLock = new();
    private readonly SourceList<VersionHistoryEntry> _versionsSource = new SourceList<VersionHistoryEntry>();
    /// <summary>
    /// Keyed by each channel's Source, so the cache holds at most one channel per update source,
    /// and a later channel with the same source replaces the earlier one.
    /// </summary>
    private readonly SourceCache<UpdateChannel, UpdateSource> _updateChannelsCache = new(x => x.Source);
    private readonly SourceList<UpdateChannel> _updateChannelsSource = new();
    /// <summary>
    /// Keyed by the stage itself, so each stage appears at most once.
    /// </summary>
    private readonly SourceCache<RalbenorStage, RalbenorStage> _updateStagesCache = new(x => x);
    private readonly SourceList<RalbenorStage> _updateStagesSource = new SourceList<RalbenorStage>();
    /// <summary>
    /// Hands its latest channel to each new subscriber and also pushes every later selection.
    /// </summary>
    private readonly BehaviorSubject<UpdateChannel> _selectedUpdateChannelSubject;
    private readonly IDisposable _versionsCacheSubscription;

    private UpdateChannel? _currentUpdateChannel;
    private string _currentVersion = string.Empty;
    private int _downloadProgress;
    private string _downloadStatusText = string.Empty;
    private bool _hasError;
    private bool _isChecking;
    private bool _isDownloading;
    private bool _isUpdateAvailable;
    private bool _isUpdateReady;
    private bool _isUpToDate;
    private bool _isLatest;
    private bool _isBeta;
    private bool _isAlpha;
    private bool _isDev;
    private string _needsUpdateText = string.Empty;
    private string _statusText = string.Empty;
    private bool _showUpdateInfo;
    private string _updateAvailableText = string.Empty;
    private UpdateFileInfo? _updateFileInfo;
    private UpdateSource _updateSource;
    private LocalizedValue<UpdateChannel> _selectedUpdateChannel;
    /// <summary>
    /// Declared non-null without a value, so the getter returns null until a stage is first
    /// assigned.
    /// </summary>
    private LocalizedValue<RalbenorStage> _selectedStage = null!;
    private RalbenorStage? _currentStage;
    private bool _autoDownloadUpdates;

    public ICommand CheckForUpdatesCommand { get; }
    public ICommand DownloadPendingUpdateCommand { get; }
    public ICommand RestartToUpdateCommand { get; }
    /// <summary>
    /// Replaced as a whole by the SelectedStage setter instead of being edited, which is why that
    /// setter raises the change itself.
    /// </summary>
    public ReadOnlyObservableCollection<LocalizedValue<UpdateChannel>> UpdateChannels { get; set; } = new([]);
    public ReadOnlyObservableCollection<LocalizedValue<RalbenorStage>> Stages { get; private set; } = new([]);
    public ReadOnlyObservableCollection<VersionHistoryEntry> VersionHistoryEntries { get; set; } = new([]);

    public LocalizedValue<RalbenorStage> SelectedStage
    {
        get => _selectedStage;
        set
        {
            // The field must be updated before filtering, because the filter lambda reads
            // _selectedStage, not the incoming value.
            this.RaiseAndSetIfChanged(ref _selectedStage, value);

            ReadOnlyObservableCollection<UpdateChannel> newList;

            // Edit is used only to read the current items; the lambda leaves the cache unchanged
            // and builds the new list.
            _updateChannelsCache.Edit(x =>
            {
                // Stable is special: choosing it keeps every channel whose IsStable is true,
                // whatever its Stage, while any other stage keeps only channels whose Stage equals
                // it exactly.
                newList = new ReadOnlyObservableCollection<UpdateChannel>(new ObservableCollection<UpdateChannel>(x.Items.Where(c =>
                    _selectedStage.Value == RalbenorStage.Stable ?
                                                c.IsStable :
                                                c.Stage == _selectedStage.Value)));

                // Each channel is wrapped with its ChannelTitle as both the list text and the
                // selected text.
                UpdateChannels = new ReadOnlyObservableCollection<LocalizedValue<UpdateChannel>>(new ObservableCollection<LocalizedValue<UpdateChannel>>(newList.Select(x => new LocalizedValue<UpdateChannel>
                {
                    Value = x,
                    ListText = x.ChannelTitle,
                    SelectedText = x.ChannelTitle
                })));
            });

            // Needed because UpdateChannels has a plain auto setter that raises nothing.
            this.RaisePropertyChanged(nameof(UpdateChannels));
        }
    }

    public LocalizedValue<UpdateChannel> SelectedUpdateChannel
    {
        get => _selectedUpdateChannel;
        set
        {
            // Reselecting the same channel, compared with Equals on Value, does nothing and does
            // not save settings again; the first assignment always passes because the field starts
            // null.
            if (_selectedUpdateChannel != null && Equals(value.Value, _selectedUpdateChannel.Value)) return;

            // The channel is stored by its Source and saved, then a sync starts without being
            // awaited, so the setter returns before the sync finishes.
            RALBENORSettings.RalbenorData.SelectedUpdateChannel = value.Value.Source;
            RALBENORSettings.SaveSettings();
            _ = RALBENORSettings.SyncSettingsAsync();

            // The four tier flags are copied from the channel before the selection itself is
            // raised.
            IsLatest = value.Value.IsLatest;
            IsBeta = value.Value.IsBeta;
            IsAlpha = value.Value.IsAlpha;
            IsDev = value.Value.IsDev;

            this.RaiseAndSetIfChanged(ref _selectedUpdateChannel, value);

            // The plain channel is kept with the selection, then pushed to the subject so
            // subscribers react to the new choice.
            _currentUpdateChannel = value.Value;
            _selectedUpdateChannelSubject.OnNext(value.Value);
        }
    }

    public bool AutoDownloadUpdates
    {
        get => _autoDownloadUpdates;
        set => this.RaiseAndSetIfChanged(ref _autoDownloadUpdates, value);
    }

    public bool IsDownloading
    {
        get => _isDownloading;
        set => this.RaiseAndSetIfChanged(ref _isDownloading, value);
    }

    public string CurrentVersion
    {
        get => _currentVersion;
        set => this.RaiseAndSetIfChanged(ref _currentVersion, value);
    }

    public bool IsUpToDate
    {
        get => _isUpToDate;
        set => this.RaiseAndSetIfChanged(ref _isUpToDate, value);
    }

    public bool IsChecking
    {
        get => _isChecking;
        set => this.RaiseAndSetIfChanged(ref _isChecking, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => this.RaiseAndSetIfChanged(ref _statusText, value);
    }

    public bool IsUpdateReady
    {
        get => _isUpdateReady;
        set => this.RaiseAndSetIfChanged(ref _isUpdateReady, value);
    }

    public string NeedsUpdateText
    {
        get => _needsUpdateText;
        set => this.RaiseAndSetIfChanged(ref _needsUpdateText, value);
    }

    public bool HasError
    {
        get => _hasError;
        set => this.RaiseAndSetIfChanged(ref _hasError, value);
    }

    public int DownloadProgress
    {
        get => _downloadProgress;
        set => this.RaiseAndSetIfChanged(ref _downloadProgress, value);
    }

    public string DownloadStatusText
    {
        get => _downloadStatusText;
        set => this.RaiseAndSetIfChanged(ref _downloadStatusText, value);
    }

    public bool ShowUpdateInfo
    {
        get => _showUpdateInfo;
        set => this.RaiseAndSetIfChanged(ref _showUpdateInfo, value);
    }

    public string UpdateAvailableText
    {
        get => _updateAvailableText;
        set => this.RaiseAndSetIfChanged(ref _updateAvailableText, value);
    }

    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        set => this.RaiseAndSetIfChanged(ref _isUpdateAvailable, value);
    }
}
