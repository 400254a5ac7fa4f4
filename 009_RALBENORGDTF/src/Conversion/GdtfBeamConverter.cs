/*
 * Builds a fixture type's beam summary from its GDTF geometry tree. Convert starts at the geometry
 * named by the first DMX mode, or else the first geometry. CollectBeams gathers every Beam
 * reachable through children and name references. The first beam supplies type, angles and lamp
 * type, while luminous flux is summed over all beams.
 */
using RALBENOR.Data.Fixtures.Gdtf;
using RALBENOR.GDTF.Models;
using RALBENOR.GDTF.Models.Geometries;

namespace RALBENOR.GDTF.Conversion;

public static class GdtfBeamConverter
{
    public static GdtfBeamData? Convert(FixtureType fixtureType)
    {
        var geometries = fixtureType.Geometries;
        if (geometries.Count == 0) return null;

        var bodyName = fixtureType.DmxModes.Count > 0 ? fixtureType.DmxModes[0].Geometry : null;
        var root = geometries.FirstOrDefault(g => g.Name == bodyName) ?? geometries[0];

        // Collect all beams from root, following references and children
        var beams = new List<BeamProperties>();
        CollectBeams(root, geometries, beams, new HashSet<Geometry>(ReferenceEqualityComparer.Instance));

        if (beams.Count == 0) return null;

        // Use the first beam as representative; sum flux for multi-beam
        var first = beams[0];
        // Beams without flux are skipped; if none has a value, LuminousFlux stays null rather than
        // 0.
        var fluxValues = beams.Where(b => b.LuminousFlux != null).Select(b => b.LuminousFlux!.Value).ToList();

        return new GdtfBeamData
        {
            BeamType = TypeOf(first.BeamType),
            BeamAngleDegrees = first.BeamAngle,
            FieldAngleDegrees = first.FieldAngle,
            LuminousFlux = fluxValues.Count > 0 ? fluxValues.Sum() : null,
            LampType = first.LampType,
            BeamCount = beams.Count,
        };
    }

    private static void CollectBeams(Geometry geometry, IReadOnlyList<Geometry> topLevel, List<BeamProperties> beams, HashSet<Geometry> path)
    {
        // A geometry already on the current path is skipped, which stops reference cycles.
        // Removing it on exit lets a geometry reached by two branches be collected again.
        if (!path.Add(geometry)) return;

        var beam = geometry.Beam;
        if (beam != null) beams.Add(beam);

        var name = geometry.ReferencedGeometry;
        if (name != null)
        {
            // References resolve by name against top-level geometries only, taking the first
            // match; an unknown name is ignored.
            var referenced = topLevel.FirstOrDefault(g => g.Name == name);
            if (referenced != null) CollectBeams(referenced, topLevel, beams, path);
        }

        foreach (var child in geometry.Children)
            CollectBeams(child, topLevel, beams, path);

        path.Remove(geometry);
    }

    /// <summary>
    /// Matches enum names case-insensitively after trimming, and returns null when no name matches.
    /// </summary>
    private static GdtfBeamType? TypeOf(string beamType) =>
        Enum.GetValues<GdtfBeamType>().Select(t => (GdtfBeamType?)t)
            .FirstOrDefault(t => t.ToString().Equals(beamType?.Trim(), StringComparison.OrdinalIgnoreCase));
}
