/*
 * Decides whether to offer removal of an older installation, using a marker file as the only state
 * kept between runs. If the marker exists nothing happens; if detection finds nothing, the marker
 * is written. Otherwise a modal choice dialog is shown on the UI thread, and choosing removal runs
 * the uninstaller and reports its outcome in a notification dialog. The marker is written when
 * nothing is found, when removal succeeds, or when there is no uninstall path. It is left absent
 * on Remind Later, on cancellation, or on any other result, so the next call prompts again.
 */
using System;
using System.Diagnostics;
using System.IO;
using RALBENOR.Data;
using RALBENOR.Dialogs;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace RALBENOR.Services;

/// <summary>
/// Detects a legacy installation and offers the user a chance to remove it.
/// </summary>
public static class LegacyMigrationService
{
    /// <summary>
    /// Checks for a legacy install and prompts the user.
    /// </summary>
    public static async Task CheckAndPromptAsync(Window parentWindow)
    {
        // Every exception is caught and logged as a warning, so callers awaiting this never see a
        // fault. That includes exceptions from detection, from the dialogs, from the uninstall, or
        // from resolving localization.
        try
        {
            // Short-circuit: if marker exists, skip re-check
            if (File.Exists(AppConstraints.LegacyInstallerCheckedMarkerPath))
            {
                Log.Debug("[LegacyMigration] Marker file exists, skipping check");
                return;
            }

            var info = LegacyInstallerDetector.Detect();

            if (info == null)
            {
                // No legacy install found — write marker so we don't check again
                WriteMarkerFile();
                Log.Information("[LegacyMigration] No legacy installation found, marker written");
                return;
            }

            // The dialog must be created and shown on the UI thread. InvokeAsync with an async
            // lambda completes with the dialog's Result only after the modal window closes.
            var choice = await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var dialog = new LegacyMigrationDialog();
                await dialog.ShowDialog(parentWindow);
                return dialog.Result;
            });

            Log.Information("[LegacyMigration] User chose: {Choice}", choice);

            // Only two choices act here. Any other value falls through with no marker written, so
            // the prompt repeats on the next call.
            switch (choice)
            {
                case LegacyMigrationDialog.MigrationChoice.RemoveOldVersion:
                    // Because of ConfigureAwait(false), later code may resume off the UI thread,
                    // so UninstallLegacyAsync marshals its own dialogs back onto the UI thread.
                    await UninstallLegacyAsync(info, parentWindow).ConfigureAwait(false);
                    break;

                case LegacyMigrationDialog.MigrationChoice.RemindLater:
                    // Do NOT write marker — check again on next launch
                    Log.Information("[LegacyMigration] User chose Remind Later, no marker written");
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[LegacyMigration] Unexpected error during migration check");
        }
    }

    private static async Task UninstallLegacyAsync(LegacyInstallInfo info, Window parentWindow)
    {
        // The uninstall is awaited without capturing the context, which is why the whole result
        // switch below is posted to the UI thread before any dialog is built.
        var result = await LegacyInstallerUninstaller.UninstallAsync(info).ConfigureAwait(false);

        Log.Information("[LegacyMigration] Uninstall result: {Result}", result);

        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            switch (result)
            {
                case UninstallResult.Success:
                    WriteMarkerFile();
                    await new NotificationDialog(
                        Loc("LegacyMigrationRemovedTitle"),
                        Loc("LegacyMigrationRemovedMessage"),
                        level: Data.Services.NotificationLevel.Information)
                        .ShowDialog(parentWindow);
                    break;

                case UninstallResult.UserCancelled:
                    // Don't write marker — try again next launch
                    await new NotificationDialog(
                        Loc("LegacyMigrationSkippedTitle"),
                        Loc("LegacyMigrationSkippedMessage"),
                        level: Data.Services.NotificationLevel.Information)
                        .ShowDialog(parentWindow);
                    break;

                case UninstallResult.NoUninstallPath:
                    // Write marker so we don't spam
                    WriteMarkerFile();
                    await new NotificationDialog(
                        Loc("LegacyMigrationManualTitle"),
                        Loc("LegacyMigrationManualMessage"),
                        level: Data.Services.NotificationLevel.Information)
                        .ShowDialog(parentWindow);
                    break;

                // Any result not matched above writes no marker, so the install is detected and
                // offered again on the next call.
                default:
                    await new NotificationDialog(
                        Loc("LegacyMigrationFailedTitle"),
                        Loc("LegacyMigrationFailedMessage"),
                        level: Data.Services.NotificationLevel.Information)
                        .ShowDialog(parentWindow);
                    break;
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves the localization view model from the app's service provider on every call.
    /// GetRequiredService throws if it is not registered, and here that exception ends up in
    /// CheckAndPromptAsync's catch.
    /// </summary>
    private static string Loc(string key)
        => App.Services.GetRequiredService<ILocalizationViewModel>()
                        .FindLocalizedStringOrReturnTheKey(key);

    /// <summary>
    /// Only the marker's existence is checked later; the UTC timestamp text is informational.
    /// Failures are logged rather than thrown, so an unwritable path simply means the check runs
    /// again on the next call.
    /// </summary>
    private static void WriteMarkerFile()
    {
        try
        {
            // The parent directory is created first because WriteAllText fails when it is missing.
            // GetDirectoryName returns null for a root path, and then nothing is created.
            var dir = Path.GetDirectoryName(AppConstraints.LegacyInstallerCheckedMarkerPath);
            if (dir != null)
                Directory.CreateDirectory(dir);

            File.WriteAllText(
                AppConstraints.LegacyInstallerCheckedMarkerPath,
                $"Checked on {DateTime.UtcNow:O}");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[LegacyMigration] Failed to write marker file");
        }
    }
}
