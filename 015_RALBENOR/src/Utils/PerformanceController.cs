/*
 * Job that samples process CPU load, used RAM and the number of faders currently driven by an
 * oscillator, then writes all three as one log entry. Each value is converted with invariant
 * culture, so the log text does not depend on the machine's locale. Interval exposes a five-minute
 * period next to the log key constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Data.BackgroundWorker;
using RALBENOR.Data.Logger;
using RALBENOR.Merge;
using RALBENOR.Models;

namespace RALBENOR.Utils
{
    public sealed class PerformanceController : IJob
    {
        private readonly ITimingProvider timingProvider;
        private readonly IRalbenorLogger logger;
        private readonly IShowManager showManager;

        /// <summary>
        /// nameof makes each log key equal to its constant's own identifier text, so keys and
        /// constant names stay in step.
        /// </summary>
        public const string CpuLoadInPercent = nameof(CpuLoadInPercent);
        public const string RamUsedBytes = nameof(RamUsedBytes);
        public const string CountOfOscillatingFaders = nameof(CountOfOscillatingFaders);
        public static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

        public PerformanceController(ITimingProvider timingProvider, IRalbenorLogger logger, IShowManager showManager)
        {
            this.timingProvider = timingProvider ?? throw new ArgumentNullException(nameof(timingProvider));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.showManager = showManager ?? throw new ArgumentNullException(nameof(showManager));
        }

        public static string ConvertForReport(double cpuLoad)
        {
            // Invariant culture keeps the decimal point: 12.5 becomes "12.5", not "12,5" as under
            // a German locale.
            return cpuLoad.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Also serves the int fader count, which converts implicitly to long.
        /// </summary>
        public static string ConvertForReport(long valueToConvert)
        {
            return valueToConvert.ToString(CultureInfo.InvariantCulture);
        }

        private int getCountOfOscillatingFaders()
        {
            int result = 0;

            // With no loaded show, or a show without a fader list, faders is null and the result
            // stays 0.
            var faders = showManager.LoadedShow?.Faders;

            if (faders != null)
            {
                // Counts only faders whose active source is Oscillator. For example, four faders
                // with one oscillating gives 1.
                result = faders.Where(f => f.ActiveSource == SourceType.Oscillator).Count();
            }

            return result;
        }

        public async ValueTask WorkStepAsync(CancellationToken cancellationToken)
        {
            // Only the CPU measurement receives the cancellation token. ConfigureAwait(false) lets
            // the rest of the step continue without the captured context.
            double cpuLoadPercent = await timingProvider.GetCpuUsageForProcessInPercentAsync(cancellationToken).ConfigureAwait(false);

            long ramUsedSize = timingProvider.GetRamUsedSizeInBytes();

            int oscillatingFaders = getCountOfOscillatingFaders();

            // The log entry is named after this class and carries the three keyed values.
            logger.LogInfo(nameof(PerformanceController), new Dictionary<string, string> {
                { CpuLoadInPercent, ConvertForReport(cpuLoadPercent) },
                { RamUsedBytes, ConvertForReport(ramUsedSize) },
                { CountOfOscillatingFaders, ConvertForReport(oscillatingFaders) },
            });
        }
    }
}
