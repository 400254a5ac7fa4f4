using RALBENOR.Data.Time;
using RALBENOR.Rendering.Decoders.Video.macOS;
using RALBENOR.Rendering.Utils;

namespace RALBENOR.Rendering.Decoders.Video;

/// <summary>
/// Validates video files before rendering to ensure they can be decoded.
/// </summary>
public static class VideoValidator
{
    /// <summary>
    /// Generous ceiling for whole-input decoder validation, scaled off the fail-fast
    /// load timeout. Lets <see cref="ValidateAsync"/> re-enable cancellation without
    /// ever triggering before the inner load timeout fires.
    /// </summary>
    private static readonly TimeSpan ValidationTimeout = TimeSpan.FromSeconds(VideoLoadTimeouts.DefaultSeconds * 3);

    /// <summary>
    /// Validates whether a video file can be decoded.
    /// </summary>
    public static async Task<VideoValidationResult> ValidateAsync(string filePath, IBackgroundWork work, TimeProvider clock, CancellationToken cancellationToken = default)
    {
        string fileName = Path.GetFileName(filePath);

        if (!File.Exists(filePath))
        {
            return VideoValidationResult.Failure(fileName, "File does not exist");
        }

        // Validation scope is the whole-input decoder probe (metadata + first frame).
        // Metadata alone asserts nothing about frame decode capability, so keep the strict
        // bar matching the real playback path (AVAssetReaderTrackOutput).
        if (!PlatformDetection.IsMacOS)
        {
            // Non-macOS platforms: no validator available; let the pipeline surface decode errors at load time.
            return VideoValidationResult.Success(fileName);
        }

        return await ValidateOnMacOSAsync(filePath, fileName, work, clock, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<VideoValidationResult> ValidateOnMacOSAsync(
        string filePath,
        string fileName,
        IBackgroundWork work,
        TimeProvider clock,
        CancellationToken cancellationToken)
    {
        try
        {
            // IBackgroundWork satisfies the STA worker's actual requirement: every AVAsset /
            // AVAssetReader call must run on one thread. It carries no
            // cancellation, so the deadline-and-cancel contract stays in WaitAsync below.
            (bool Success, string? Error) validation = default;
            Task validationTask = work.Run(() =>
            {
                bool success = AvFoundationDecoder.TryValidate(filePath, out string? error);
                validation = (success, error);
            });

            try
            {
                // WaitAsync stops waiting but does not stop the worker; a timed-out probe keeps
                // running on the background thread.
                await validationTask.WaitAsync(ValidationTimeout, clock, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // Handled apart from cancellation so a timeout gets its own message instead of
                // being reported as cancelled.
                return VideoValidationResult.Failure(fileName, "Validation timed out. The file might be corrupted or unsupported.");
            }

            (bool success, string? validationError) = validation;

            if (!success)
            {
                return VideoValidationResult.Failure(
                    fileName,
                    validationError ?? "AVAssetReader could not decode the file");
            }

            return VideoValidationResult.Success(fileName);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation is reported as a failure result, not thrown.
            return VideoValidationResult.Failure(fileName, "Validation cancelled");
        }
        catch (Exception ex)
        {
            // Any other error becomes a failed result, so this method does not throw for probe
            // errors.
            return VideoValidationResult.Failure(fileName, $"Validation error: {ex.Message}");
        }
    }
}

/// <summary>
/// Result of video file validation.
/// </summary>
public sealed class VideoValidationResult
{
    /// <summary>
    /// Whether the video file is valid and can be decoded.
    /// </summary>
    public bool IsValid { get; }

    /// <summary>
    /// Error message if validation failed.
    /// </summary>
    public string? ErrorMessage { get; }

    /// <summary>
    /// The filename that was validated.
    /// </summary>
    public string FileName { get; }

    private VideoValidationResult(bool isValid, string fileName, string? errorMessage)
    {
        IsValid = isValid;
        FileName = fileName;
        ErrorMessage = errorMessage;
    }

    public static VideoValidationResult Success(string fileName)
    {
        return new(true, fileName, null);
    }

    public static VideoValidationResult Failure(string fileName, string errorMessage)
    {
        return new(false, fileName, errorMessage);
    }
}
