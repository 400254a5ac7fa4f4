/*
 * Maps scene names to SceneTypeEnum case-insensitively. A frozen table holds every enum member
 * name plus spaced display names, and names not in the table get one more try through
 * Enum.TryParse. Blank names resolve to null, and ResolveOrDefault substitutes ColorfulVoronoi or
 * a supplied fallback.
 */
using RALBENOR.Data.Models.LedMapping;
using System.Collections.Frozen;

namespace RALBENOR.Data.Utils;

/// <summary>
/// Resolves scene names to <see cref="SceneTypeEnum"/> values.
/// </summary>
public static class SceneTypeResolver
{
    private static readonly FrozenDictionary<string, SceneTypeEnum> KnownScenes;

    static SceneTypeResolver()
    {
        var dict = new Dictionary<string, SceneTypeEnum>(StringComparer.OrdinalIgnoreCase);

        // Seeding with the member names first means both "sinewave" and "Sine Wave" resolve to
        // SineWave.
        foreach (var value in Enum.GetValues<SceneTypeEnum>())
            dict[value.ToString()] = value;

        dict["Colorful Voronoi"] = SceneTypeEnum.ColorfulVoronoi;
        dict["Travelling The Space"] = SceneTypeEnum.TravellingTheSpace;
        dict["Rainbow Linear"] = SceneTypeEnum.RainbowLinear;
        dict["Energy Ripples"] = SceneTypeEnum.EnergyRipples;
        dict["Sine Wave"] = SceneTypeEnum.SineWave;
        dict["Color Grid"] = SceneTypeEnum.ColorGrid;
        dict["Balls Neon"] = SceneTypeEnum.BallsNeon;
        dict["Rotating Spokes"] = SceneTypeEnum.RotatingSpokes;
        dict["Rotating Grid"] = SceneTypeEnum.RotatingGrid;
        dict["Noise Electric"] = SceneTypeEnum.NoiseElectric;
        dict["Radial Particles"] = SceneTypeEnum.RadialParticles;
        dict["Particles Party"] = SceneTypeEnum.ParticlesParty;
        dict["Tunnel Disco"] = SceneTypeEnum.TunnelDisco;
        dict["Noise Lava"] = SceneTypeEnum.NoiseLava;
        dict["Colorful Tris"] = SceneTypeEnum.ColorfulTris;
        dict["Starfield Warp"] = SceneTypeEnum.StarfieldWarp;
        dict["Video Scene"] = SceneTypeEnum.VideoScene;

        // The comparer is passed again because ToFrozenDictionary builds a new lookup and would
        // otherwise use the default, case-sensitive comparer.
        KnownScenes = dict.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }

    public static SceneTypeEnum? Resolve(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        if (KnownScenes.TryGetValue(name, out var scene))
            return scene;

        // Catches inputs the table lacks, such as numeric strings, which Enum.TryParse accepts
        // even when no member has that value.
        return Enum.TryParse<SceneTypeEnum>(name, ignoreCase: true, out var parsed) ? parsed : null;
    }

    public static SceneTypeEnum ResolveOrDefault(string name,
        SceneTypeEnum defaultValue = SceneTypeEnum.ColorfulVoronoi) =>
        Resolve(name) ?? defaultValue;
}
