namespace RalvoVo.Contracts.Analytics;

/// <summary>A catalog property definition — renders as a column header.</summary>
// `EnumKeysOnly` marks a property whose values are a closed set of keys (per-value breakdowns).
// `Map` maps those raw keys to friendly display labels.
public sealed record AnalyticsPropertyDef(
    string Key,
    bool EnumKeysOnly = false,
    IReadOnlyDictionary<string, string>? Map = null);

/// <summary>A catalog event definition — renders as a <c>&lt;details&gt;</c> row, expandable to reveal its properties.</summary>
public sealed record AnalyticsEventDef(
    string Name,
    AnalyticsSection Section,
    string Display,
    string Description,
    IReadOnlyList<AnalyticsPropertyDef> Properties);
