using System.Text.Json.Serialization;

namespace RalvoVo.Contracts.Analytics;

/// <summary>Batch request to the tracking API.</summary>
public sealed class AnalyticsEventBatch
{
    /// <summary>Anonymous per-install identifier.</summary>
    [JsonPropertyName("distinct_id")]
    public required string DistinctId { get; set; }

    /// <summary>Optional person-level properties (sent on first event).</summary>
    [JsonPropertyName("person_properties")]
    public Dictionary<string, object>? PersonProperties { get; set; }

    /// <summary>Events to ingest.</summary>
    [JsonPropertyName("events")]
    public required List<AnalyticsEventItem> Events { get; set; }
}

/// <summary>A single analytics event.</summary>
public sealed class AnalyticsEventItem
{
    /// <summary>Event name (e.g., PageView, ButtonClick, FeatureUsed).</summary>
    [JsonPropertyName("event")]
    public required string Event { get; set; }

    /// <summary>Event properties (locale, osPlatform, appVersion, etc.).</summary>
    [JsonPropertyName("properties")]
    public Dictionary<string, object>? Properties { get; set; }

    /// <summary>Client-side timestamp.</summary>
    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; }
}
