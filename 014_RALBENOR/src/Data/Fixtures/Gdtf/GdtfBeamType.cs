namespace RALBENOR.Data.Fixtures.Gdtf;

/// <summary>
/// Values are explicit, so a stored beam type keeps its meaning after members are reordered.
/// </summary>
public enum GdtfBeamType
{
    /// <summary>Mixing wash (diffuses light evenly).</summary>
    Wash = 0,

    /// <summary>Focused spot beam.</summary>
    Spot = 1,

    /// <summary>No beam (LED strip / pixel fixture with no discrete beam element).</summary>
    None = 2,

    /// <summary>Rectangular LED strip / CYC lamp.</summary>
    Rectangle = 3,

    /// <summary>PC lamp (elliptical, similar to Wash but more directional).</summary>
    PC = 4,

    /// <summary>Fresnel lens lamp.</summary>
    Fresnel = 5,

    /// <summary>Laser / LED scan line (elongated, monochromatic glow).</summary>
    Glow = 6
}
