/*
 * Ten analytics sections, each pinned to an explicit integer value.
 */
namespace RalvoVo.Contracts.Analytics;

public enum AnalyticsSection
{
    Shows = 0,
    Programs = 1,
    Scenes = 2,
    LedMapping = 3,
    Fixtures = 4,
    AttributeMgr = 5,
    Io = 6,
    Master = 7,
    Preferences = 8,
    Lifecycle = 9,
}
