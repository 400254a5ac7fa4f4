/*
 * Lists the LED mapping scene kinds, each with a Description attribute holding its display text.
 * That text does not always match the member name. Values are implicit, numbered from 0 in order,
 * so inserting a member mid-list shifts the number of every member after it.
 */
using System.ComponentModel;

namespace RALBENOR.Data.Models.LedMapping;

public enum SceneTypeEnum
{
    [Description("Colorful Voronoi Cells")]
    ColorfulVoronoi,

    /// <summary>
    /// The member name and the description differ here: Lines is shown as "Moving Colorful Tiles".
    /// </summary>
    [Description("Moving Colorful Tiles")]
    Lines,

    /// <summary>
    /// The member spells "Travelling", while its description spells "Traveling". Renaming the
    /// member would change its name string.
    /// </summary>
    [Description("Traveling Through Space")]
    TravellingTheSpace,

    [Description("Rainbow Linear")]
    RainbowLinear,

    [Description("Tunnel Circles")]
    Circles,

    [Description("Energy Ripples")]
    EnergyRipples,

    [Description("Sine Wave")]
    SineWave,

    [Description("Color Grid")]
    ColorGrid,

    [Description("Neon Orbit Balls")]
    BallsNeon,

    [Description("Rotating Spokes")]
    RotatingSpokes,

    [Description("Rotating Color Grid")]
    RotatingGrid,

    [Description("Plasma")]
    Plasma,

    [Description("Checkerboard")]
    Checkerboard,

    [Description("Electric Noise")]
    NoiseElectric,

    [Description("Auroras")]
    Auroras,

    [Description("Fireworks")]
    Fireworks,

    [Description("Kaleidoscope Wheel")]
    Kaleidoscope,

    [Description("Squares")]
    Squares,

    [Description("Radial Particles")]
    RadialParticles,

    [Description("Particles Party")]
    ParticlesParty,

    [Description("Tunnel Disco")]
    TunnelDisco,

    /// <summary>
    /// Shown simply as "Lava", without the Noise prefix the member name carries.
    /// </summary>
    [Description("Lava")]
    NoiseLava,

    [Description("Voronoi")]
    Voronoi,

    [Description("Colorful Tris")]
    ColorfulTris,

    [Description("Starfield Warp")]
    StarfieldWarp,

    [Description("Shockwave")]
    Shockwave,

    /// <summary>
    /// The last member, with implicit value 26 (ColorfulVoronoi is 0).
    /// </summary>
    [Description("Video Scene")]
    VideoScene,
}
