namespace RALBENOR.Services;

using System.Threading;
using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Data.Services;
using RALBENOR.Utils.Analytics;

/// <summary>
/// What's New auto-popup.
/// Fresh install seeds the marker so no popup is shown. After an update
/// the popup shows once with targeted notes when present. Otherwise
/// nothing is shown.
/// </summary>
public sealed class WhatsNewService : IWhatsNewService
{
    public const string SeenIdPrefix = "release-notes/";
    private IUpdateService updateService;
    private IAppSettings settings;
    private string currentVersion;

    public WhatsNewService(IUpdateService updateService, IAppSettings settings, string runningVersion)
    {
        this.updateService = updateService;
        this.settings      = settings;
        // Normalizing once here lets version matching compare plain strings.
        this.currentVersion = AppVersion.Normalize(runningVersion);
    }

    public static string SeenId(string version) => $"{SeenIdPrefix}{AppVersion.Normalize(version)}";

    /// <summary>
    /// Returns the parsed history entry to show as a popup, or null when nothing should be shown
    /// (already-seen, no matching entry, version history not yet loaded).
    /// </summary>
    public async Task<VersionHistoryEntry?> FindNotesToShowAsync(CancellationToken ct)
    {
        // An empty running version can never match an entry, so the check stops early.
        if (currentVersion.Length == 0) return null;

        // Already dismissed on this install. No popup this session either.
        if (settings.CheckMessageShown(SeenId(currentVersion))) return null;

        // If the host hasn't loaded the version history yet, just don't fire.
        // It'll surface naturally next launch after the file arrives.
        var history = await updateService.StartupVersionHistory.WaitAsync(ct).ConfigureAwait(true);
        // A null history means it has not been loaded; the version is not marked seen, so a later
        // launch can still show it.
        if (history is null) return null;

        // Mark seen the moment we decide to show, so even if the popup never
        // gets the chance to fire (window already closed, etc.) we don't
        // re-trigger next launch.
        settings.SetMessageShown(SeenId(currentVersion));
        settings.Save();

        var entry = history.FirstOrDefault(EntryMatchesCurrentVersion);
        if (entry is null || !entry.ShowPopup || entry.ReleaseNotes is not { HasContent: true })
            return null;

        // This is reached only when an entry will actually be returned for display.
        Breadcrumbs.Drop("UI", "ReleaseNotes.Shown", currentVersion);
        return entry;
    }

    /// <summary>
    /// Seeds the marker on a genuine fresh install so the just-installed build doesn't show about
    /// itself. Upgrades (settings already existed on disk) are left untouched so What's New fires.
    /// </summary>
    public static void MarkSeenOnFreshInstall(IAppSettings settings, string runningVersion)
    {
        // The same SeenId format is used as in FindNotesToShowAsync, so the check there finds this
        // marker.
        var seenId = SeenId(runningVersion);
        // This only adds the marker in memory; nothing here calls Save.
        if (settings.IsFirstLaunch && !settings.CheckMessageShown(seenId))
            settings.Preferences.ShownMessages.Add(seenId);
    }

    private bool EntryMatchesCurrentVersion(VersionHistoryEntry entry)
        => AppVersion.Normalize(entry.Version) == currentVersion;
}
