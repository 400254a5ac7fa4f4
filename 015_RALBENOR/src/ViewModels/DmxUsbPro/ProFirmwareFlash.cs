/*
 * Runs a firmware update on a managed device with the output disabled for its whole duration. The
 * finally block restores the output to the caller's requested state whether the update completes,
 * throws or is cancelled.
 */
using RALBENOR.Output.ProManaged;

namespace RALBENOR.ViewModels.DmxUsbPro;

/// <summary>
///     Disables the output, updates the module firmware, then sets the output to the requested state.
/// </summary>
public static class ProFirmwareFlash
{
    public static async Task RunAsync(
        IProManagedDevice device,
        Action<bool> setOutputEnabled,
        bool outputEnabledAfter,
        byte[] image,
        Action<ProFirmwareUpdatePhase>? reportPhase,
        Action<int> reportProgress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(setOutputEnabled);
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(reportProgress);

        // Disabled before the update starts, and outside the try, so a throw here skips the
        // restore.
        setOutputEnabled(false);
        try
        {
            await device.UpdateFirmwareAsync(image, reportProgress, cancellationToken, reportPhase)
                .ConfigureAwait(false);
        }
        finally
        {
            // Runs even on failure or cancellation, so the output never stays off unexpectedly.
            setOutputEnabled(outputEnabledAfter);
        }
    }
}
