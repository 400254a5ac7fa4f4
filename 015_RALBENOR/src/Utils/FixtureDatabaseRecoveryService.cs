using System;
using System.IO;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Services;
using RALBENOR.Utils.Interfaces;

namespace RALBENOR.Utils;

/// <summary>
/// When the fixture library fails to load, the file it was loaded from is replaced by a fresh copy
/// of the database shipped beside the program (the file the writable copy is seeded from at start),
/// at the same path, so the library can be loaded again.
/// </summary>
public sealed class FixtureDatabaseRecoveryService : IFixtureDatabaseRecoveryService
{
    private readonly IAppSettings appSettings;
    private readonly IDevicesDatabaseProvider databaseProvider;
    private readonly IDevicesDatabaseUpdater databaseUpdater;
    private readonly INotificationService notifications;
    private readonly IRalbenorLogger logger;
    private readonly string shippedDatabasePath;

    public FixtureDatabaseRecoveryService(
        IAppSettings appSettings,
        IDevicesDatabaseProvider databaseProvider,
        IDevicesDatabaseUpdater databaseUpdater,
        INotificationService notifications,
        IRalbenorLogger logger,
        string? shippedDatabasePath = null)
    {
        this.appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        this.databaseProvider = databaseProvider ?? throw new ArgumentNullException(nameof(databaseProvider));
        this.databaseUpdater = databaseUpdater ?? throw new ArgumentNullException(nameof(databaseUpdater));
        this.notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.shippedDatabasePath = shippedDatabasePath ?? Path.Combine(AppContext.BaseDirectory, AppConstraints.RalbenorDatabaseFile);
    }

    public async Task<bool> OnLibraryFaultedAsync(string databaseFullname, Exception exception)
    {
        logger.LogException(exception);
        string faulted = databaseFullname;
        string shipped = shippedDatabasePath;

        // The shipped copy itself cannot be restored from anything.
        if (string.IsNullOrEmpty(faulted) || !File.Exists(shipped)
            || string.Equals(Path.GetFullPath(faulted), Path.GetFullPath(shipped), StringComparison.OrdinalIgnoreCase))
        {
            logger.LogInfo($"Fixture library at '{faulted}' failed to load and cannot be restored");
            notifications.Notify("FixtureLibraryRestoreFailed", "FixtureLibraryRestoreFailedDescription", NotificationLevel.Error);
            return false;
        }

        try
        {
            await Task.Run(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(faulted))!);
                File.Copy(shipped, faulted, overwrite: true);
                // The broken copy's WAL index and pages would be read over the restored file: the
                // shipped WAL file takes their place, if there is one.
                File.Delete(faulted + "-shm");
                File.Delete(faulted + "-wal");
                if (File.Exists(shipped + "-wal"))
                    File.Copy(shipped + "-wal", faulted + "-wal");
            }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogException(ex);
            notifications.Notify("FixtureLibraryRestoreFailed", "FixtureLibraryRestoreFailedDescription", NotificationLevel.Error);
            return false;
        }

        logger.LogInfo($"Fixture library at '{faulted}' restored from '{shipped}'");
        notifications.Notify("FixtureLibraryRestored", "FixtureLibraryRestoredDescription", NotificationLevel.Warning);
        return true;
    }
}
