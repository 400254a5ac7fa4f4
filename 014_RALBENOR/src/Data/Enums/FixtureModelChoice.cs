namespace RALBENOR.Data.Enums;

/// <summary>
/// The 3-D model drawn for a fixture type; Automatic picks one from the fixture's channels.
/// </summary>
public enum FixtureModelChoice
{
    Automatic,
    None,
    Generic,
    Par,
    Wash,
    Spot,
    Profile,
    Beam,
    Moving,
    Fresnel,
    Flood,
    Panel,
    Bar,
    BarLed,
    Strip,
    TubeLed,
    TubeStanding,
    TubeHanging,
    Astera,
    Strobe,
    Blinder,
    Laser,
    Fan,
    Lantern,
    Hazer,
    Smoke,
    CMH575,
    Iex,
    AutoDetect = Automatic,
    Auto = Automatic,
}
