/*
 * Takes in the device's answers to checks and starts background reads. An answer counts only while
 * its generation still equals newestReload and the page is ready; Ok updates notApplicable and
 * clamps and lifts a rejection banner, Rejected raises one, and anything else is dropped.
 */
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.ViewModels.DinPixieV2
{
    public sealed partial class DinPixieV2PageViewModel : RalbenorBaseViewModel, IDinPixieDraftOwner, IDinPixieBackupTarget, IDinPixieFirmwareTabOwner
    {
        /// <summary>
        /// Takes in the device's answer to a check, if it still belongs to the newest change.
        /// </summary>
        private void OnCheckCompleted(int generation, DinPixieConfigQueryResult result)
        {
            // E.g. a check sent at generation 4 is ignored once an edit has raised it to 5.
            if (generation != this.newestReload || this.Phase != DinPixieV2PagePhase.Ready)
            {
                return;
            }

            switch (result.Status)
            {
                case DinPixieConfigQueryStatus.Ok when result.Values is { } values:
                    this.notApplicable = values.NotApplicable;
                    this.clamps = result.Clamps;

                    if (this.bannerIsRejection)
                    {
                        this.ClearBanner();
                    }

                    break;
                case DinPixieConfigQueryStatus.Rejected when result.InvalidValue is { } invalid:
                    this.RejectAll(invalid);
                    break;
                default:
                    // Returns rather than breaks, so ignored answers skip the redraw.
                    return;
            }

            this.RefreshActions();
        }

        /// <summary>
        /// Reads the device's values without taking over the page.
        /// </summary>
        private Task<bool> RefreshInBackground(CancellationToken cancellationToken)
        {
            return this.Read(BackgroundRead, cancellationToken);
        }
    }
}
