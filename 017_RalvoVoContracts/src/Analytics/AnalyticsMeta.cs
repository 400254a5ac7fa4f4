namespace RalvoVo.Contracts.Analytics;

/// <summary>A catalog property definition — renders as a column header.</summary>
// `Spotlight` marks the "hero" property used for per-value breakdowns.
// `ValueLabels` maps enum-ish raw values to friendly display labels.
public sealed record AnalyticsPropertyDef(
    string Key,
    bool Spotlight = false,
    IReadOnlyDictionary<string, string>? ValueLabels = null);

/// <summary>A catalog event definition — renders as a <c>&lt;details&gt;</c> row, expandable to reveal its properties.</summary>
public sealed record AnalyticsEventDef(
    string Name,
    AnalyticsSection Section,
    string Label,
    string Description,
    IReadOnlyList<AnalyticsPropertyDef> Properties);
