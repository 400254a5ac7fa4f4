using System;
using RALBENOR.Data.Fixtures.Gdtf;

namespace RALBENOR.Rendering.Stage.Profiles;

/// <summary>
/// A fixture's beam, resolved: how it looks and how bright it is when rigged.
/// <br />
/// Brightness comes from the GDTF <c>LuminousFlux</c> when the library gives
/// one. Otherwise it falls back to the fixture kind's own floor.
/// </summary>
public readonly partial record struct BeamOptics(
    BeamCharacter Character,
    float Output,
    float FieldAngleScale,
    float FixedFullAngleDegrees,
    bool GlowOnly = false)
{
    public BeamCharacter Character { get; init; } = Character;

    /// <summary>Brightness: about 1 for a spot, down to about 0.3 for a par.</summary>
    public float Output { get; init; } = Output;

    /// <summary>
    /// How far the field angle is stretched past the beam angle. This is what the
    /// three character floors encode. A library that gives both angles replaces it
    /// with the measured ratio.
    /// </summary>
    public float FieldAngleScale { get; init; } = FieldAngleScale;

    /// <summary>
    /// The full beam angle in degrees. It is the library's angle when that angle is
    /// in the riggable band, and otherwise the kind's fixed default.
    /// </summary>
    public float FixedFullAngleDegrees { get; init; } = FixedFullAngleDegrees;

    /// <summary>Whether the beam is drawn as a glow only, without rays.</summary>
    public bool GlowOnly { get; init; } = GlowOnly;

    /// <summary>Whether a fixture kind draws no beam rays at all, only a glow.</summary>
    public static bool GlowsOnly(FixtureKind kind) =>
        kind is FixtureKind.AreaBar or FixtureKind.Strip or FixtureKind.ScrollerBar;

    /// <summary>
    /// Builds all of it, plus <see cref="GlowOnly"/>, from a fixture kind and its
    /// library's beam data. A library that doesn't say which kind of beam it makes
    /// leaves that to the kind; everything else the library knows still applies. A
    /// library that doesn't give both angles in the accepted ratio gets the
    /// character's own field/beam ratio.
    /// </summary>
    public static BeamOptics Of(FixtureKind kind, bool hasGoboWheel, GdtfBeamData? library)
    {
        // A library flagged as the GDTF default is treated as no library at all, so its beam type,
        // angles and flux never override the kind's own values.
        if (library is { IsGdtfDefault: true })
            library = null;
        // A gobo fixture whose library calls its beam soft is read by its kind instead.
        GdtfBeamType? type = hasGoboWheel && library?.BeamType is GdtfBeamType.Wash or GdtfBeamType.PC or GdtfBeamType.Fresnel
            ? null
            : library?.BeamType;
        // With no usable beam type, the kind decides the character, so a gobo fixture whose
        // library says Wash, PC or Fresnel ends up with its kind's character.
        var character = type.HasValue
            ? FromGdtfType(type.Value)
            : FixtureKindClassifier.CharacterOf(kind);
        var beamDegrees = library?.BeamAngleDegrees;
        var fieldDegrees = library?.FieldAngleDegrees;
        // Flux is scaled per watt and clamped to 0.3..1, the same range as the
        // floors below; zero, negative or missing flux falls back to the kind's floor.
        var output = library?.LuminousFlux is > 0
            ? Math.Clamp(library.LuminousFlux.Value / CoreIntensityLumensPerWatt, 0.3f, 1f)
            : OutputFloorOf(kind);
        // The measured ratio is used only when the field angle lies strictly between 1.6 and 2.3
        // times a positive beam angle. For example, beam 20 and field 40 give 2, while field 50
        // (ratio 2.5) falls back to the character's floor.
        var fieldAngleScale = beamDegrees is { } beam && beam > 0 && fieldDegrees is { } field && field > 1.6f * beam && field < 2.3f * beam
            ? field / beam
            : FieldAngleScaleFloorOf(character);
        // The beam angle is accepted in the same 0.5..159 band that IsRiggableBeam checks, and
        // GlowOnly always follows the kind, never the library.
        return new BeamOptics(
            character,
            output,
            fieldAngleScale,
            beamDegrees is >= 0.5f and <= 159 ? beamDegrees.Value : FixtureRangeDefaults.FixedBeamDegreesOf(kind),
            GlowsOnly(kind));
    }

    /// <summary>
    /// Applies a scalar beam angle to the resolved beam. Angles outside the band,
    /// and null, keep the current angle.
    /// </summary>
    public BeamOptics Rigged(float? beamDegrees) =>
        beamDegrees is { } degrees && IsRiggableBeam(degrees)
            ? this with { FixedFullAngleDegrees = degrees }
            : this;

    /// <summary>The band a scalar beam angle is accepted in.</summary>
    public static bool IsRiggableBeam(float degrees) => degrees is >= 0.5f and <= 159;

    /// <summary>
    /// Any beam type other than Spot, Wash, Fresnel or PC reads as Hard.
    /// </summary>
    private static BeamCharacter FromGdtfType(GdtfBeamType type) => type switch
    {
        GdtfBeamType.Spot => BeamCharacter.Cone,
        GdtfBeamType.Wash or GdtfBeamType.Fresnel or GdtfBeamType.PC
            => BeamCharacter.Soft,
        _ => BeamCharacter.Hard
    };

    /// <summary>The brightness a fixture kind defaults to when its library gives none.</summary>
    private static float OutputFloorOf(FixtureKind kind) => kind switch
    {
        FixtureKind.Wash => 0.42f,
        FixtureKind.Par or FixtureKind.Cyc => 0.3f,
        FixtureKind.Blinder => 0.8f,
        FixtureKind.Batten => 0.42f,
        FixtureKind.Fresnel => 0.42f,
        FixtureKind.Flood => 0.42f,
        FixtureKind.Striplite => 0.42f,
        FixtureKind.Beam => 1f,
        FixtureKind.AreaBar => 0.3f,
        FixtureKind.Strip => 0.45f,
        _ => 1f
    };

    /// <summary>
    /// Cone falls to the default arm, so it gets 2, between Hard at 1 and Soft at 3.
    /// </summary>
    private static float FieldAngleScaleFloorOf(BeamCharacter character) => character switch
    {
        BeamCharacter.Soft => 3f,
        BeamCharacter.Hard => 1f,
        _ => 2f
    };
}
