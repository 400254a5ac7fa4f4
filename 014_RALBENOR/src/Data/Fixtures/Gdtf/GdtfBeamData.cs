using System.Text.Json.Serialization;
namespace RALBENOR.Data.Fixtures.Gdtf;

/// <summary>
/// Beam optics exposed by a patched fixture in a GDTF file, surfaced on the
/// output settings sheet. The sheet only edits a fixture's beam
/// when one of these was captured, so a GDTF file that declares no optics
/// leaves every beam property on its UI default and the generation behaves
/// exactly as it did before the fields existed.
///
/// <see cref="BeamType"/> is what lets every generation adjust a fixture once
/// instead of hand-matching profiles: an ellipsoidal tool's narrow beam is kept
/// from carving circular holes in 2-D and lifted into a man-sized column in
/// 3-D, where a wash or a double-concave beam is rendered as shipped.
/// </summary>
public sealed record GdtfBeamData
{
    /// <summary>
    /// These constants are compared only in IsGdtfDefault. Changing one changes which captures
    /// count as format defaults, not the values the sheet applies.
    /// </summary>
    private const GdtfBeamType DefaultBeamType = GdtfBeamType.Wash;
    private const float DefaultBeamAngleDegrees = 25f;
    private const float DefaultFieldAngleDegrees = 25f;
    private const float DefaultLuminousFluxPerBeam = 10_000f;
    private const string DefaultLampType = "Discharge";

    /// <summary>The fixture's beam quality; drives a new generation's emitter size and shape.</summary>
    public GdtfBeamType? BeamType
    {
        get;
        init;
    }

    /// <summary>
    /// <c>Geometry.Beam.BeamAngle</c>: the angle between half the peak
    /// intensity points, in degrees. Feeds the <e>Beam Angle</e> property.
    /// </summary>
    public float? BeamAngleDegrees
    {
        get;
        init;
    }

    /// <summary>
    /// <c>Geometry.Beam.FieldAngle</c>: the angle between points at 10% of peak
    /// intensity. <see cref="BeamAngleDegrees"/> / <see cref="FieldAngleDegrees"/>
    /// derives the <e>Edge %</e> the projected beam's soft edge is modelled from.
    /// </summary>
    public float? FieldAngleDegrees
    {
        get;
        init;
    }

    /// <summary>
    /// <c>Geometry.Beam.PowerConsumption.LuminousFlux</c>, in lumens. Together
    /// with <see cref="BeamCount"/>, seeds the <e>Beam Intensity</e> property
    /// against the device's own photometry rather than against the 10 000 lm
    /// software default, and decides whether <see cref="IsGdtfDefault"/> holds.
    /// </summary>
    public float? LuminousFlux
    {
        get;
        init;
    }

    /// <summary>
    /// <c>Geometry.Beam.PowerConsumption.LampType</c>. Recorded rather than
    /// applied: the exposure control it once described is <c>prd_global</c>,
    /// which SG-HFX does not support, so the field only takes part in
    /// <see cref="IsGdtfDefault"/>.
    /// </summary>
    public string? LampType
    {
        get;
        init;
    }

    /// <summary>
    /// Number of <c>Geometry.Beam</c> geometries the file declares. A multi-cell
    /// tool exposes more than one beam; their optics are not averaged down to
    /// one, and the sheet seeds intensity per emitter from the combined flux.
    /// </summary>
    public int BeamCount
    {
        // The value can be zero when the file declares no beam; IsGdtfDefault treats zero as one
        // beam when it scales the flux.
        get;
        init;
    }

    /// <summary>
    /// Whether the optics are SG-HFX's own Wash/25/25/10 000 lm per beam/Discharge
    /// baseline, which is what a GDTF file reports when it declares no beam at all.
    /// Such captures seed nothing: the property is left at the UI default and its
    /// edited value stays authoritative.
    /// </summary>
    [JsonIgnore]
    public bool IsGdtfDefault => BeamType is null or DefaultBeamType
        && BeamAngleDegrees is null or DefaultBeamAngleDegrees
        && FieldAngleDegrees is null or DefaultFieldAngleDegrees
        && (LuminousFlux is null || LuminousFlux == DefaultLuminousFluxPerBeam * System.Math.Max(BeamCount, 1))
        && string.Equals(LampType ?? DefaultLampType, DefaultLampType, System.StringComparison.OrdinalIgnoreCase);
}
