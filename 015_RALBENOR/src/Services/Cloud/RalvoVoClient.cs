using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using RalvoVo.Contracts.Feedback;
using Serilog;

namespace RALBENOR.Services.Cloud;

/// <summary>
/// Sends feedback to the cloud feedback function as one multipart POST: the request as JSON,
/// the screenshot PNG and, when given, the show file. A failed send returns null so the caller
/// queues the feedback for a later retry.
/// </summary>
public sealed class RalvoVoClient : IRalvoVoService
{
    /// <summary>
    /// The feedback endpoint's base address comes from this environment setting; without it the
    /// client talks to the local stand-in on this machine.
    /// </summary>
    public const string BaseUrlVariable = "RALBENOR_RALVOVO_URL";
    public const string DefaultBaseUrl = "http://127.0.0.1:5181/";

    private readonly IHttpClientFactory _httpClientFactory;

    public RalvoVoClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public static Uri BaseUrl => new(Environment.GetEnvironmentVariable(BaseUrlVariable) is { Length: > 0 } url ? url : DefaultBaseUrl);

    public async Task<FeedbackResponse> SubmitFeedbackAsync(
        FeedbackRequest request, byte[] screenshotPng,
        byte[]? showFileBytes = null, string? showFileName = null,
        CancellationToken ct = default)
    {
        try
        {
            using var content = new MultipartFormDataContent();
            content.Add(JsonContent.Create(request), "request");
            var screenshot = new ByteArrayContent(screenshotPng);
            screenshot.Headers.ContentType = new("image/png");
            content.Add(screenshot, "screenshot", "screenshot.png");
            if (showFileBytes is not null && !string.IsNullOrEmpty(showFileName))
                content.Add(new ByteArrayContent(showFileBytes), "showFile", showFileName);

            var client = _httpClientFactory.CreateClient("RalvoVo");
            using var response = await client.PostAsync(new Uri(BaseUrl, "feedback"), content, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("Feedback submit refused: {Status}", (int)response.StatusCode);
                return null!;
            }
            return (await response.Content.ReadFromJsonAsync<FeedbackResponse>(ct).ConfigureAwait(false))!;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Log.Warning(ex, "Feedback submit failed");
            return null!;
        }
    }
}
