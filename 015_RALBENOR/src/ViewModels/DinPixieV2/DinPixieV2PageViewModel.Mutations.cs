/*
 * Reads the device's configuration into the page, and turns the device's answers to saves into
 * save results, banners and refusal texts. Read is the single reader, in three modes: user and
 * after-save reads are exclusive through the reading flag, while background reads run alongside
 * and back off when the page holds unsaved edits. Every read, save and ApplyRead bumps readLoad,
 * so a read that finishes after a newer one started is discarded. ApplyRead installs the values a
 * finished save returned; MapReceivedUpdateResult and MapUnfinishedSave then describe that save,
 * with RefusalText and DescribeAdjustment giving reasons per setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.ViewModels.DinPixieV2
{
    public sealed partial class DinPixieV2PageViewModel : RalbenorBaseViewModel, IDinPixieDraftOwner, IDinPixieBackupTarget, IDinPixieFirmwareTabOwner
    {
        /// <summary>
        /// The modes Read takes; the numbers only tell the modes apart.
        /// </summary>
        private const int UserRead = 0;
        private const int AfterSaveRead = 1;
        private const int BackgroundRead = 2;

        /// <summary>
        /// Reads the device's values. A user read clears the banner and the last save result;
        /// a read after a save keeps the page's unsaved changes on top of what comes back; a
        /// background read gives way when the page holds changes and only says the device moved.
        /// </summary>
        private async Task<bool> Read(int mode, CancellationToken cancellationToken)
        {
            // A background read is itself started through linkWatch, so it must not clear
            // linkWatch, which would cancel its own read; it also skips the reading flag.
            bool exclusive = mode != BackgroundRead;

            if (exclusive)
            {
                // A second user or after-save read while one runs is dropped and reports false.
                if (this.reading)
                {
                    return false;
                }

                this.reading = true;
                // Drops any pending background read so it cannot land over what this read brings
                // in.
                this.linkWatch.Disposable = null;
            }

            // Tags this read; a later read, save or ApplyRead bumps readLoad and makes this one's
            // result stale at the check after the await.
            int load = ++this.readLoad;
            // An after-save read captures the unsaved edits before the draft is replaced, to lay
            // them back on top afterwards.
            Dictionary<DinPixieConfigKey, uint>? carried = mode == AfterSaveRead ? this.SettingsNeedingSave() : null;
            // A user read on a page already showing values runs as a refresh under them; otherwise
            // the page goes to the Reading phase.
            bool refreshing = mode == UserRead && this.Phase == DinPixieV2PagePhase.Ready;

            if (mode == UserRead)
            {
                this.ClearBanner();
                this.SaveResult = null;

                if (refreshing)
                {
                    this.IsRefreshing = true;
                }
                else
                {
                    this.Phase = DinPixieV2PagePhase.Reading;
                }

                this.RefreshActions();
            }

            try
            {
                DinPixieConfigQueryResult result;

                // Linked with teardown, so disposing the page cancels a read in flight.
                using (CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.teardown.Token))
                {
                    result = await this.configClient.ReadAsync(source.Token);
                }

                // A newer read or a save started meanwhile, and its values win.
                if (load != this.readLoad)
                {
                    return false;
                }

                // With edits pending, a background read keeps the draft and only raises the
                // device-changed banner, and only when the read worked.
                if (mode == BackgroundRead && this.SettingsNeedingSave().Count > 0)
                {
                    if (result.Status is DinPixieConfigQueryStatus.Ok)
                    {
                        this.NoteBehindTheTimes("DinPixieV2_DeviceChanged", null, true);
                    }

                    return false;
                }

                if (result.Status is DinPixieConfigQueryStatus.Ok && result.Values is { } values)
                {
                    this.savedRevision = values.Revision;
                    // Saved and draft values get separate dictionaries, so editing the draft never
                    // touches the saved values.
                    this.savedValues = new(values.Values);
                    this.DeviceValuesChanged?.Invoke(this, EventArgs.Empty);
                    this.Send.ApplyDeviceConfig(this.savedValues);
                    this.Standalone.ApplyDeviceConfig(values);
                    this.draftValues = new(values.Values);

                    // Re-applies the carried edits; e.g. an edit kept through a failed save stays
                    // on the page although the device value came back.
                    foreach (KeyValuePair<DinPixieConfigKey, uint> change in carried ?? new Dictionary<DinPixieConfigKey, uint>())
                    {
                        this.draftValues[change.Key] = change.Value;
                    }

                    this.notApplicable = values.NotApplicable;
                    this.deviceNotApplicable = values.NotApplicable;
                    this.clamps = result.Clamps;
                    // Bumps the generation so a check still in flight for the old draft is ignored
                    // by OnCheckCompleted.
                    this.newestReload++;
                    this.Phase = DinPixieV2PagePhase.Ready;

                    if (carried is { Count: > 0 })
                    {
                        // Carried edits are checked again against the new device values, since the
                        // clamps were just replaced.
                        this.RequestCheck();
                    }

                    return true;
                }

                // A failed refresh keeps the shown values and reports through the banner, with its
                // own text when reading is unsupported and the client's error otherwise.
                if (refreshing)
                {
                    this.NoteBehindTheTimes(
                        "DinPixieV2_ReadFailed",
                        result.Status is DinPixieConfigQueryStatus.Unsupported ? this.Translate("DinPixieV2_ReadUnsupported") : result.Error ?? string.Empty,
                        false);
                }
                else if (mode == UserRead)
                {
                    // The very first read, with nothing on the page yet.
                    this.readMessage = result.Error;
                    this.Phase = result.Status is DinPixieConfigQueryStatus.Unsupported ? DinPixieV2PagePhase.Unsupported : DinPixieV2PagePhase.Failed;
                }

                return false;
            }
            finally
            {
                // Only exclusive reads took the flag, so only they release it.
                if (exclusive)
                {
                    this.reading = false;
                }

                if (refreshing)
                {
                    this.IsRefreshing = false;
                }

                // Runs on every exit, stale and failed ones included, so rows and actions match
                // the phase and flags.
                this.RefreshActions();
            }
        }

        /// <summary>
        /// Takes in the values the device wrote and installs them as the page's real state.
        /// </summary>
        private void ApplyRead(DinPixieConfigValues values)
        {
            // Makes any read in flight stale so it cannot overwrite the values the save returned.
            this.readLoad++;
            this.savedRevision = values.Revision;
            this.savedValues = new(values.Values);
            this.DeviceValuesChanged?.Invoke(this, EventArgs.Empty);
            this.Send.ApplyDeviceConfig(this.savedValues);
            this.Standalone.ApplyDeviceConfig(values);
            this.draftValues = new(values.Values);
            this.notApplicable = values.NotApplicable;
            this.deviceNotApplicable = values.NotApplicable;
            // The draft now equals the device values, so no cap from an earlier check applies.
            this.clamps = [];
            // A new generation, so a check still running for the old draft is ignored.
            this.newestReload++;
            this.Phase = DinPixieV2PagePhase.Ready;
        }

        /// <summary>
        /// Translates the device's answer to a save into what the page says.
        /// </summary>
        private DinPixieV2SaveResult MapReceivedUpdateResult(IReadOnlyDictionary<DinPixieConfigKey, uint> before, uint revisionBeforeSave, DinPixieConfigValues after, IReadOnlyList<DinPixieClamp> range)
        {
            // One clamp per key; where a key repeats, the first reported is kept.
            var settling = range
                .GroupBy(a => new DinPixieConfigKey(a.Id, a.Output))
                .ToDictionary(a => a.Key, a => a.First());

            // Keys whose value after the save differs from before or is new; e.g. before {A:1,
            // B:2} and after {A:1, B:3, C:0} give {B, C}.
            HashSet<DinPixieConfigKey> intended = after.Values
                .Where(a => !before.TryGetValue(a.Key, out uint value) || value != a.Value)
                .Select(a => a.Key)
                .ToHashSet();

            // Every key that has a row, once each and in row order, so the result follows the
            // page's layout.
            List<DinPixieConfigKey> changed = this.allRows
                .Select(a => a.Key)
                .Distinct()
                .ToList();

            var lines = new List<DinPixieV2SaveResultLine>();

            // Row keys first, then changed or clamped keys without a row, by output then id; a key
            // neither changed nor clamped adds no line.
            foreach (DinPixieConfigKey key in changed.Concat(intended.Concat(settling.Keys).Except(changed).OrderBy(a => a.Output).ThenBy(a => a.Id)))
            {
                // A clamp takes precedence over a plain change for the same key.
                if (settling.TryGetValue(key, out DinPixieClamp clamp))
                {
                    lines.Add(new(DinPixieV2SaveResultLineKind.Adjusted, this.Format("DinPixieV2_ResultAdjusted", this.Describe(key), this.Format(key, clamp.Requested), this.Format(key, clamp.Applied), this.DescribeAdjustment(clamp, after))));
                }
                else if (intended.Contains(key))
                {
                    // A dash stands in for a key the device did not hold before.
                    string from = before.TryGetValue(key, out uint value) ? this.Format(key, value) : "—";
                    lines.Add(new(DinPixieV2SaveResultLineKind.Applied, this.Format("DinPixieV2_ResultApplied", this.Describe(key), from, this.Format(key, after.Values[key]))));
                }
            }

            bool stillStanding = lines.Any(a => a.Kind == DinPixieV2SaveResultLineKind.Adjusted);

            // Same revision or nothing differing means the device kept its values: a warning when
            // clamps stand, otherwise no change.
            if (after.Revision == revisionBeforeSave || intended.Count == 0)
            {
                return stillStanding
                    ? new(this.Translate("DinPixieV2_KeptByDevice"), DinPixieV2SaveResultSeverity.Warning, lines, false)
                    : new(this.Translate("DinPixieV2_NoChange"), DinPixieV2SaveResultSeverity.NoChange, lines, false);
            }

            return new(this.Translate("DinPixieV2_Saved"), stillStanding ? DinPixieV2SaveResultSeverity.Warning : DinPixieV2SaveResultSeverity.Success, lines, false);
        }

        /// <summary>
        /// Explains a save the device did not finish, and whether the values should be read
        /// again.
        /// </summary>
        private (DinPixieV2SaveResult, bool) MapUnfinishedSave(DinPixieOperationResult completion, bool started)
        {
            // A cancelled wait leaves the save's fate unknown, so the values are read again.
            if (completion.Outcome is DinPixieOperationOutcome.Cancelled)
            {
                return (new(this.Translate("DinPixieV2_SaveUnconfirmed"), DinPixieV2SaveResultSeverity.Warning, [], false), true);
            }

            // Device status codes, named here by the case each handles.
            const byte Stale = 0x03;
            const byte Busy = 0x05;
            const byte NotApplied = 0xFF;

            switch (completion.Status)
            {
                case Stale:
                    // Stale is the only declined case offered for retry.
                    return (DinPixieV2PageViewModel.Declined(this.Translate("DinPixieV2_SaveStale"), true), false);
                case Busy:
                    return (DinPixieV2PageViewModel.Declined(this.Translate(this.IsUnsettled ? "DinPixieV2_CheckingStoredShow" : "DinPixieV2_SaveBusy")), false);
                case NotApplied:
                    return (DinPixieV2PageViewModel.Declined(this.Translate("DinPixieV2_SaveNotApplied")), false);
            }

            if (completion.InvalidValue is { } invalid)
            {
                return (DinPixieV2PageViewModel.Declined(this.Format("DinPixieV2_SaveRejected", this.RefusalText(invalid))), false);
            }

            // Started means the operation was accepted and the device may have applied part of it,
            // so values are read again; otherwise it was refused before starting.
            return started
                ? (DinPixieV2PageViewModel.Declined(this.Format("DinPixieV2_SaveFailedOnDevice", this.DescribeFailure(completion.Status))), true)
                : (DinPixieV2PageViewModel.Declined(this.Format("DinPixieV2_SaveRejected", this.DescribeFailure(completion.Status))), false);
        }

        /// <summary>
        /// A save result that says the save did not go through.
        /// </summary>
        private static DinPixieV2SaveResult Declined(string message, bool canRetry = false)
        {
            return new(message, DinPixieV2SaveResultSeverity.Error, [], canRetry);
        }

        /// <summary>
        /// What the device answered with, in words.
        /// </summary>
        private string DescribeFailure(byte status)
        {
            const byte FlashError = 0x06;
            const byte OperationTimeout = 0x07;

            // Unknown codes show in hex, e.g. 10 gives "0x0A".
            return status switch { FlashError => this.Translate("DinPixieV2_StatusFlashError"), OperationTimeout => this.Translate("DinPixieV2_StatusOpTimeout"), _ => this.Format("DinPixieV2_StatusOther", $"0x{status:X2}") };
        }

        /// <summary>
        /// Shows above the page why the device would refuse what the page holds; the next
        /// clean check takes it away.
        /// </summary>
        private void RejectAll(DinPixieInvalidValue invalid)
        {
            this.NoteBehindTheTimes("DinPixieV2_SaveRejected", this.RefusalText(invalid), false);
            // Set after NoteBehindTheTimes, which clears the flag; it lets OnCheckCompleted and
            // Revert take away only rejection banners.
            this.bannerIsRejection = true;
        }

        /// <summary>
        /// Says why the device refused a value.
        /// </summary>
        private string RefusalText(DinPixieInvalidValue invalid)
        {
            // With this reason the suggestion is the setting's minimum; every other known reason
            // suggests its maximum.
            const byte BelowMinimum = 3;

            var key = new DinPixieConfigKey(invalid.SettingId, invalid.Output);
            string text;

            // Reasons with no text key show their number.
            if (!DinPixieV2Reasons.RefusalKeys.TryGetValue(invalid.Reason, out string? reasonKey))
            {
                text = this.Format("DinPixieV2_Reason_Unknown", invalid.Reason);
            }
            else
            {
                DinPixieSetting? setting = this.schema.FindSetting(invalid.SettingId);
                // Formatted as its row shows values; empty when the schema lacks the setting.
                string suggestion = setting is null ? string.Empty : this.Format(key, invalid.Reason == BelowMinimum ? setting.Min : setting.Max);
                text = this.Format(reasonKey, suggestion);
            }

            return this.Format("DinPixieV2_ResultRefusal", this.Describe(key), text);
        }

        /// <summary>
        /// Explains why the device capped a value.
        /// </summary>
        private string DescribeAdjustment(DinPixieClamp clamp, DinPixieConfigValues after)
        {
            // Out-of-headroom clamps name the settings limiting them, judged on the values after
            // the save.
            string? limiter = this.LimitersOrNull(clamp, after.Values, after.NotApplicable);

            if (limiter is not null)
            {
                return this.Format("DinPixieV2_Reason_AdjLimitedBy", limiter);
            }

            if (!DinPixieV2Reasons.AdjustmentKeys.TryGetValue(clamp.Reason, out string? key))
            {
                return this.Format("DinPixieV2_Reason_Unknown", clamp.Reason);
            }

            return this.Translate(key!);
        }
    }
}
