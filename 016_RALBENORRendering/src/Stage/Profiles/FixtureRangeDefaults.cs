using RALBENOR.Data.Fixtures;

namespace RALBENOR.Rendering.Stage.Profiles;

/// <summary>
/// The angles used when the patch gives none.
/// </summary>
public static class FixtureRangeDefaults
{
	/// <summary>
	/// Full travel from one pan end to the other.
	/// </summary>
	public const float PanDegrees = 540f;

	public const float TiltDegrees = 270f;

	/// <summary>
	/// Multiplier in the atan-based narrowest and widest defaults below; changing it scales both
	/// together.
	/// </summary>
	public const double BeamSpread = 0.514;

	public const double NarrowestBeamScale = 0.6;

	public const double WidestBeamScale = 1.6;

	public const float SpotNarrowestBeamDegrees = 7f;

	public const float SpotWidestBeamDegrees = 49f;

	public const float WashNarrowestBeamDegrees = 8f;

	/// <summary>See <see cref="WashNarrowestBeamDegrees"/>.</summary>
	public const float WashWidestBeamDegrees = 55f;

	public const float ParBeamDegrees = 15f;

	public const float BeamHeadBeamDegrees = 3f;

	public const float BeamHeadWidestZoomDegrees = 40f;

	public const float StripBeamDegrees = 120f;

	public const float FresnelNarrowestBeamDegrees = 15f;

	/// <summary>See <see cref="FresnelNarrowestBeamDegrees"/>.</summary>
	public const float FresnelWidestBeamDegrees = 55f;

	public const float FixedFresnelBeamDegrees = 30f;

	public const float ProfileNarrowestBeamDegrees = 15f;

	/// <summary>See <see cref="ProfileNarrowestBeamDegrees"/>.</summary>
	public const float ProfileWidestBeamDegrees = 50f;

	public const float FixedProfileBeamDegrees = 26f;

	public const float FloodNarrowestBeamDegrees = 60f;

	/// <summary>See <see cref="FloodNarrowestBeamDegrees"/>.</summary>
	public const float FloodWidestBeamDegrees = 120f;

	/// <summary>See <see cref="FloodNarrowestBeamDegrees"/>.</summary>
	public const float FixedFloodBeamDegrees = 90f;

	public const float BlinderBeamDegrees = 50f;

	public const float FixedWashBeamDegrees = 20f;

	public const double SlowestStrobeHz = 1;

	public const double FastestStrobeHz = 20;

	/// <summary>
	/// Fraction of the open beam left when the iris is fully closed.
	/// </summary>
	public const float IrisClosedScale = 0.15f;

	public const float FocusSharpestEdgeSoftness = 0.05f;

	public const float FocusSoftestEdgeSoftness = 0.45f;

	public const float FrostFullEdgeSoftness = 0.5f;

	/// <summary>
	/// At full frost the beam angle grows by this fraction, so a 20 degree beam reaches 25.
	/// </summary>
	public const float FrostFullBeamAngleGain = 0.25f;

	public const int PrismFacets = 3;

	public const float GoboShakeDegrees = 8f;

	/// <summary>The revolution rate a spin reads as at full speed, in turns per second.</summary>
	public const float SpinRevolutionsPerSecond = 0.5f;

	/// <summary>
	/// Slowest spin as a fraction of full speed: 0.1 of half a turn per second gives one turn every
	/// 20 seconds.
	/// </summary>
	public const float SlowestSpinFraction = 0.1f;

	public const float SlowestShakeHz = 1f;

	public const float FastestShakeHz = 6f;

	public const float IndexDegrees = 360f;

	public const float SpotEdgeSoftness = 0.05f;

	public const float WashEdgeSoftness = 0.35f;

	public const float ParEdgeSoftness = 1f;

	/// <summary>
	/// Field angle as a multiple of the beam angle; a 7 degree spot has a field of about 8.05
	/// degrees.
	/// </summary>
	public const float SpotFieldAngleScale = 1.15f;

	public const float WashFieldAngleScale = 1.45f;

	public const float ParFieldAngleScale = 2.6f;

	/// <summary>
	/// Worked example: atan(0.05) is about 2.86 degrees, times 5 times 0.514 gives about 7.4
	/// degrees; atan(0.5) is about 26.57 degrees, giving about 68.3 for the widest.
	/// </summary>
	public static readonly float NarrowestBeamDegrees = (float)(BeamSpread * 5 * System.Math.Atan(0.05d) * 180 / System.Math.PI);

	/// <summary>See <see cref="NarrowestBeamDegrees"/>.</summary>
	public static readonly float WidestBeamDegrees = (float)(BeamSpread * 5 * System.Math.Atan(0.5d) * 180 / System.Math.PI);

