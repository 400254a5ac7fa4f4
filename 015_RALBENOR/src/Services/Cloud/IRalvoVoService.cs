using System.Threading;
using System.Threading.Tasks;
using RalvoVo.Contracts.Feedback;

namespace RALBENOR.Services.Cloud;

/// <summary>
/// Feedback delivery — the one RALBENOR 26 cloud function. Everything else in the cloud
/// (app/library updates and voucher issuance) moved to GitHub-hosted edge functions,
/// so there is no API gateway and no account login any more.
///
/// Fixture attachments travel in the same request (<c>optIn.withFixtures</c>): the
/// amendment dropped the server-side <c>fixture-bundle</c> build, so the client exports
/// the bundle locally and ships the bytes.
/// </summary>
public interface IRalvoVoService
{
    /// <summary>
    /// Submits a feedback bundle. <paramref name="screenshotPng"/> is the
    /// already-encoded PNG ready for multipart upload.
    /// <paramref name="showFileBytes"/>/<paramref name="showFileName"/> is the optional,
    /// consent-gated diagnostic show-file attachment — null for no attachment or pre-26,
    /// in which case the route stays the JSON-only behaviour.
    /// </summary>
    Task<FeedbackResponse> SubmitFeedbackAsync(
        FeedbackRequest request, byte[] screenshotPng,
        byte[]? showFileBytes = null, string? showFileName = null,
        CancellationToken ct = default);
}
