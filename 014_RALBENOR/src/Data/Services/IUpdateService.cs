/*
 * Contract for the app's update flow: its state can be observed or read now, a release channel is
 * chosen, and updates are checked, downloaded, installed or applied, with version history exposed.
 */
using RALBENOR.Data.Models;

namespace RALBENOR.Data.Services;

public interface IUpdateService
{
    IObservable<UpdateState> State { get; }

    UpdateState CurrentState { get; }

    void SetChannel(RalbenorStage channel);

    Task CheckForUpdatesAsync(CancellationToken ct = default);

    Task DownloadPendingUpdateAsync(CancellationToken ct = default);

    void RestartToUpdate();

    void ApplyIfReady();

    Task InstallSpecificVersionAsync(string targetVersion, CancellationToken ct = default);

    IObservable<IReadOnlyList<VersionHistoryEntry>> VersionHistory { get; }

    /// <summary>
    /// Unlike the VersionHistory stream, this is a Task, so callers await the history for startup
    /// once.
    /// </summary>
    Task<IReadOnlyList<VersionHistoryEntry>> StartupVersionHistory { get; }

    RalbenorStage InstallChannel { get; }
}
