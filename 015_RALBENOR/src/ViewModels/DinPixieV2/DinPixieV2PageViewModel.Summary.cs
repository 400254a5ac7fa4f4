/*
 * Sets when the page takes edits and tears it down; Dispose cancels teardown first, which every
 * read and save links into, so work in flight stops before the tabs are disposed.
 */
namespace RALBENOR.ViewModels.DinPixieV2
{
    public sealed partial class DinPixieV2PageViewModel : RalbenorBaseViewModel, IDinPixieDraftOwner, IDinPixieBackupTarget, IDinPixieFirmwareTabOwner
    {
        /// <summary>
        /// Whether the page takes edits now: read in, and not saving.
        /// </summary>
        private bool CanEdit => this.Phase == DinPixieV2PagePhase.Ready && !this.IsSaving;

        public override void Dispose()
        {
            this.teardown.Cancel();
            this.Saving?.Dispose();
            this.Send.Dispose();
            this.Standalone.Dispose();
            this.Backups?.Dispose();
            this.Firmware?.Dispose();
            base.Dispose();
            this.checkRequests.Dispose();
        }
    }
}
