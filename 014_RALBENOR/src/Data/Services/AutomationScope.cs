namespace RALBENOR.Data.Services;

/// <summary>
/// Tells the all-bindings list which scope of bindings it is listing.
/// </summary>
public enum AutomationScope
{
    /// <summary>
    /// Broadest scope first; Fader is the narrowest.
    /// </summary>
    Global,
    Show,
    Program,
    Fader,
    System,
    Bank,
    Channel,
    Fixture,
    RealTimeControlSurface,
}