	/// <summary>
	/// Full beam angle at which output reads as given; narrower beams brighten, up to
	/// MaxNarrowGain.
	/// </summary>
	public const float BrightnessReferenceFullAngleDegrees = 30f;

	public const float MaxNarrowGain = 4f;

	/// <summary>A spot - the unit spot.</summary>
	public const float SpotOutput = 1f;

	public const float WashOutput = .4f;

	public const float ParOutput = .1f;

	/// <summary>
	/// Tied to the spot so a beam head stays level with it if the unit spot output changes.
	/// </summary>
	public const float BeamHeadOutput = SpotOutput;

	public const float StripOutput = .02f;

	public const float PlaceholderOutput = .4f;

	public const float FresnelOutput = .2f;

	public const float FloodOutput = .6f;

	public const float ProfileOutput = .45f;

	public const float BlinderOutput = .35f;

	/// <summary>
	/// Lumens that the unit spot output of 1 stands for.
	/// </summary>
	public const float ReferenceSpotLumens = 26e3f;

	/// <summary>
	/// Lower bound on an output a library may give, as a fraction of the unit spot.
	/// </summary>
	public const float MinLibraryOutput = .01f;

	/// <summary>The strongest a library's output may be - see <see cref="MinLibraryOutput"/>.</summary>
	public const float MaxLibraryOutput = 4;

	/// <summary>
	/// A field angle must stay strictly wider than the beam angle; 1.02 keeps the two cones from
	/// coinciding.
	/// </summary>
	public const float MinFieldOverBeam = 1.02f;

	public const float MaxFieldOverBeam = 3;

	/// <summary>
	/// Beam angles read from a library are held to this range in degrees.
	/// </summary>
	public const float MinLibraryBeamDegrees = .5f;

	public const float MaxLibraryBeamDegrees = 120;

	/// <summary>
	/// Default warm white; the full-CTO colour below has the same values.
	/// </summary>
	public const byte WarmWhiteRed = 255;

	public const byte WarmWhiteGreen = 241;

	public const byte WarmWhiteBlue = 218;

	public const byte CtoFullRed = 255;

	/// <summary>See <see cref="CtoFullRed"/>.</summary>
	public const byte CtoFullGreen = 241;

	/// <summary>See <see cref="CtoFullRed"/>.</summary>
	public const byte CtoFullBlue = 218;

	/// <summary>
	/// The narrowest a fixture's beam gets at its tightest zoom or focus, by fixture type.
	/// </summary>
	public static float NarrowestBeamDegreesOf(FixtureKind kind)
		=> kind switch
		{
			FixtureKind.Spot => SpotNarrowestBeamDegrees,
			FixtureKind.Beam => BeamHeadBeamDegrees,
			FixtureKind.Wash or FixtureKind.Par or FixtureKind.Bar => WashNarrowestBeamDegrees,
			FixtureKind.Fresnel => FresnelNarrowestBeamDegrees,
			FixtureKind.Flood => FloodNarrowestBeamDegrees,
			FixtureKind.Blinder => BlinderBeamDegrees,
			FixtureKind.Profile => ProfileNarrowestBeamDegrees,
			_ => ParBeamDegrees,
		};

	/// <summary>
	/// The width a fixture's casing is drawn at when it has no measured range to read -
	/// a zoom-less fixture, or one whose range the patch leaves unread.
	/// </summary>
	public static float FixedBeamDegreesOf(FixtureKind kind)
		=> kind switch
		{
			FixtureKind.Spot => SpotNarrowestBeamDegrees,
			FixtureKind.Wash => FixedWashBeamDegrees,
			FixtureKind.Fresnel => FixedFresnelBeamDegrees,
			FixtureKind.Flood => FixedFloodBeamDegrees,
			FixtureKind.Blinder => BlinderBeamDegrees,
			FixtureKind.Profile => FixedProfileBeamDegrees,
			FixtureKind.Beam => BeamHeadBeamDegrees,
			FixtureKind.Strip => StripBeamDegrees,
			_ => ParBeamDegrees,
		};

	/// <summary>The widest a fixture's beam gets at its widest zoom or flood, by fixture type.</summary>
	public static float WidestBeamDegreesOf(FixtureKind kind)
		=> kind switch
		{
			FixtureKind.Spot => SpotWidestBeamDegrees,
			FixtureKind.Beam => BeamHeadWidestZoomDegrees,
			FixtureKind.Wash or FixtureKind.Par or FixtureKind.Bar => WashWidestBeamDegrees,
			FixtureKind.Fresnel => FresnelWidestBeamDegrees,
			FixtureKind.Flood => FloodWidestBeamDegrees,
			FixtureKind.Blinder => BlinderBeamDegrees,
			FixtureKind.Profile => ProfileWidestBeamDegrees,
			_ => ParBeamDegrees,
		};
}
