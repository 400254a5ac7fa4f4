using System.Globalization;
using RALBENOR.Output.ProManaged.DinPixie.Firmware;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.ViewModels.DinPixieV2;

/// <summary>
/// The result of a firmware operation put into the words the device owner should see.
/// Every text is looked up by its key in the translation strings; a text that is
/// missing shows its key instead.
/// </summary>
public static class DinPixieFirmwareText
{
    /// <summary>
    /// Why a firmware image was refused, in the owner's words — null when it was not.
    /// </summary>
    public static string? Refusal(IReadOnlyDictionary<string, string>? strings,
        DinPixieFirmwareImageRefusal refusal) =>
        refusal switch
        {
            DinPixieFirmwareImageRefusal.None => null,
            DinPixieFirmwareImageRefusal.WrongLength => Text(strings, "DinPixieFw_RefusedLength"),
            DinPixieFirmwareImageRefusal.NoLabel => Text(strings, "DinPixieFw_RefusedLabel"),
            DinPixieFirmwareImageRefusal.CrcMismatch => Text(strings, "DinPixieFw_RefusedCrc"),
            DinPixieFirmwareImageRefusal.NoVersion =>
                Text(strings, "DinPixieFw_RefusedVersion"),
            _ => Text(strings, "DinPixieFw_RefusedDecode"),
        };

    /// <summary>
    /// What an update is doing, in one short sentence under the button.
    /// The long part of the job (writing the pages) counts out the kilobytes written.
    /// </summary>
    public static string Progress(IReadOnlyDictionary<string, string>? strings,
        DinPixieFirmwareProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        return progress.Phase switch
        {
            DinPixieFirmwarePhase.Checking => Text(strings, "DinPixieFw_Checking"),
            DinPixieFirmwarePhase.BackingUp => Text(strings, "DinPixieFw_BackingUp"),
            DinPixieFirmwarePhase.EnteringBootloader =>
                Text(strings, "DinPixieFw_EnteringBootloader"),
            DinPixieFirmwarePhase.Preparing => Text(strings, "DinPixieFw_Preparing"),
            DinPixieFirmwarePhase.Writing =>
                Format(strings, "DinPixieFw_Writing", Kilobytes(progress.PagesWritten)),
            DinPixieFirmwarePhase.Restarting => Text(strings, "DinPixieFw_Restarting"),
            DinPixieFirmwarePhase.Verifying => Text(strings, "DinPixieFw_Verifying"),
            _ => Text(strings, "DinPixieFw_CheckingData"),
        };
    }

    /// <summary>
    /// How far the writing of the new firmware has got, for the bar under the button.
    /// Full once the writing is over, empty before it starts.
    /// </summary>
    public static double Percent(DinPixieFirmwareProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        switch (progress.Phase)
        {
            case DinPixieFirmwarePhase.Writing:
                // Pages are counted out of 1536 here; Min caps the bar at 100 so a count past that
                // never overfills it. At 768 pages written the bar shows 50.
                return Math.Min(100, 100.0 * progress.PagesWritten / 1536);

            // Every phase after writing shows a full bar, and so does Idle. Every phase before
            // writing, and any other value, falls through to 0.
            case DinPixieFirmwarePhase.Restarting:
            case DinPixieFirmwarePhase.Verifying:
            case DinPixieFirmwarePhase.Idle:
                return 100;
        }
        return 0;
    }

    /// <summary>
    /// Why an update was not completed, in one short sentence under the line that fixes
    /// it — null when it was. <see cref="DinPixieFirmwareFailure.None"/> says nothing.
    /// </summary>
    public static string? Reason(IReadOnlyDictionary<string, string>? strings,
        DinPixieFirmwareFailure failure) =>
        failure switch
        {
            DinPixieFirmwareFailure.None => null,
            DinPixieFirmwareFailure.NotConnected => Text(strings, "DinPixieFw_NotConnected"),
            DinPixieFirmwareFailure.Downgrade => Text(strings, "DinPixieFw_RefusedDowngrade"),
            DinPixieFirmwareFailure.Busy => Text(strings, "DinPixieFw_Busy"),
            DinPixieFirmwareFailure.BackupFailed =>
                Text(strings, "DinPixieFw_ReasonBackupFailed"),
            DinPixieFirmwareFailure.EnterBootRefused =>
                Text(strings, "DinPixieFw_ReasonEnterBootRefused"),
            DinPixieFirmwareFailure.EnterBootTimedOut =>
                Text(strings, "DinPixieFw_ReasonEnterBootTimedOut"),
            DinPixieFirmwareFailure.BootloaderNotListening =>
                Text(strings, "DinPixieFw_ReasonBootloaderSilent"),
            DinPixieFirmwareFailure.PageRefused =>
                Text(strings, "DinPixieFw_ReasonPageRefused"),
            DinPixieFirmwareFailure.PageMismatch =>
                Text(strings, "DinPixieFw_ReasonPageMalformed"),
            DinPixieFirmwareFailure.WriteFailed =>
                Text(strings, "DinPixieFw_ReasonLinkLost"),
            DinPixieFirmwareFailure.BootloaderHung =>
                Text(strings, "DinPixieFw_ReasonHung"),
            DinPixieFirmwareFailure.NotRestarted =>
                Text(strings, "DinPixieFw_StayedInBootloader"),
            DinPixieFirmwareFailure.RestartedIntoBootloader =>
                Text(strings, "DinPixieFw_ReasonWrongVersion"),
            DinPixieFirmwareFailure.MissedAnswer =>
                Text(strings, "DinPixieFw_DidNotReturn"),
            DinPixieFirmwareFailure.NotADinPixie =>
                Text(strings, "DinPixieFw_NotADinPixie2"),
            _ => throw new ArgumentOutOfRangeException(nameof(failure), failure,
                "A firmware failure with no message."),
        };

