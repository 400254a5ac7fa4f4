namespace RALBENOR.Models.Enums;

/// <summary>
/// Different tabs of the LED Mapping management.
/// </summary>
public enum LedMappingManagementTabs
{
    /// <summary>
    /// For selecting different scenes to use in the mapping
    /// </summary>
    SceneManagement,
    /// <summary>
    /// For managing all the points included in the fixture's leds
    /// </summary>
    PointManagement
}
