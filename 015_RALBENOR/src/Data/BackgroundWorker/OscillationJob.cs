/*
 * Background job step that asks the assigned oscillation manager to oscillate once per call; it
 * completes synchronously and does nothing while no manager is set.
 */
using RALBENOR.ViewModels.Show;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Data.BackgroundWorker
{
    public sealed class OscillationJob : IOscillationJob
    {
        private IOscillationManagerViewModel? _oscillationManager;

        public IOscillationManagerViewModel? OscillationManager
        {
            get => this._oscillationManager;
            set => this._oscillationManager = value;
        }

        public ValueTask WorkStepAsync(CancellationToken cancellationToken)
        {
            // Copied to a local so the null check and the call see the same manager.
            var oscillationManager = this.OscillationManager;

            if (oscillationManager == null) return ValueTask.CompletedTask;

            oscillationManager.Oscillate();

            return ValueTask.CompletedTask;
        }
    }
}
