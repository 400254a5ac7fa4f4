namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Families sit in blocks of ten, with the fine channels at the coarse value plus 100 (Dimmer 1 →
/// DimmerFine 101, Red 20 → RedFine 120).
/// </summary>
public enum ChannelType
{
    Unknown = 0,
    Dimmer = 1,
    Shutter = 2,

    Pan = 10,
    Tilt = 11,
    PositionSpeed = 12,

    Red = 20,
    Green = 21,
    Blue = 22,
    White = 23,
    Amber = 24,
    Uv = 25,
    Lime = 26,
    Mint = 27,
    WarmWhite = 28,
    RgbGeneric = 29,

    Cyan = 30,
    Magenta = 31,
    Yellow = 32,
    CmyGeneric = 39,

    Cto = 40,
    Ctb = 41,
    ColorWheel = 42,
    Ctc = 43,
    Ctp = 44,
    Tint = 45,

    Gobo = 50,
    GoboRotation = 51,
    Prism = 52,
    PrismRotation = 53,
    Effect = 54,
    AnimationWheel = 55,
    AnimationWheelRotation = 56,

    Focus = 60,
    Zoom = 61,
    Iris = 62,
    Frost = 63,
    Blade = 64,
    BladeRotation = 65,

    BeamGeneric = 69,
    Control = 70,
    SpeedTime = 71,
    Macro = 72,

    DimmerFine = 101,
    ShutterFine = 102,

    PanFine = 110,
    TiltFine = 111,

    RedFine = 120,
    GreenFine = 121,
    BlueFine = 122,
    WhiteFine = 123,
    AmberFine = 124,
    UvFine = 125,
    LimeFine = 126,
    MintFine = 127,
    WarmWhiteFine = 128,

    /// <summary>
    /// CMY fine values stop following the plus-100 rule: Cyan 30 maps to 133, because 130 is
    /// already taken by VirtualDimmer.
    /// </summary>
    CyanFine = 133,
    MagentaFine = 134,
    YellowFine = 135,

    VirtualDimmer = 130
}
