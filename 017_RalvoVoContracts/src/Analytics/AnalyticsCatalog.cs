using System.Reflection;
using RalvoVo.Contracts.Analytics;

namespace RalvoVo.Contracts.Analytics;

/// <summary>The analytics event taxonomy. This is the single source of truth for the public analytics site's "catalog": the defined events, the reporting sections they belong to, and their installation properties.</summary>
public static class AnalyticsCatalog
{
    /// <summary>Maps an event name back to its reporting section. Names not in the catalog (misspellings, or events added in a newer app build than this site) fall back to <see cref="AnalyticsSection.Lifecycle"/>.</summary>
    public static AnalyticsSection SectionFor(string eventName) =>
        ByName.TryGetValue(eventName, out var e) ? e.Section : AnalyticsSection.Lifecycle;

    /// <summary>The stable public <c>{id}</c> of a reporting section — the <c>analytics/{id}/</c> path segment. Never spelled literally at a call site; the enum is the identity, the id is only used to build the path.</summary>
    public static string IdFor(AnalyticsSection section) =>
        Sections.First(m => m.Section == section).Id;

    /// <summary>Every event defined in the catalog, reflected from <see cref="AnalyticsEvents"/> and ordered by name for stable presentation.</summary>
    public static IReadOnlyList<AnalyticsEventDef> All { get; } =
        typeof(AnalyticsEvents)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.FieldType == typeof(AnalyticsEventDef))
            .Select(f => (AnalyticsEventDef)f.GetValue(null)!)
            .OrderBy(e => e.Name, StringComparer.Ordinal)
            .ToList();

    /// <summary>A case-sensitive lookup from event name to its catalog definition.</summary>
    public static IReadOnlyDictionary<string, AnalyticsEventDef> ByName { get; } =
        All.ToDictionary(e => e.Name, StringComparer.Ordinal);

    /// <summary>The reporting sections in display order, grouping the events and carrying each one's stable id, label, icon and blurb — the single source of truth for section navigation, hub tiles, and per-section analytics sites.</summary>
    public static IReadOnlyList<AnalyticsSectionMeta> Sections { get; } =
    [
        new(AnalyticsSection.Shows,        "shows",         "Shows",               "🎬",  "Open + save activity"),
        new(AnalyticsSection.Programs,     "programs",      "Programs & Banks",    "🎛\uFE0F", "Program switching and lifecycle"),
        new(AnalyticsSection.Scenes,       "scenes",        "Scenes",              "🎨",  "Scene apply, edit and delete"),
        new(AnalyticsSection.LedMapping,   "led-mapping",   "LED Mapping",         "💡",  "Canvas, arrangement and pixel preview"),
        new(AnalyticsSection.Fixtures,     "fixtures",      "Fixtures & Patching", "🔌",  "Patch flow and fixture library"),
        new(AnalyticsSection.AttributeMgr, "attribute-mgr", "Attribute Mgr",       "🧮",  "Attribute Manager and Automation"),
        new(AnalyticsSection.Io,           "io",            "I/O & Devices",       "🔊",  "Output devices, MIDI input, displays"),
        new(AnalyticsSection.Master,       "master",        "Master Controls",     "🎚\uFE0F", "Master speed and BPM tap"),
        new(AnalyticsSection.Preferences,  "preferences",   "Preferences",         "⚙\uFE0F",  "Preferences navigation"),
        new(AnalyticsSection.Lifecycle,    "lifecycle",     "Lifecycle",           "🔄",  "App start/exit and navigation"),
    ];

    /// <summary>Stable ids of the user-facing reporting sections — every section except <see cref="AnalyticsSection.Lifecycle"/>, which is visible only as the optional "Other events" breakdown on the overview, never as a section or analytics site of its own.</summary>
    public static IReadOnlyList<string> UserFacingSectionIds { get; } =
        Sections.Where(m => m.Section != AnalyticsSection.Lifecycle).Select(m => m.Id).ToList();
}
