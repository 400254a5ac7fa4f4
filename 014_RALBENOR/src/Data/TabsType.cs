namespace RALBENOR.Data;

/// <summary>
/// The pages of the main window, in the order of its tabs (the window casts the selected tab's
/// index to this enum): the fixtures page at 2 and the LED mapping page at 4, as the window's
/// focus hooks and the view model's select-all and Escape read them.
/// </summary>
public enum TabsType
{
    Faders,
    Programs,
    Fixtures,
    // The fixtures page hosts both the universe and the channel view.
    FixturesView = Fixtures,
    FxLooks,
    LedMapping,
}