    /// <summary>
    /// The result of an update as the sentence under the button plus its lines:
    /// when it is done, the firmware that is there now and what the data check found;
    /// otherwise what went wrong, with the reason beside it where there is one.
    /// </summary>
    public static DinPixieV2SaveResult Result(
        IReadOnlyDictionary<string, string>? strings,
        DinPixieFirmwareUpdateResult result,
        DinPixieFirmwareImage image)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(image);
        var lines = new List<DinPixieV2SaveResultLine>();
        string head;
        var severity = DinPixieV2SaveResultSeverity.Error;
        // The failure's reason is worked out before the switch so that each status can use it
        // either as its head or as a line beside the head. Reason throws for a failure value it
        // does not know, even when the status is Updated.
        var beforeIt = Reason(strings, result.Failure);
        switch (result.Status)
        {
            case DinPixieFirmwareUpdateStatus.Updated:
                severity = DinPixieV2SaveResultSeverity.Success;
                // Re-flashing is decided by comparing the firmware recorded in the backup with the
                // image, both by version number and by the V2 flag. With no backup or no recorded
                // firmware, the head always says Updated.
                var fitted = result.Backup?.Backup?.Firmware;
                head = fitted is not null &&
                    new DinPixieFirmwareVersion(
                        (byte)fitted.Major, (byte)fitted.Minor, (byte)fitted.Beta) ==
                    image.Version && fitted.IsV2 == image.Version.IsV2
                        ? Format(strings, "DinPixieFw_Reflashed", image.Version)
                        : Format(strings, "DinPixieFw_Updated", image.Version);
                var check = result.DataCheck;
                if (check is not null)
                {
                    if (check.SettingsToRestore.Count > 0)
                        lines.Add(Adjusted(Format(strings, "DinPixieFw_SettingsDiffer",
                            check.SettingsToRestore.Count)));
                    if (check.ShowNeedsRestore)
                        lines.Add(Adjusted(Text(strings, "DinPixieFw_ShowMissing")));
                    if (check.ShowTooOld)
                        lines.Add(Adjusted(Text(strings, "DinPixieFw_ShowOldFormat")));
                    if (check.SettingsNotComparable)
                        lines.Add(Applied(Text(strings, "DinPixieFw_V1SettingsKept")));
                    // Settings that only differ do not raise the severity on their own; only
                    // OffersRestore or an old show format turns a success into a warning.
                    if (check.OffersRestore || check.ShowTooOld)
                        severity = DinPixieV2SaveResultSeverity.Warning;
                }
                else if (result.Detail is not null)
                {
                    lines.Add(Adjusted(Text(strings, "DinPixieFw_DataNotChecked")));
                    severity = DinPixieV2SaveResultSeverity.Warning;
                }
                break;

            case DinPixieFirmwareUpdateStatus.NotUpdated:
                // A NotUpdated result with no failure falls back to the general not-updated text.
                head = beforeIt ?? Text(strings, "DinPixieFw_NotUpdated");
                break;

            case DinPixieFirmwareUpdateStatus.NotBackedUp:
                head = Format(strings, "DinPixieFw_BackupFailed",
                    Text(strings, "DinPixieV2_Error_Backup"));
                break;

            case DinPixieFirmwareUpdateStatus.NotEntered:
                head = Text(strings, "DinPixieFw_NotEntered");
                Beside(lines, beforeIt);
                break;

            case DinPixieFirmwareUpdateStatus.WriteAborted:
                head = Format(strings, "DinPixieFw_WriteAborted",
                    Kilobytes(result.PagesWritten));
                Beside(lines, beforeIt);
                break;

            case DinPixieFirmwareUpdateStatus.NotVerified:
                head = Text(strings, "DinPixieFw_Hung");
                // For BootloaderHung the head already says the bootloader hung, so the reason line
                // is left out rather than saying it twice.
                Beside(lines, result.Failure == DinPixieFirmwareFailure.BootloaderHung
                    ? null
                    : beforeIt);
                break;

            case DinPixieFirmwareUpdateStatus.NotApplied:
                // Only NotRestarted, RestartedIntoBootloader, MissedAnswer and None have their own
                // wording. Any other failure uses its Reason text, and Reason throws for a failure
                // it has no message for.
                head = result.Failure switch
                {
                    DinPixieFirmwareFailure.NotRestarted =>
                        Text(strings, "DinPixieFw_StayedInBootloader"),
                    DinPixieFirmwareFailure.RestartedIntoBootloader =>
                        Format(strings, "DinPixieFw_WrongVersion",
                            result.CameBackAs?.ToString() ??
                            Text(strings, "DinPixieFw_UnknownVersion"), image.Version),
                    DinPixieFirmwareFailure.MissedAnswer or DinPixieFirmwareFailure.None =>
                        Text(strings, "DinPixieFw_DidNotReturn"),
                    _ => beforeIt!,
                };
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(result),
                    result.Status, "A firmware update status with no message.");
        }
        // NotVerified already heads with the hung message, so the power-cycle hint is added only
        // for the other statuses.
        if (result.Recovery.HasFlag(DinPixieFirmwareRecovery.PowerCycle) &&
            result.Status != DinPixieFirmwareUpdateStatus.NotVerified)
            lines.Add(Adjusted(Text(strings, "DinPixieFw_PowerCycleHint")));
        // The saved-backup line comes last whatever the status, so it shows even when the update
        // failed.
        if (result.Backup?.Path is not null)
            lines.Add(Applied(Text(strings, "DinPixieFw_BackupSaved")));
        return new DinPixieV2SaveResult(head, severity, lines);
    }

    /// <summary>
    /// What restoring the device's settings or show did, as one line beside the
    /// firmware update it belongs to. The sentence names which data it was.
    /// </summary>
    public static DinPixieV2SaveResultLine Restore(
        IReadOnlyDictionary<string, string>? strings,
        DinPixieRestoreResult restored, bool show)
    {
        ArgumentNullException.ThrowIfNull(restored);
        // A failed restore shows a translated reason when the result has a key. Otherwise it shows
        // the raw Detail, and failing that the outcome's enum name.
        return restored.Outcome == DinPixieOperationOutcome.Completed
            ? Applied(Text(strings,
                show ? "DinPixieFw_ShowRestored" : "DinPixieFw_SettingsRestored"))
            : Adjusted(Format(strings, "DinPixieFw_RestoreFailed",
                restored.ReasonKey is { } key
                    ? Text(strings, key)
                    : restored.Detail ?? restored.Outcome.ToString()));
    }

    /// <summary>
    /// A result sentence with nothing behind it.
    /// </summary>
    public static DinPixieV2SaveResult NoResult(IReadOnlyDictionary<string, string>? strings) =>
        new(Text(strings, "DinPixieFw_NoResult"), DinPixieV2SaveResultSeverity.Error, []);

    /// <summary>
    /// A number of pages written as the transferred kilobytes the owner sees
    /// (512 byte per page written).
    /// </summary>
    private static string Kilobytes(int pagesWritten) =>
        (pagesWritten * 512 / 1024)
            .ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// A null text adds nothing, so a status with no reason gets no empty line.
    /// </summary>
    private static void Beside(List<DinPixieV2SaveResultLine> lines, string? text)
    {
        if (text is not null) lines.Add(Adjusted(text));
    }

    private static DinPixieV2SaveResultLine Applied(string text) =>
        new(DinPixieV2SaveResultLineKind.Applied, text);

    private static DinPixieV2SaveResultLine Adjusted(string text) =>
        new(DinPixieV2SaveResultLineKind.Adjusted, text);

    /// <summary>
    /// A null dictionary, a missing key and an empty text all give back the key itself, so a
    /// message is never blank.
    /// </summary>
    private static string Text(IReadOnlyDictionary<string, string>? strings, string key) =>
        strings is not null && strings.TryGetValue(key, out var text) && !string.IsNullOrEmpty(text)
            ? text
            : key;

    /// <summary>
    /// The translated text is the format pattern, so its placeholders must fit the arguments passed
    /// here; a mismatch makes string.Format throw.
    /// </summary>
    private static string Format(IReadOnlyDictionary<string, string>? strings,
        string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Text(strings, key), args);
}
