using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using RalvoVo.Contracts.Feedback;
using Serilog;

namespace RALBENOR.Services.Cloud;

/// <summary>
/// Feedback that could not be sent is kept on disk, one entry per submission (request JSON,
/// screenshot, optional show file), and sent again later, oldest first.
/// </summary>
public sealed class PendingFeedbackQueue
{
    private readonly IRalvoVoService _cloudService;
    private readonly string _folder;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public PendingFeedbackQueue(IRalvoVoService cloudService)
        : this(cloudService, Path.Combine(AppConstraints.PersistentAppDataFolder, "PendingFeedback"))
    {
    }

    internal PendingFeedbackQueue(IRalvoVoService cloudService, string folder)
    {
        _cloudService = cloudService;
        _folder = folder;
    }

    public int PendingCount => Directory.Exists(_folder) ? Directory.GetFiles(_folder, "*.json").Length : 0;

    public async Task EnqueueAsync(FeedbackRequest request, byte[] screenshotPng, byte[]? showFileBytes, string? showFileName)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_folder);
            // Ticks first, so ordering by name is ordering by time.
            var id = $"{DateTime.UtcNow.Ticks:D19}-{Guid.NewGuid():N}";
            var entry = new PendingEntry { Request = request, ShowFileName = showFileName };
            await File.WriteAllBytesAsync(Path.Combine(_folder, id + ".png"), screenshotPng).ConfigureAwait(false);
            if (showFileBytes is not null)
                await File.WriteAllBytesAsync(Path.Combine(_folder, id + ".show"), showFileBytes).ConfigureAwait(false);
            // The JSON is written last: an entry counts only once it exists.
            await File.WriteAllTextAsync(Path.Combine(_folder, id + ".json"), JsonSerializer.Serialize(entry)).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Sends the queued entries oldest first and removes each one that is delivered. The first
    /// failed send stops the run; the rest wait for the next retry. Returns how many were sent.
    /// </summary>
    public async Task<int> RetryPendingAsync(CancellationToken ct)
    {
        if (!Directory.Exists(_folder))
            return 0;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var sent = 0;
            foreach (var json in Directory.GetFiles(_folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                var basePath = json[..^".json".Length];
                PendingEntry? entry;
                try
                {
                    entry = JsonSerializer.Deserialize<PendingEntry>(await File.ReadAllTextAsync(json, ct).ConfigureAwait(false));
                }
                catch (JsonException ex)
                {
                    // An unreadable entry can never be sent; it is dropped.
                    Log.Warning(ex, "Dropping unreadable pending feedback {File}", json);
                    Delete(basePath);
                    continue;
                }
                if (entry?.Request is null)
                {
                    Delete(basePath);
                    continue;
                }
                var png = File.Exists(basePath + ".png") ? await File.ReadAllBytesAsync(basePath + ".png", ct).ConfigureAwait(false) : [];
                var show = File.Exists(basePath + ".show") ? await File.ReadAllBytesAsync(basePath + ".show", ct).ConfigureAwait(false) : null;
                var response = await _cloudService.SubmitFeedbackAsync(entry.Request, png, show, entry.ShowFileName, ct).ConfigureAwait(false);
                if (response is null)
                    break;
                Delete(basePath);
                sent++;
            }
            return sent;
        }
        finally
        {
            _lock.Release();
        }
    }

    private static void Delete(string basePath)
    {
        foreach (var ext in new[] { ".json", ".png", ".show" })
            File.Delete(basePath + ext);
    }

    private sealed class PendingEntry
    {
        public FeedbackRequest? Request { get; set; }
        public string? ShowFileName { get; set; }
    }
}
