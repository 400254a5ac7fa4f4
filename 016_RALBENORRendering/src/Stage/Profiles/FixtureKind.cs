namespace RALBENOR.Rendering.Stage.Profiles;

/// <summary>
/// Coarse classification of a moving/static fixture.
/// </summary>
public enum FixtureKind
{
    /// <summary>
    /// Placeholder marks a fixture with no specific model.
    /// </summary>
    Spot,
    Wash,
    Par,
    Bar,
    Placeholder,

    /// <summary>Beam-effect head.</summary>
    Beam,

    /// <summary>Cylindrical tube fixture.</summary>
    Tube,

    /// <summary>Linear LED strip.</summary>
    Strip,

    /// <summary>Theatre lantern — Fresnel.</summary>
    Fresnel,

    /// <summary>Theatre lantern — floodlight.</summary>
    Flood,

    /// <summary>Theatre lantern — profile.</summary>
    Profile,

    /// <summary>Haze/smoke machine.</summary>
    Hazer,

    /// <summary>Blinder.</summary>
    Blinder,
    AreaBar,
    BarLed,
    Batten,
    BladeBar,
    CmhSpin,
    Cyc,
    Disco,
    Lantern,
    LaserFx,
    LedBar,
    LedMhSpin,
    LedStrip,
    Matrix,
    MatrixBlinder,
    MiniMhDoublet,
    MovingHead,
    ScrollerBar,
    Striplite,
    Strobe,
    TubeLed,
    Unknown,
}
