using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using RalvoVo.Contracts.Analytics;
using Serilog;

namespace RALBENOR.Services;

/// <summary>
/// Collects analytics events and sends them in batches (AnalyticsEventBatch) under the install's
/// instance id. Events wait in memory and are sent every FlushInterval, when the batch is full,
/// and at shutdown. A failed send keeps the events for the next attempt. Analytics never throws
/// into its callers.
/// </summary>
public sealed class AnalyticsService : IAnalyticsService, IDisposable
{
    /// <summary>
    /// The analytics endpoint's base address comes from this environment setting; without it the
    /// service talks to the local stand-in on this machine.
    /// </summary>
    public const string BaseUrlVariable = "RALBENOR_ANALYTICS_URL";
    public const string DefaultBaseUrl = "http://127.0.0.1:5181/";
    public static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(30);
    public const int MaxBatch = 50;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IAppSettings _appSettings;
    private readonly object _gate = new();
    private readonly List<(string? Key, AnalyticsEventItem Item)> _pending = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly Timer _timer;
    private Dictionary<string, object>? _personProperties;

    public AnalyticsService(IHttpClientFactory httpClientFactory, IAppSettings appSettings)
    {
        _httpClientFactory = httpClientFactory;
        _appSettings = appSettings;
        _timer = new Timer(_ => _ = FlushAsync(), null, FlushInterval, FlushInterval);
    }

    public static Uri BaseUrl => new(Environment.GetEnvironmentVariable(BaseUrlVariable) is { Length: > 0 } url ? url : DefaultBaseUrl);

    public int PendingCount { get { lock (_gate) return _pending.Count; } }

    /// <summary>
    /// An event with a coalesce key replaces a still-pending event with the same key, so a burst
    /// (slider drags, repeated toggles) is sent once with its last properties.
    /// </summary>
    public void Track(AnalyticsEventDef evt, Dictionary<string, object> properties = null, string? coalesceKey = null)
    {
        var item = new AnalyticsEventItem
        {
            Event = evt.Name,
            Properties = properties is null ? null : new Dictionary<string, object>(properties),
            Timestamp = DateTimeOffset.UtcNow,
        };
        bool full;
        lock (_gate)
        {
            if (coalesceKey is not null)
                _pending.RemoveAll(p => p.Key == coalesceKey);
            _pending.Add((coalesceKey, item));
            full = _pending.Count >= MaxBatch;
        }
        if (full)
            _ = FlushAsync();
    }

    public void Identify(Dictionary<string, object> properties = null)
    {
        lock (_gate)
            _personProperties = properties is null ? null : new Dictionary<string, object>(properties);
    }

    /// <summary>
    /// Sends what is pending. Returns false when the send failed; the events stay queued.
    /// </summary>
    public async Task<bool> FlushAsync()
    {
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            List<(string? Key, AnalyticsEventItem Item)> batch;
            Dictionary<string, object>? person;
            lock (_gate)
            {
                if (_pending.Count == 0)
                    return true;
                batch = _pending.ToList();
                person = _personProperties;
            }
            var body = new AnalyticsEventBatch
            {
                DistinctId = _appSettings.ApplicationInstanceId,
                PersonProperties = person,
                Events = batch.Select(b => b.Item).ToList(),
            };
            try
            {
                var client = _httpClientFactory.CreateClient("Analytics");
                using var response = await client.PostAsJsonAsync(new Uri(BaseUrl, "analytics"), body).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning("Analytics batch refused: {Status}", (int)response.StatusCode);
                    return false;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                Log.Debug(ex, "Analytics batch not sent");
                return false;
            }
            lock (_gate)
            {
                _pending.RemoveAll(p => batch.Any(b => ReferenceEquals(b.Item, p.Item)));
                // Identify is sent once; later batches carry it only if it is set again.
                if (ReferenceEquals(_personProperties, person))
                    _personProperties = null;
            }
            return true;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async Task ShutdownAsync()
    {
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
        await FlushAsync().ConfigureAwait(false);
    }

    public void Dispose() => _timer.Dispose();
}
