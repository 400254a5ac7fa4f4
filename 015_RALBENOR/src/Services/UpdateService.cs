/*
 * Drives in-app updates through Velopack by building an UpdateManager for the selected channel,
 * checking a release feed on a four-hour timer and on demand, and downloading packages
 * automatically or after the user accepts a notification. A staged package is applied on restart
 * or shutdown. Progress is published as UpdateState values through a BehaviorSubject, so each new
 * subscriber first receives the latest state. The check, download and specific-version paths share
 * one _cts field, and starting any of them cancels the one before. A license entitlement stream
 * blocks checks and stops the timers while entitlement is missing, then restarts them when it
 * returns. A version-history JSON is fetched alongside checks and exposed both as a stream and as
 * a one-shot startup task.
 */
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Text.Json;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Licensing;
using RALBENOR.Data.Services;
using Velopack;
using Velopack.Exceptions;
using Velopack.Locators;

namespace RALBENOR.Services;

public sealed class UpdateService : IUpdateService, IDisposable
{
    // RALBENOR_UPDATE_URL points the update feed (releases and version history) at a local stand-in.
    private static string FeedRoot => Environment.GetEnvironmentVariable("RALBENOR_UPDATE_URL") ?? "https://updates.example/ralbenor";
    /// <summary>
    /// These are properties rather than fields, so the environment variable is re-read on every
    /// access; a changed value takes effect at the next ConfigureUpdateManager or history fetch.
    /// </summary>
    private static string BaseUrl => FeedRoot + "/releases";
    private static string VersionsJsonUrl => FeedRoot + "/ralbenor-versions.json";
    /// <summary>
    /// Used as both due time and period, so the first timed check runs four hours after
    /// construction; the immediate startup check comes from the Task.Run in the constructor.
    /// </summary>
    private static readonly TimeSpan ScheduledCheckInterval = TimeSpan.FromHours(4);
    /// <summary>
    /// Used as a one-shot due time in ScheduleRetryCheck, never as a period.
    /// </summary>
    private static readonly TimeSpan RetryCheckInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Only 403 and 404 count as a channel without a manifest; any other status, or a null
    /// StatusCode, takes the retrying error path in CheckForUpdatesAsync.
    /// </summary>
    private static bool IsMissingOrDeniedChannelManifest(HttpRequestException ex) =>
        ex.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound;

    /// <summary>
    /// Starts Idle, so CurrentState is valid before any check has run.
    /// </summary>
    private readonly BehaviorSubject<UpdateState> _state = new(new IdleState());
    private readonly BehaviorSubject<IReadOnlyList<VersionHistoryEntry>> _versionHistory = new([]);
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters of StartupVersionHistory from running inline
    /// on the fetch thread when TrySetResult is called; only the first fetch can complete it.
    /// </summary>
    private readonly TaskCompletionSource<IReadOnlyList<VersionHistoryEntry>?> _startupVersionHistory = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly IAppSettings _appSettings;
    private readonly INotificationService _notifications;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IRalbenorLogger _logger;
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Replaced on every ConfigureUpdateManager call; the other methods read whichever instance is
    /// current when they run.
    /// </summary>
    private UpdateManager? _updateManager;
    /// <summary>
    /// Set when a check finds an update and again after a download finishes, cleared by SetChannel;
    /// RestartToUpdate and ApplyIfReady pass it on with a null-forgiving operator.
    /// </summary>
    private UpdateInfo? _pendingUpdate;
    /// <summary>
    /// Shared by CheckForUpdatesAsync, DownloadPendingUpdateAsync, InstallSpecificVersionAsync and
    /// SetChannel; each cancels and disposes the previous source before creating its own.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Timer? _scheduledCheckTimer;
    private Timer? _retryCheckTimer;

    // Serialises package downloads so concurrent callers cannot race inside Velopack.
    private readonly SemaphoreSlim _downloadSemaphore = new(1, 1);

    // Tracks the declared install channel independently of AppSettings.SelectedUpdateChannel.
    // Set once at construction time and never updated by user preference changes.
    private readonly RalbenorStage _installChannel = GetInstallChannel();

