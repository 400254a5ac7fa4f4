namespace RALBENOR.Data;

/// <summary>
/// The pages of the main window.
/// </summary>
public enum TabsType
{
    Faders,
    Fixtures,
    FixturesView,
    Programs,
    FxLooks,
    LedMapping,
}
