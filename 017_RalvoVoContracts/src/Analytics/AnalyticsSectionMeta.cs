/*
 * Immutable record giving a section its id, title, icon and description.
 */
namespace RalvoVo.Contracts.Analytics;

public sealed record AnalyticsSectionMeta(
    AnalyticsSection Section,
    string Id,
    string Title,
    string Icon,
    string Description);
