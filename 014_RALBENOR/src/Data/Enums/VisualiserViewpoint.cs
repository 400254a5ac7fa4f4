namespace RALBENOR.Data.Enums;

/// <summary>
/// The camera of the 3-D visualiser. Later spellings of the same views are aliases.
/// </summary>
public enum VisualiserViewpoint
{
    Orbit,
    Top,
    Front,
    Side,
    Underside,
    FirstPerson,
    Custom,
    Perspective = Orbit,
    TopView = Top,
    Plan = Top,
    FrontView = Front,
    SideView = Side,
    SideOn = Side,
    Right = Side,
}
