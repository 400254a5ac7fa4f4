using System.Collections.Generic;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.ViewModels.DinPixieV2
{
    public sealed partial class DinPixieV2PageViewModel : RalbenorBaseViewModel, IDinPixieDraftOwner, IDinPixieBackupTarget, IDinPixieFirmwareTabOwner
    {
        /// <summary>
        /// Marks the page as changed, and queues a check of it against the device.
        /// </summary>
        private void MadeChanges()
        {
            this.SaveResult = null;
            // Makes any check already under way stale before the new one is queued.
            this.newestReload++;
            this.RefreshActions();
            this.RequestCheck();
        }

        /// <summary>
        /// Puts the device's values back on the page.
        /// </summary>
        private void Revert()
        {
            if (!this.CanEdit)
            {
                return;
            }

            // A copy, so edits to the draft never touch the device values.
            this.draftValues = new(this.savedValues);
            this.notApplicable = this.deviceNotApplicable;
            this.clamps = [];
            this.newestReload++;

            // A rejection banner belonged to the dropped draft. Other banners stay.
            if (this.bannerIsRejection)
            {
                this.ClearBanner();
            }

            this.SaveResult = null;
            this.RefreshActions();
        }

        /// <summary>
        /// A check of the page's unsaved values, tagged with the change it belongs to.
        /// </summary>
        private sealed record CheckRequest(int Generation, IReadOnlyDictionary<DinPixieConfigKey, uint> Changes);
    }
}
