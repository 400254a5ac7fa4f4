/*
 * Writes values to the device and turns the outcome into SaveResult. Save sends every unsaved
 * draft value when CanSave allows; TestFromHere and ApplySettingsAsync call SaveChanges with their
 * own sets. SaveChanges starts the save, follows the operation to completion, then installs the
 * returned values through ApplyRead, falls back to a Read, or explains an unfinished save through
 * MapUnfinishedSave. IsSaving is held for the whole flow and released in finally, which keeps
 * edits off the page meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.ViewModels.DinPixieV2
{
    public sealed partial class DinPixieV2PageViewModel : RalbenorBaseViewModel, IDinPixieDraftOwner, IDinPixieBackupTarget, IDinPixieFirmwareTabOwner
    {
        /// <summary>
        /// Saves the page's unsaved values, when saving is offered.
        /// </summary>
        private async Task Save(CancellationToken cancellationToken)
        {
            // Guards direct callers; SaveCommand is already gated on CanSave.
            if (!this.CanSave)
            {
                return;
            }

            await this.SaveChanges(this.SettingsNeedingSave(), cancellationToken);
        }

        /// <summary>
        /// Writes a set of values to the device, follows the operation to its end, and says
        /// what came of it.
        /// </summary>
        private async Task<DinPixieV2SaveResult?> SaveChanges(Dictionary<DinPixieConfigKey, uint> changes, CancellationToken cancellationToken)
        {
            // Captured before anything changes, so the result can compare old and new values and
            // revisions.
            IReadOnlyDictionary<DinPixieConfigKey, uint> before = this.savedValues;
            uint revisionBeforeSave = this.savedRevision;

            this.ClearBanner();
            this.SaveResult = null;
            // Stops a pending background read.
            this.linkWatch.Disposable = null;
            // Makes any read in flight stale so it cannot land over the save.
            this.readLoad++;
            this.IsSaving = true;
            this.RefreshActions();

            try
            {
                using (CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.teardown.Token))
                {
                    DinPixieConfigSaveStart start;

                    try
                    {
                        start = await this.configClient.SaveAsync(this.savedRevision, changes, source.Token);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or DinPixieLinkLostException or DinPixieTimeoutException)
                    {
                        // Link failures while starting become a disconnected result rather than an
                        // exception.
                        this.SaveResult = DinPixieV2PageViewModel.Declined(this.Translate("DinPixieV2_SaveDisconnected"));
                        return this.SaveResult;
                    }

                    IDinPixieOperation? operation = start.Operation;

                    if (operation is null)
                    {
                        // No operation means the device refused at the start, and Refused is read
                        // as holding that refusal.
                        this.SaveResult = DinPixieV2PageViewModel.Declined(this.Format("DinPixieV2_SaveRejected", this.RefusalText(start.Refused.Value)));
                        return this.SaveResult;
                    }

                    // Progress page shown while waiting; disposed in finally.
                    this.Saving = new DinPixieV2LoadingPageViewModel(operation);

                    // WaitAsync lets the linked token end the wait even if the operation never
                    // completes.
                    DinPixieOperationResult watched = await operation.Completion.WaitAsync(source.Token);

                    if (watched.Outcome is DinPixieOperationOutcome.Succeeded)
                    {
                        // When the completion detail parses as a written block with its clamps, no
                        // second read is needed.
                        if (DinPixieConfigBlock.TryRead(watched.Detail, out DinPixieConfigValues written, out IReadOnlyList<DinPixieClamp> confirmed))
                        {
                            this.ApplyRead(written);
                            this.SaveResult = this.MapReceivedUpdateResult(before, revisionBeforeSave, written, confirmed);
                        }
                        else
                        {
                            // Otherwise the values are read again; if that read fails, the save is
                            // still reported as succeeded, with no lines.
                            this.SaveResult = await this.Read(UserRead, source.Token)
                                ? this.MapReceivedUpdateResult(before, revisionBeforeSave, new(this.savedRevision, this.savedValues, this.notApplicable), [])
                                : new(this.Translate("DinPixieV2_Saved"), DinPixieV2SaveResultSeverity.Success, [], false);
                        }

                        return this.SaveResult;
                    }

                    (DinPixieV2SaveResult result, bool reread) = this.MapUnfinishedSave(watched, operation.IsAccepted);

                    // An after-save read keeps the page's unsaved edits on top of what comes back.
                    if (reread)
                    {
                        await this.Read(AfterSaveRead, source.Token);
                    }

                    this.SaveResult = result;
                    return this.SaveResult;
                }
            }
            finally
            {
                this.Saving?.Dispose();
                this.Saving = null;
                this.IsSaving = false;
                this.RefreshActions();
            }
        }
    }
}