    // Updates are blocked while the user has no active subscription.
    private IDisposable? _entitlementSubscription;
    /// <summary>
    /// Written by the entitlement callback and read at the top of CheckForUpdatesAsync and nowhere
    /// else.
    /// </summary>
    private bool _isUpdateBlocked;

    public UpdateService(IAppSettings appSettings, INotificationService notifications, IHttpClientFactory httpClientFactory, IRalbenorLogger logger, ILicenseService licenseService)
    {
        _appSettings = appSettings;
        _notifications = notifications;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _licenseService = licenseService;

        // First launch: align the saved channel with the install channel once, then mark it
        // user-configured so a deliberate setting wins from here on.
        if (!appSettings.HasConfiguredUpdateChannel)
        {
            // Field initializers run before the constructor body, so _installChannel is already
            // set here.
            var installed = InstallChannel;
            if (appSettings.SelectedUpdateChannel != installed)
            {
                logger.LogInfo($"UpdateService: first launch — aligning update channel to install ({installed}, " +
                               $"was {appSettings.SelectedUpdateChannel})");
                appSettings.SelectedUpdateChannel = installed;
            }

            // Set to true even when no alignment was needed, so this block runs once per settings
            // store.
            appSettings.HasConfiguredUpdateChannel = true;
        }

        // Must come before the staged-update check below, which reads UpdatePendingRestart from
        // the manager built here.
        ConfigureUpdateManager(appSettings.SelectedUpdateChannel);

        // The stream is inverted into a blocked flag, and DistinctUntilChanged keeps repeated
        // identical values from re-cancelling work or firing extra checks.
        _entitlementSubscription = _licenseService.AppUpdateEntitled
            .Select(entitled => !entitled)
            .DistinctUntilChanged()
            .Subscribe(BlockChanged);

        // Removes a leftover lock file before any download in this session can contend with it.
        CleanupStalePartials();

        // Detect update already staged from a previous session
        try
        {
            var staged = _updateManager?.UpdatePendingRestart;
            if (staged is not null)
            {
                var stagedVersion = staged.Version.ToString();
                logger.LogInfo($"UpdateService: found staged update v{stagedVersion} from previous session");
                SetState(new ReadyState(stagedVersion));
                // Mode 0 is used when auto-download is on and gives the 30-second expiring toast
                // with the automatic text; mode 1 keeps the toast without expiration.
                ShowUpdateReadyNotification(stagedVersion, appSettings.AutoDownloadUpdates ? 0 : 1);
            }
        }
        catch (Exception ex)
        {
            logger.LogInfo($"UpdateService: failed to check pending update: {ex.Message}");
        }

        // The callback discards the task, so each tick starts a check without waiting for any
        // earlier one to finish.
        _scheduledCheckTimer = new Timer(_ => _ = CheckForUpdatesAsync(), null, ScheduledCheckInterval, ScheduledCheckInterval);
        // Reading t.Exception in an OnlyOnFaulted continuation marks a fault as observed, so it is
        // not raised later as an unobserved task exception.
        _ = Task.Run(() => CheckForUpdatesAsync()).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        _ = Task.Run(() => FetchVersionHistoryAsync()).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// AsObservable hides the subject, so consumers can subscribe but cannot push states.
    /// </summary>
    public IObservable<UpdateState> State => _state.AsObservable();

    public UpdateState CurrentState => _state.Value;

    public RalbenorStage InstallChannel => _installChannel;

    public IObservable<IReadOnlyList<VersionHistoryEntry>> VersionHistory => _versionHistory.AsObservable();

    public Task<IReadOnlyList<VersionHistoryEntry>?> StartupVersionHistory => _startupVersionHistory.Task;

    /// <summary>
    /// Order matters: the running operation is cancelled and the pending update cleared before the
    /// manager is rebuilt, so nothing found on the old channel can be downloaded or applied
    /// afterwards.
    /// </summary>
    public void SetChannel(RalbenorStage channel)
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        // With this cleared, DownloadPendingUpdateAsync returns early until a check on the new
        // channel finds something.
        _pendingUpdate = null;
        SetState(new IdleState());

        _appSettings.SelectedUpdateChannel = channel;
        _appSettings.HasConfiguredUpdateChannel = true;
        ConfigureUpdateManager(channel);
        _ = Task.Run(() => CheckForUpdatesAsync()).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        _ = Task.Run(() => FetchVersionHistoryAsync()).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Flow runs Checking, then Idle, UpdateAvailable, or a download via DownloadPackageCoreAsync;
    /// failures set ErrorState and usually arm the 15-minute retry.
    /// </summary>
    public async Task CheckForUpdatesAsync(CancellationToken ct = default)
    {
        if (_updateManager is not { IsInstalled: true })
            return;

        // Skip the check entirely while the user has no active subscription.
        if (_isUpdateBlocked)
            return;

        // The linked source lets either the caller's token or a later operation's Cancel stop this
        // check.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;

        try
        {
            SetState(new CheckingState());

            UpdateInfo? update;
            try
            {
                // The token is not passed to this call, so cancellation is only noticed after it
                // returns, at ThrowIfCancellationRequested or inside the download.
                update = await _updateManager.CheckForUpdatesAsync().ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (IsMissingOrDeniedChannelManifest(ex))
            {
                // The channel's update.json isn't published or we don't have access.
                // Treat as up-to-date rather than retrying every 15 min.
                _logger.LogInfo($"Update check: channel has no manifest (HTTP {(int?)ex.StatusCode}) — treating as up-to-date");
                SetState(new IdleState());
                // Dropping the retry timer stops a 15-minute retry loop left over from an earlier
                // failure.
                _retryCheckTimer?.Dispose();
                _retryCheckTimer = null;
                return;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogInfo($"Update check HTTP error (will retry): {ex.Message}");
                SetState(ErrorStateFor(ex));
                _notifications.Notify(new("UpdateCheckFailed", "UpdateWillRetry", NotificationLevel.Warning));
                // Each failed retry schedules another one, so transient errors give a check every
                // 15 minutes until one succeeds.
                ScheduleRetryCheck();
                return;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogException(ex);
                SetState(ErrorStateFor(ex));
                _notifications.Notify(new("UpdateCheckFailed", "UpdateWillRetry", NotificationLevel.Warning));
                ScheduleRetryCheck();
                return;
            }

            // Null means the feed offers nothing newer for this channel.
            if (update is null)
            {
                SetState(new IdleState());
                return;
            }

            token.ThrowIfCancellationRequested();

            var version = update.TargetFullRelease.Version.ToString();
            // Stored before the branch so the notification's download action can reach it later
            // through DownloadPendingUpdateAsync.
            _pendingUpdate = update;

            // When auto-download is disabled, stop after discovery and let the user choose.
            // When enabled, start downloading immediately.
            if (!_appSettings.AutoDownloadUpdates)
            {
                SetState(new UpdateAvailableState(version));
                // The download action goes through DownloadPendingUpdateAsync, which only proceeds
                // while the state is still UpdateAvailableState.
                _notifications.Notify(UpdateAvailableNotification(version, () => _ = DownloadPendingUpdateAsync()));
                _retryCheckTimer?.Dispose();
                _retryCheckTimer = null;
                return;
            }

            // Mode 0 marks the automatic path: expiring ready toast, automatic failure text, and
            // retry scheduling on failure.
            await DownloadPackageCoreAsync(update, version, toastDismissMode: 0, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInfo("Update check cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            SetState(ErrorStateFor(ex));
            ScheduleRetryCheck();
        }
    }

    /// <summary>
    /// User-initiated path with mode 1, so a failed download leaves ErrorState without arming a
    /// retry.
    /// </summary>
    public async Task DownloadPendingUpdateAsync(CancellationToken ct = default)
    {
        if (_updateManager is null || _pendingUpdate is null)
            return;

        // Only start a download when an update has been explicitly found and confirmed available.
        // This prevents a spurious download when settings are changed before a check has run.
        if (CurrentState is not UpdateAvailableState)
            return;

        _cts?.Cancel();
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;

        try
        {
            // The version string comes from the stored UpdateInfo, so it matches the version shown
            // in the earlier available-update notification.
            var version = _pendingUpdate.TargetFullRelease.Version.ToString();
            await DownloadPackageCoreAsync(_pendingUpdate, version, toastDismissMode: 1, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInfo("User-initiated download cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            SetState(ErrorStateFor(ex));
        }
    }

    /// <summary>
    /// Internal and static, so the toast can be built without a service instance; the UpdateLater
    /// action is a no-op that only dismisses it.
    /// </summary>
    internal static AppNotification UpdateAvailableNotification(string version, Action onDownload) =>
        new("UpdateAvailable",
            "UpdateAvailableNotDownloaded",
            NotificationLevel.Information,
            MessageArgs: [version],
            Actions:
            [
                new("UpdateLater",
                    () => { },
                    IsPrimary: false),
                new("UpdateDownload",
                    onDownload,
                    IsPrimary: true),
            ]);

    // Mirrors the available-update toast, but offers to install the already-staged update.
    private void ShowUpdateReadyNotification(string version, int toastDismissMode) =>
        _notifications.Notify(new("UpdateReady",
            toastDismissMode == 0 ? "UpdateReadyDescription" : "UpdateReadyManualDescription",
            NotificationLevel.Information,
            Expiration: toastDismissMode == 0 ? TimeSpan.FromSeconds(30) : (TimeSpan?)null,
            MessageArgs: [version],
            Actions:
            [
                new("UpdateLater",
                    () => { },
                    IsPrimary: false),
                new("UpdateInstallNow",
                    RestartToUpdate,
                    IsPrimary: true),
            ]));

    /// <summary>
    /// Installs the staged package on demand and is wired as the primary action of the ready
    /// toasts.
    /// </summary>
    public void RestartToUpdate()
    {
        // Only apply a pending update after one has been downloaded and is ready.
        if (CurrentState is not ReadyState || _updateManager is null)
            return;

        _logger.LogInfo("Applying update and restarting...");
        // Velopack's ApplyUpdatesAndRestart exits the current process and relaunches into the
        // applied version, so nothing after this line is expected to run.
        _updateManager.ApplyUpdatesAndRestart(_pendingUpdate!);
    }

    /// <summary>
    /// Shutdown path: a staged update is applied silently only when auto-download is on, so users
    /// who chose manual downloads install only through an explicit action.
    /// </summary>
    public void ApplyIfReady()
    {
        if (CurrentState is not ReadyState || _updateManager is null)
            return;

        if (!_appSettings.AutoDownloadUpdates)
        {
            _logger.LogInfo("Skipping silent apply on shutdown — AutoDownloadUpdates is off");
            return;
        }

        _logger.LogInfo("Applying update on shutdown...");
        // ApplyUpdatesAndExit applies the package and exits without relaunching.
        _updateManager.ApplyUpdatesAndExit(_pendingUpdate!);
    }

    /// <summary>
    /// Checks the update manifest for the given version, downloads it and offers to restart into it.
    /// Used to activate a perpetual-earned version mid-session without a reinstall.
    /// </summary>
    public async Task InstallSpecificVersionAsync(string targetVersion, CancellationToken ct = default)
    {
        // targetVersion only labels states and messages; the release downloaded is whatever the
        // channel feed returns from CheckForUpdatesAsync. This path does not consult
        // _isUpdateBlocked or take _downloadSemaphore.
        if (_updateManager is null)
        {
            _logger.LogInfo($"UpdateService: cannot install {targetVersion} — UpdateManager not initialized");
            SetState(new ErrorState("UpdatesUnavailableForInstall"));
            return;
        }

        _cts?.Cancel();
        _cts?.Dispose();
        // Here _cts holds a fresh plain source and the working token comes from a second linked
        // source, so a Cancel on _cts from another operation still stops this install.
        _cts = new CancellationTokenSource();
        var token = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, ct).Token;

        try
        {
            _logger.LogInfo($"UpdateService: checking for perpetual version {targetVersion}");
            SetState(new CheckingState());

            var update = await _updateManager.CheckForUpdatesAsync().ConfigureAwait(false);

            if (update is null)
            {
                _logger.LogInfo($"UpdateService: version {targetVersion} not found in manifest");
                SetState(new ErrorState("UpdateVersionNotFound", [targetVersion]));
                return;
            }

            _logger.LogInfo($"UpdateService: downloading version {targetVersion}");
            SetState(new DownloadingState(targetVersion, 0));

            try
            {
                // Velopack reports progress as a percent, and each report becomes a new
                // DownloadingState.
                await _updateManager.DownloadUpdatesAsync(update, percent =>
                        SetState(new DownloadingState(targetVersion, percent)), token)
                    .ConfigureAwait(false);
            }
            catch (AcquireLockFailedException ex)
            {
                _logger.LogInfo($"Version install lock contention: {ex.Message}");
                SetState(new ErrorState("UpdateAlreadyInProgress"));
                return;
            }
            catch (ChecksumFailedException ex)
            {
                _logger.LogInfo($"Version install checksum failed: {ex.Message}");
                // Deleting partial packages makes the next attempt start from scratch instead of
                // resuming corrupt data.
                PurgePartialDownloads();
                SetState(new ErrorState("UpdateDownloadCorrupted", [targetVersion]));
                return;
            }

            // Set only after a successful download, so RestartToUpdate receives the package that
            // was actually staged.
            _pendingUpdate = update;
            SetState(new ReadyState(targetVersion));

            _notifications.Notify(new(
                "UpdateReady",
                "PerpetualVersionReady",
                NotificationLevel.Success,
                MessageArgs: [targetVersion],
                Actions:
                [
                    new("UpdateLater", () => { }, IsPrimary: false),
                    new("UpdateInstallNow", RestartToUpdate, IsPrimary: true),
                ]));
        }
        catch (OperationCanceledException)
        {
            _logger.LogInfo("UpdateService: perpetual version install cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            SetState(new ErrorState("UpdateVersionDownloadFailed", [targetVersion, ex.Message]));
        }
    }

    /// <summary>
    /// The entitlement subscription goes first so BlockChanged cannot recreate a timer during
    /// teardown; the subjects are disposed last, after the timers that push states into them.
    /// </summary>
    public void Dispose()
    {
        _entitlementSubscription?.Dispose();
        _cts?.Cancel();
        _cts?.Dispose();
        _scheduledCheckTimer?.Dispose();
        _retryCheckTimer?.Dispose();
        _state.Dispose();
        _versionHistory.Dispose();
    }

    /// <summary>
    /// Called from the constructor and SetChannel; the old manager is simply replaced by the new
    /// one.
    /// </summary>
    private void ConfigureUpdateManager(RalbenorStage channel)
    {
        var channelString = ToVelopackChannel(channel);
        // AllowVersionDowngrade lets a move to a channel with a lower version, such as dev to
        // stable, offer that lower version as the update.
        var opts = new UpdateOptions
        {
            ExplicitChannel = channelString,
            AllowVersionDowngrade = true,
        };
        _updateManager = new UpdateManager(BaseUrl, opts);
        _logger.LogInfo($"UpdateManager configured: channel={channelString}, url={BaseUrl}");
    }

    /// <summary>
    /// A list is published only when the JSON holds one, but the startup task completes in every
    /// case: with the list, or with null on a missing list or any failure.
    /// </summary>
    private async Task FetchVersionHistoryAsync()
    {
        try
        {
            var json = await DownloadVersionsJsonAsync().ConfigureAwait(false);
            // Invalid JSON throws JsonException and is caught below; the literal JSON null yields
            // a null response.
            var response = JsonSerializer.Deserialize<VersionHistoryResponse>(json);
            if (response?.Versions is not null)
                _versionHistory.OnNext(response.Versions);
            _startupVersionHistory.TrySetResult(response?.Versions);
        }
        catch (Exception ex)
        {
            _logger.LogInfo($"Failed to fetch version history: {ex.Message}");
            _startupVersionHistory.TrySetResult(null);
        }
    }

    private async Task<string> DownloadVersionsJsonAsync()
    {
        // Uses the named client "UpdateService"; GetStringAsync throws on a non-success status,
        // which ends in the catch of FetchVersionHistoryAsync.
        using var client = _httpClientFactory.CreateClient("UpdateService");
        return await client.GetStringAsync(VersionsJsonUrl).ConfigureAwait(false);
    }

    // Download the already-discovered pending update package with progress tracking and state management.
    // Shared by CheckForUpdatesAsync (background auto-download, toastDismissMode=0) and
    // DownloadPendingUpdateAsync (user-initiated, toastDismissMode=1).
    private async Task DownloadPackageCoreAsync(UpdateInfo update, string version, int toastDismissMode, CancellationToken ct)
    {
        // State moves to Downloading(0) before the semaphore is tried, so a skipped call leaves
        // that state while the running download keeps pushing its own progress.
        SetState(new DownloadingState(version, 0));

        // Only one package download may be in flight at a time.
        var acquired = await _downloadSemaphore.WaitAsync(TimeSpan.Zero, ct).ConfigureAwait(false);
        // With TimeSpan.Zero the wait is a try-acquire that returns false at once if the semaphore
        // is held; a cancelled token throws before the try block, so no Release is owed.
        if (!acquired)
        {
            _logger.LogInfo("Update download skipped — another download is already in progress");
            return;
        }

        try
        {
            // The non-null assertion relies on both callers having checked _updateManager first.
            await _updateManager!.DownloadUpdatesAsync(update, percent => SetState(new DownloadingState(version, percent)), ct).ConfigureAwait(false);
        }
        catch (AcquireLockFailedException ex)
        {
            // Velopack's own lock also said no. Surface as a non-destructive error so the UI offers retry.
            _logger.LogInfo($"Update lock contention: {ex.Message}");
            SetState(new ErrorState("UpdateAlreadyInProgress"));
            // Only the automatic path retries; a manual download leaves the error for the user to
            // act on.
            if (toastDismissMode == 0)
                ScheduleRetryCheck();
            return;
        }
        catch (ChecksumFailedException ex)
        {
            _logger.LogInfo($"Update checksum failed: {ex.Message}");
            // Partial files are cleared so the retry downloads again instead of reusing the bad
            // bytes.
            PurgePartialDownloads();
            SetState(new ErrorState("UpdateDownloadCorrupted", [version]));
            if (toastDismissMode == 0)
                ScheduleRetryCheck();
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Don't claim "ready to install" in this case.
            _logger.LogException(ex);
            SetState(ErrorStateFor(ex));
            _notifications.Notify(new("UpdateDownloadFailed",
                toastDismissMode == 0 ? "UpdateDownloadFailedDescription" : "UpdateDownloadFailedManualDescription",
                NotificationLevel.Error,
                MessageArgs: [version]));
            if (toastDismissMode == 0)
                ScheduleRetryCheck();
            return;
        }
        finally
        {
            // Reached only after a successful acquire, because the skip path returns before the
            // try block.
            _downloadSemaphore.Release();
        }

        // Reached only when the download did not throw; the earlier catch blocks all return.
        _pendingUpdate = update;
        SetState(new ReadyState(version));
        ShowUpdateReadyNotification(version, toastDismissMode);
        // A successful download ends any retry loop left by earlier failures.
        _retryCheckTimer?.Dispose();
        _retryCheckTimer = null;
    }

    /// <summary>
    /// Every generic failure shares the UpdateError key and carries the exception message as its
    /// argument.
    /// </summary>
    private static ErrorState ErrorStateFor(Exception ex) =>
        new ErrorState("UpdateError", [ex.Message]);

    /// <summary>
    /// Disposing first keeps at most one retry pending; the timer fires once after 15 minutes.
    /// </summary>
    private void ScheduleRetryCheck()
    {
        _retryCheckTimer?.Dispose();
        _retryCheckTimer = new Timer(_ => _ = CheckForUpdatesAsync(), null, RetryCheckInterval, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Deletes only the .velopack_lock file; an IOException such as a file in use is ignored
    /// without logging.
    /// </summary>
    private void CleanupStalePartials()
    {
        try
        {
            // The locator can be null, and an empty packages path means there is nothing to clean.
            var packagesDir = Velopack.Locators.VelopackLocator.Current?.PackagesDir;
            if (string.IsNullOrEmpty(packagesDir)) return;

            var lockFile = Path.Combine(packagesDir, ".velopack_lock");
            if (File.Exists(lockFile))
            {
                File.Delete(lockFile);
                _logger.LogInfo("Deleted stale .velopack_lock from previous session");
            }
        }
        catch (IOException) { }
        catch (Exception ex)
        {
            _logger.LogInfo($"Could not clean up .velopack_lock: {ex.Message}");
        }
    }

    private void PurgePartialDownloads()
    {
        try
        {
            var packagesDir = VelopackLocator.Current?.PackagesDir;
            if (string.IsNullOrEmpty(packagesDir) || !Directory.Exists(packagesDir))
                return;

            // Only *.nupkg.partial files are matched, and completed packages are left in place.
            var partials = Directory.GetFiles(packagesDir, "*.nupkg.partial");
            for (var i = 0; i < partials.Length; i++)
            {
                var path = partials[i];
                try
                {
                    File.Delete(path);
                    _logger.LogInfo($"Cleaned up partial download: {Path.GetFileName(path)}");
                }
                catch
                {
                    // Best-effort.
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogInfo($"Partial download cleanup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds Velopack channel names, such as Windows with Preview giving "win-x64-preview" and
    /// macOS on arm64 with Customer giving "osx-arm64-stable"; any non-Windows platform maps to an
    /// osx name.
    /// </summary>
    private static string ToVelopackChannel(RalbenorStage channel)
    {
        var platform = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win-x64"
            : RuntimeInformation.ProcessArchitecture == Architecture.X64 ? "osx-x64"
            : "osx-arm64";
        // Customer and any undefined enum value both map to the stable suffix.
        var suffix = channel switch
        {
            RalbenorStage.Dev => "dev",
            RalbenorStage.Preview => "preview",
            RalbenorStage.Customer => "stable",
            _ => "stable",
        };
        return $"{platform}-{suffix}";
    }

    /// <summary>
    /// Reads the Velopack channel the current binary was installed from.
    /// Install-posture behavior only — channel selection in AppSettings controls update targeting.
    /// </summary>
    public static RalbenorStage GetInstallChannel()
    {
        try
        {
            // Matching is by suffix, so "osx-arm64-dev" gives Dev; an empty channel, an unknown
            // suffix or any exception gives Customer.
            var channel = VelopackLocator.Current?.Channel;
            if (string.IsNullOrEmpty(channel))
                return RalbenorStage.Customer;

            return channel switch
            {
                var _ when channel.EndsWith("-dev") => RalbenorStage.Dev,
                var _ when channel.EndsWith("-preview") => RalbenorStage.Preview,
                _ => RalbenorStage.Customer,
            };
        }
        catch
        {
            return RalbenorStage.Customer;
        }
    }

    // Blocks or unblocks update checking based on subscription state. Cancels in-flight
    // checks and stops both timers while blocked; on unblock restores the scheduled timer
    // and fires an immediate check.
    private void BlockChanged(bool blocked)
    {
        // Set before timers are touched, so a timer callback that fires meanwhile already sees the
        // new value and returns.
        _isUpdateBlocked = blocked;

        if (blocked)
        {
            _logger.LogInfo("UpdateService: updates blocked (perpetual mode, no active subscription)");
            // Cancels without disposing; the next operation to start disposes this source.
            _cts?.Cancel();
            _retryCheckTimer?.Dispose();
            _retryCheckTimer = null;
            _scheduledCheckTimer?.Dispose();
            _scheduledCheckTimer = null;

            // Expose the blocked state so the banner can explain the required version.
            // Subscribe-and-immediately-unsubscribe reads the current entitlement.
            var perpetualEarned = false;
            string? perpetualVersion = null;
            // The values are filled only if CurrentEntitlement emits during Subscribe; otherwise
            // the state is built with false and null.
            using (_licenseService.CurrentEntitlement.Subscribe(e =>
            {
                perpetualEarned = e?.PerpetualEarned ?? false;
                perpetualVersion = e?.PerpetualVersion;
            }))
            {
                SetState(new UpdateNotEntitledState(perpetualEarned, perpetualVersion));
            }
        }
        else
        {
            _logger.LogInfo("UpdateService: updates unblocked");
            // The ??= reuses a timer that is still alive, so an unblock without an earlier block
            // does not create a second one.
            _scheduledCheckTimer ??= new Timer(_ => _ = CheckForUpdatesAsync(), null, ScheduledCheckInterval, ScheduledCheckInterval);
            SetState(new IdleState());
            _ = Task.Run(() => CheckForUpdatesAsync()).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>
    /// Called from timer threads, Task.Run threads and Velopack progress callbacks, so subscribers
    /// can receive states on any thread.
    /// </summary>
    private void SetState(UpdateState state) => _state.OnNext(state);
}
