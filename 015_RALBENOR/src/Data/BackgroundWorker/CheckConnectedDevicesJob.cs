/*
 * Runs a USB connection probe through the output service as a background job, with at most one
 * probe running at a time. Each WorkStepAsync call starts a new scan only once the previous one
 * has completed, and it returns at once without waiting. The scan goes through _scanner, which is
 * this instance unless another ICheckConnectedDevicesJob is passed in.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Output;

namespace RALBENOR.Data.BackgroundWorker
{
    public sealed class CheckConnectedDevicesJob : ICheckConnectedDevicesJob
    {
        private readonly ICheckConnectedDevicesJob _scanner;
        private readonly IOutputService _outputService;
        /// <summary>
        /// Starts as a completed task, so the first step launches a scan.
        /// </summary>
        private Task _inFlight = Task.CompletedTask;

        public CheckConnectedDevicesJob(IOutputService outputService, ICheckConnectedDevicesJob? selfAssistance = null)
        {
            Guard.IsNotNull(outputService);
            _outputService = outputService;
            _scanner = selfAssistance ?? this;
        }

        public ValueTask WorkStepAsync(CancellationToken cancellationToken)
        {
            if (_inFlight.IsCompleted)
            {
                _inFlight = Task.Run(async () => await _scanner.ScanAsync(cancellationToken), cancellationToken);
            }

            return ValueTask.CompletedTask;
        }

        public async Task ScanAsync(CancellationToken cancellationToken)
        {
            await _outputService.ProbeUsbConnectionsAsync(cancellationToken).ConfigureAwait(false);
        }

    }
}
