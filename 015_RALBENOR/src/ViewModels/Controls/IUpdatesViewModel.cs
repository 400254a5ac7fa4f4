/*
 * Update screen contract with read-only status flags for checking, downloading, ready, up to date
 * and error, and an int download progress. It adds a release stage selectable from Stages,
 * commands to check for updates and to restart, and a history of version entries. It extends
 * ILocalizableViewModel.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.ViewModels.Controls;

namespace RALBENOR.ViewModels.Controls;

public interface IUpdatesViewModel : ILocalizableViewModel
{
    string CurrentVersion { get; }
    string StatusText { get; }
    bool IsDownloading { get; }
    int DownloadProgress { get; }
    bool IsUpdateReady { get; }
    bool IsUpToDate { get; }
    bool IsChecking { get; }
    bool HasError { get; }
    LocalizedValue<RalbenorStage> SelectedStage { get; set; }
    ReadOnlyObservableCollection<LocalizedValue<RalbenorStage>> Stages { get; }
    ICommand CheckForUpdatesCommand { get; }
    ICommand RestartToUpdateCommand { get; }
    string DownloadStatusText { get; }
    string UpdateAvailableText { get; }
    bool ShowUpdateInfo { get; }
    ReadOnlyObservableCollection<VersionHistoryEntry> VersionHistoryEntries { get; }
}
