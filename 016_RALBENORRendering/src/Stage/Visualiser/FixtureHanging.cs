using System.Numerics;

using RALBENOR.Rendering.Stage.Profiles;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// How a fixture hangs: its truss mount, its mount point, its top height, whether it has a bracket,
/// whether it turns in quarter turns, and how far it projects by default.
/// </summary>
public readonly record struct FixtureHanging(TrussMountKind Mount, Vector3 MountPoint, float Top, bool HasBracket = false, bool TurnsInQuarterTurns = false, float? DefaultLength = null)
{
    /// <summary>
    /// Resolve from the fixture's model and its kind.
    /// </summary>
    public static FixtureHanging For(FixtureModel model, FixtureKind kind, int leds = 0)
        => For(RigModels.Of(model), kind, leds);

    /// <summary>
    /// Moving heads hang vertically and turn in quarter turns; all other kinds hang horizontally.
    /// Without a modelled mount point, the hung model's top height straight above the origin is
    /// used.
    /// </summary>
    public static FixtureHanging For(RigModels models, FixtureKind kind, int leds = 0)
        => new(FixtureKindClassifier.IsMovingHead(kind) ? TrussMountKind.Vertical : TrussMountKind.Horizontal, models.Hung.MountPoint ?? new Vector3(0f, models.Hung.TopHeight, 0f), models.Standing.TopHeight, FixtureKindClassifier.HasBracket(kind), FixtureKindClassifier.IsMovingHead(kind), FixtureKindClassifier.DefaultLengthOf(kind, leds));

    /// <summary>
    /// How far this fixture projects from the point where it hangs: nothing if it has no
    /// <see cref="DefaultLength"/>; otherwise its own length from <paramref name="spot"/> if that is a
    /// usable one, else <see cref="DefaultLength"/>.
    /// </summary>
    public float? LengthAt(FixtureSpot? spot)
    {
        if (DefaultLength is not float fallback)
            return null;
        float? metres = spot?.LengthMetres;
        // Only a positive, finite measured length wins. Zero, negative, NaN or infinity fall back
        // to the default, so a spot with 0 metres gets the default length.
        return metres is float given && given > 0f && float.IsFinite(given) ? given : fallback;
    }
}
