using System;
using System.Reactive.Linq;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.ViewModels.DinPixieV2
{
    public sealed partial class DinPixieV2PageViewModel : RalbenorBaseViewModel, IDinPixieDraftOwner, IDinPixieBackupTarget, IDinPixieFirmwareTabOwner
    {
        /// <summary>
        /// Whether the device's show image is scanning right now.
        /// </summary>
        private bool IsUnsettled
        {
            get
            {
                DinPixieDeviceState? state = this.dinPixieUnit.State;
                // False when there is no state or no snapshot, so saving is not held back before
                // the first snapshot.
                return state is { HasSnapshot: true, ShowImage.IsScanning: true };
            }
        }

        /// <summary>
        /// Reacts to a new configuration revision on the device: a banner when the page holds
        /// unsaved changes, otherwise a quiet reload.
        /// </summary>
        private void ObserveDeviceState(DinPixieDeviceState? state)
        {
            // Acts on each new revision only once, and never while a read or save could be the
            // source of it.
            if (state is null
                || this.Phase != DinPixieV2PagePhase.Ready
                || this.IsSaving
                || this.reading
                || state.ConfigRevision == this.savedRevision
                || state.ConfigRevision == this.noticedRevision)
            {
                return;
            }

            this.noticedRevision = state.ConfigRevision;

            if (this.HasUnsavedChanges)
            {
                this.NoteBehindTheTimes("DinPixieV2_DeviceChanged", null, true);
                return;
            }

            // Assigning here cancels any background reload still in progress before this one
            // starts.
            this.linkWatch.Disposable = Observable.FromAsync(this.RefreshInBackground).Subscribe(_ => { }, this.UiLogger.LogException);
        }
    }
}
