using System.Collections.Immutable;
using RALBENOR.Data.Fixtures.Gdtf;

namespace RALBENOR.Rendering.Stage.Profiles;

/// <summary>
/// The shader contract for one patched fixture — CONTRACTS §4.
/// </summary>
public sealed record FixtureProfile(
	Guid FixtureId,
	ChannelRef? Pan,
	ChannelRef? Tilt,
	float PanRangeDegrees,
	float TiltRangeDegrees,
	ChannelRef? Dimmer,
	ColourModel Colour,
	ImmutableArray<ChannelRef> ColourChannels,
	BeamCapabilities Beam,
	ChannelRef? Shutter,
	ImmutableArray<ShutterRange> ShutterRanges,
	bool HasVirtualDimmer,
	int RgbGroupCount,
	FixtureKind Kind,
	GdtfBeamData? LibraryBeam = null)
{
	/// <summary>
	/// How the fixture's beam is brought to life, derived from its <see cref="Kind"/> and gobo wheels. Computed rather than stored, so it follows the same
	/// JSON-restore and <c>with</c>-gesture paths as every other field — <see cref="LibraryBeam"/> is the exception, since it carries full-resolution geometry too
	/// large for the patch document.
	/// </summary>
	public BeamOptics Optics => BeamOptics.Of(Kind, !Beam.GoboWheels.IsDefaultOrEmpty, LibraryBeam);

	/// <summary>
	/// The light-emitting diodes <see cref="FixtureKind.LedBar"/> exposes as per-LED status rows, in pitch order.
	/// </summary>
	public ImmutableArray<LedCell> Cells { get; init; } = ImmutableArray<LedCell>.Empty;

	/// <summary>
	/// Where the fixture *starts* in the shared channel table — its absolute offset from channel zero. Every channel-index <i>field</i> on this record — <see
	/// cref="Pan"/>, <see cref="ColourChannels"/>, <see cref="StatusChannels"/>, and the rest — is fixture-RELATIVE, an offset from this base, so one profile
	/// shape serves a fixture at 7 as well as one at 71. Carried <i>separately</i> rather than hoisted into each
	/// <see cref="ChannelRef"/> because a fixture's channels are <i>contiguous</i> — eighteen references each carrying the same base is dead weight, and two
	/// consumers that ask a different question ("where do I upload this buffer?" versus "what does channel N mean inside a shader?") read it in different
	/// ways.
	/// </summary>
	public int FirstChannel { get; init; }

	/// <summary>
	/// How many contiguous DMX bytes the fixture occupies from <see cref="FirstChannel"/> — its stride in the channel table, so the shader reads
	/// <c>iChannel(uFirstChannel + nLocal)</c> rather than baking in an index that is right only at fixture 1.
	/// </summary>
	public int ChannelCount { get; init; }

	/// <summary>
	/// The output→input loopback status channels a <i>real</i> console publishes — the "what are my own faders doing" signal. Distinct from
	/// <see cref="Cells"/>, which is the per-LED <i>emission</i> status a fixture's own firmware reports about itself.
	/// </summary>
	public ImmutableArray<ChannelRef> StatusChannels { get; init; } = ImmutableArray<ChannelRef>.Empty;
}
