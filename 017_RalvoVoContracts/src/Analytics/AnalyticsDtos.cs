/*
 * Plain data contracts for analytics responses, serialized with System.Text.Json. Each property's
 * JSON key is fixed by its JsonPropertyName attribute, so renaming a C# property leaves the wire
 * format unchanged, while editing an attribute string changes it. Properties marked required must
 * be set in object initializers, and System.Text.Json rejects JSON that omits them when
 * deserializing. The classes hold no logic, so every count, share and percentage is computed by
 * whatever code fills them. Numeric fields left unset serialize as 0.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalvoVo.Contracts.Analytics;

/// <summary>
/// ActiveUsers and TotalEvents each pair with a *_previous value so a client can show change
/// between periods; TopFeatureUsers has no such twin.
/// </summary>
public sealed class AnalyticsOverviewDto
{
    [JsonPropertyName("active_users")]
    public int ActiveUsers { get; set; }

    [JsonPropertyName("active_users_previous")]
    public int ActiveUsersPrevious { get; set; }

    [JsonPropertyName("total_events")]
    public int TotalEvents { get; set; }

    [JsonPropertyName("total_events_previous")]
    public int TotalEventsPrevious { get; set; }

    /// <summary>
    /// Left null when unset, and written as JSON null rather than omitted under default serializer
    /// options.
    /// </summary>
    [JsonPropertyName("top_feature")]
    public string? TopFeature { get; set; }

    [JsonPropertyName("top_feature_users")]
    public int TopFeatureUsers { get; set; }

    /// <summary>
    /// Starts as an empty dictionary, so it serializes as {} rather than null when nothing is
    /// added. Its keys become JSON property names.
    /// </summary>
    [JsonPropertyName("platform_split")]
    public Dictionary<string, int> PlatformSplit { get; set; } = new();
}

public sealed class AnalyticsTrendsDto
{
    // One bucket per day in [start, end].
    [JsonPropertyName("days")]
    public required List<DayCount> Days { get; set; }
}

public sealed class AnalyticsFeaturesDto
{
    [JsonPropertyName("features")]
    public required List<FeatureCount> Features { get; set; }
}

/// <summary>
/// Users defaults to 0, and both conversion values are doubles with no range enforced here; their
/// scale is set by the code that computes them.
/// </summary>
public sealed class FunnelStageResult
{
    // Optional display name for the stage; when unset the stage is
    // identified by its `events` array.
    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("events")]
    public required List<string> Events { get; set; }

    [JsonPropertyName("users")]
    public int Users { get; set; }

    [JsonPropertyName("conv_from_prev")]
    public double ConvFromPrev { get; set; }

    [JsonPropertyName("conv_from_first")]
    public double ConvFromFirst { get; set; }
}

public sealed class PropertyBreakdownDto
{
    [JsonPropertyName("event")]
    public required string Event { get; set; }

    [JsonPropertyName("property")]
    public required string Property { get; set; }

    [JsonPropertyName("values")]
    public required List<PropertyValueRow> Values { get; set; }
}

/// <summary>
/// Weeks is a plain int and is not checked against the length of any cohort's lists.
/// </summary>
public sealed class RetentionDto
{
    [JsonPropertyName("cohorts")]
    public required List<RetentionCohort> Cohorts { get; set; }

    [JsonPropertyName("weeks")]
    public int Weeks { get; set; }
}

public sealed class RetentionCohort
{
    [JsonPropertyName("cohort_start")]
    public required string CohortStart { get; set; }

    [JsonPropertyName("cohort_size")]
    public int CohortSize { get; set; }

    /// <summary>
    /// Nullable elements let an entry be sent as JSON null, which is distinct from a retained count
    /// of 0. RetainedPct uses the same pattern.
    /// </summary>
    [JsonPropertyName("retained")]
    public required List<int?> Retained { get; set; }

    [JsonPropertyName("retained_pct")]
    public required List<double?> RetainedPct { get; set; }
}

// Deep-dive rollups for a single grouped Section (e.g. "Exports"). The
// *_previous fields carry the prior period's values for period-over-period
// deltas alongside the headline numbers.
public sealed class SectionDetailDto
{
    /// <summary>
    /// Only Section and the collections are required; the numeric rollups default to 0, so a
    /// section with no activity can be sent with its name and empty lists.
    /// </summary>
    [JsonPropertyName("section")]
    public required string Section { get; set; }

    [JsonPropertyName("events_total")]
    public int EventsTotal { get; set; }

    [JsonPropertyName("events_previous")]
    public int EventsPrevious { get; set; }

    [JsonPropertyName("users_total")]
    public int UsersTotal { get; set; }

    [JsonPropertyName("users_previous")]
    public int UsersPrevious { get; set; }

    [JsonPropertyName("share_of_all_events")]
    public double ShareOfAllEvents { get; set; }

    [JsonPropertyName("share_of_active_users")]
    public double ShareOfActiveUsers { get; set; }

    [JsonPropertyName("top_event_share")]
    public double TopEventShare { get; set; }

    [JsonPropertyName("top_event_share_previous")]
    public double TopEventSharePrevious { get; set; }

    [JsonPropertyName("daily_by_event")]
    public required List<DailyEventBucket> DailyByEvent { get; set; }

    [JsonPropertyName("event_leaderboard")]
    public required List<EventLeaderboardRow> EventLeaderboard { get; set; }

    /// <summary>
    /// Unlike the overview DTO, PlatformSplit here is required and has no initializer, so callers
    /// must supply the dictionary explicitly.
    /// </summary>
    [JsonPropertyName("platform_split")]
    public required Dictionary<string, int> PlatformSplit { get; set; }

    [JsonPropertyName("top_users")]
    public required List<SectionPowerUser> TopUsers { get; set; }

    [JsonPropertyName("adoption_by_day")]
    public required List<DayPercent> AdoptionByDay { get; set; }
}

// One bucket per day inside a section's range — counts is keyed by event name.
public sealed class DailyEventBucket
{
    /// <summary>
    /// Dates are plain strings, and their format is whatever the producer writes.
    /// </summary>
    [JsonPropertyName("date")]
    public required string Date { get; set; }

    [JsonPropertyName("counts")]
    public required Dictionary<string, int> Counts { get; set; }
}

public sealed class DayPercent
{
    [JsonPropertyName("date")]
    public required string Date { get; set; }

    [JsonPropertyName("percent")]
    public double Percent { get; set; }
}

// Section comparison response — one row per section plus per-day counts
// keyed by section.
public sealed class SectionSummariesDto
{
    /// <summary>
    /// Both lists are required, but an empty list satisfies that requirement.
    /// </summary>
    [JsonPropertyName("sections")]
    public required List<SectionSummary> Sections { get; set; }

    [JsonPropertyName("daily_by_section")]
    public required List<DailySectionBucket> DailyBySection { get; set; }
}

public sealed class SectionSummary
{
    [JsonPropertyName("section")]
    public required string Section { get; set; }

    [JsonPropertyName("events")]
    public int Events { get; set; }

    [JsonPropertyName("users")]
    public int Users { get; set; }

    // Highest-volume event in this section over the window.
    [JsonPropertyName("top_event")]
    public string? TopEvent { get; set; }

    [JsonPropertyName("top_event_count")]
    public int TopEventCount { get; set; }

    // Per-day event counts across the active window.
    [JsonPropertyName("sparkline")]
    public required List<int> Sparkline { get; set; }
}

public sealed class DailySectionBucket
{
    [JsonPropertyName("date")]
    public required string Date { get; set; }

    [JsonPropertyName("counts")]
    public required Dictionary<string, int> Counts { get; set; }
}

/// <summary>
/// MedianSeconds and P90Seconds are ints, so any fractional seconds must be rounded before
/// assignment. LatestVersion is nullable and LatestVersionReachPct defaults to 0, so a response
/// without version data still serializes.
/// </summary>
public sealed class SessionStatsDto
{
    [JsonPropertyName("sessions")]
    public int Sessions { get; set; }

    [JsonPropertyName("median_seconds")]
    public int MedianSeconds { get; set; }

    [JsonPropertyName("p90_seconds")]
    public int P90Seconds { get; set; }

    [JsonPropertyName("buckets")]
    public required List<SessionBucket> Buckets { get; set; }

    [JsonPropertyName("version_split")]
    public required Dictionary<string, int> VersionSplit { get; set; }

    [JsonPropertyName("latest_version_reach_pct")]
    public double LatestVersionReachPct { get; set; }

    [JsonPropertyName("latest_version")]
    public string? LatestVersion { get; set; }
}

public sealed class SessionBucket
{
    [JsonPropertyName("label")]
    public required string Label { get; set; }

    /// <summary>
    /// MinSeconds defaults to 0. An open-ended bucket carries null in max_seconds, so consumers
    /// must handle a missing upper bound.
    /// </summary>
    [JsonPropertyName("min_seconds")]
    public int MinSeconds { get; set; }

    // nullable for the open-ended final bucket
    [JsonPropertyName("max_seconds")]
    public int? MaxSeconds { get; set; }

    [JsonPropertyName("count")]
    public int Count { get; set; }
}
