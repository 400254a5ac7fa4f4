/*
 * Maps scene names to factory delegates, and each call to a factory builds a new scene instance.
 * The table and a sorted name list are built once when the class is first used, and both are
 * immutable afterwards. Create throws on a null or unregistered name, while TryCreate returns null
 * for either case.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Rendering.Core;

namespace RALBENOR.Rendering.Scenes;

public static class RhiSceneRegistry
{
    /// <summary>
    /// Lookups ignore case, so "plasma" and "PLASMA" both resolve. Two keys that differ only by
    /// case would make the building dictionary throw when this class is first used.
    /// </summary>
    // Keyed by the SceneTypeEnum member names, which is what the content source factory looks up.
    private static readonly ImmutableDictionary<string, Func<IRhiScene>> _factories =
        new Dictionary<string, Func<IRhiScene>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Auroras"] = () => new AurorasRhiScene(),
            ["Circles"] = () => new CirclesRhiScene(),
            ["ColorfulTris"] = () => new ColorfulTrisRhiScene(),
            ["ColorGrid"] = () => new ColorGridRhiScene(),
            ["ColorfulVoronoi"] = () => new ColorfulVoronoiRhiScene(),
            ["EnergyRipples"] = () => new EnergyRipplesRhiScene(),
            ["Fireworks"] = () => new FireworksRhiScene(),
            ["Kaleidoscope"] = () => new KaleidoscopeRhiScene(),
            ["Lines"] = () => new LinesRhiScene(),
            ["NoiseElectric"] = () => new NoiseElectricRhiScene(),
            ["NoiseLava"] = () => new NoiseLavaRhiScene(),
            ["ParticlesParty"] = () => new ParticlesPartyRhiScene(),
            ["Plasma"] = () => new PlasmaRhiScene(),
            ["RadialParticles"] = () => new RadialParticlesRhiScene(),
            ["RainbowLinear"] = () => new RainbowLinearRhiScene(),
            ["RotatingGrid"] = () => new RotatingGridRhiScene(),
            ["RotatingSpokes"] = () => new RotatingSpokesRhiScene(),
            ["Shockwave"] = () => new ShockwaveRhiScene(),
            ["SineWave"] = () => new SineWaveRhiScene(),
            ["Squares"] = () => new SquaresRhiScene(),
            ["StarfieldWarp"] = () => new StarfieldWarpRhiScene(),
            ["TunnelDisco"] = () => new TunnelDiscoRhiScene(),
            ["Voronoi"] = () => new VoronoiRhiScene(),
        }.ToImmutableDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sorted once with the same case-insensitive comparer, so the list order stays stable and
    /// matches how lookups compare names.
    /// </summary>
    private static readonly IReadOnlyList<string> _availableNames =
        _factories.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToImmutableArray();

    public static IReadOnlyList<string> AvailableNames => _availableNames;
    public static bool Contains(string name) => _factories.ContainsKey(name);

    public static IRhiScene Create(string name)
    {
        // A null name is rejected here, before it ever reaches the dictionary.
        if (name is null) throw new ArgumentNullException(nameof(name));
        // The error message lists every registered name, which helps find a misspelled key.
        if (!_factories.TryGetValue(name, out var factory))
            throw new KeyNotFoundException(
                $"RhiScene '{name}' is not registered. Available: {string.Join(", ", AvailableNames)}.");
        // Runs the factory, so every call returns a separate, uninitialized scene.
        return factory();
    }

    /// <summary>
    /// Gives null for a null or unknown name instead of throwing.
    /// </summary>
    public static IRhiScene? TryCreate(string name)
        => name is not null && _factories.TryGetValue(name, out var factory)
            ? factory() : null;
}
