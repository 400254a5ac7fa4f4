/*
 * Runs as a timer-driven background worker. The base class SystemTimerBackgroundWorker receives
 * the timing provider, the logger and the interval, and this class keeps a reference to the show
 * manager for its own work steps.
 */
using System.Threading;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.BackgroundWorker;
using RALBENOR.Data.Logger;
using RALBENOR.Models;

namespace RALBENOR.Utils
{
    /// <summary>
    /// Timer-basiertes Fader-UI-Update.
    /// </summary>
    public sealed class FaderUiController : SystemTimerBackgroundWorker, IFaderUiController
    {
        private readonly IShowManager showManager;

        /// <summary>
        /// intervalMilliseconds is passed unchanged to the base worker together with the timing
        /// provider and logger.
        /// </summary>
        public FaderUiController(ITimingProvider timingProvider, IRalbenorLogger logger, IShowManager showManager, int intervalMilliseconds)
            : base(timingProvider, logger, intervalMilliseconds)
        {
            // Guard.IsNotNull throws ArgumentNullException on null, so the field below is never
            // null after construction.
            Guard.IsNotNull(showManager);

            this.showManager = showManager;
        }

        /// <summary>
        /// Arbeitsschritt des Threads.
        /// </summary>
        public override void WorkStep()
        {
        }

        public void UpdateFaders()
        {
        }
    }
}
