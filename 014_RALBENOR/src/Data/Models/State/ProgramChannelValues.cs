using System.Collections.Immutable;

using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Data.Models.State;

/// <summary>
/// Resolves values at channel level: override first, then <see cref="FaderState"/>,
/// then the home value, with a linked family palette taking over per attribute.
/// </summary>
public sealed class ProgramChannelValues
{
	/// <summary>
	/// The instance memoizes fader and link lookups against this program and these palettes, so it
	/// must be rebuilt when any of them change.
	/// </summary>
	private readonly ProgramState Program;
	private readonly IReadOnlyList<PaletteState> _palettes;
	private readonly IReadOnlyDictionary<Guid, FixtureRecord> _fixtures;
	private Dictionary<int, FaderState>? _fadersByAddress;
	private Dictionary<PaletteLinkKey, IReadOnlyDictionary<Guid, byte>>? _linkShares;

	public ProgramChannelValues(
		ProgramState program,
		IReadOnlyList<PaletteState> palettes,
		IReadOnlyDictionary<Guid, FixtureRecord> fixtures)
	{
		Program = program;
		_palettes = palettes;
		_fixtures = fixtures;
	}

	/// <summary>
	/// The value a channel takes against this version — same resolution as
	/// <see cref="Stored"/> (override, then fader, then home), with linked palette
	/// shares replacing the result.
	/// </summary>
	public FaderProgramData For(FixtureRecord fixture, ChannelRecord channel)
	{
		return For(fixture, channel, out _);
	}

	/// <summary>
	/// Same resolution as <see cref="For(FixtureRecord, ChannelRecord)"/>, additionally
	/// handing back the version's own stored value in the same pass.
	/// </summary>
	public FaderProgramData For(FixtureRecord fixture, ChannelRecord channel, out FaderProgramData stored)
	{
		// The stored value is always computed, so the out parameter holds the unlinked value even
		// when a palette share replaces the result.
		stored = Stored(fixture, channel);
		IReadOnlyDictionary<Guid, byte>? shares = LinkShares(
			fixture,
			ChannelKinds.PaletteFamily(channel.Metadata.Function));
		// A linked palette replaces only the value; other stored fields pass through unchanged
		// through the with-expression.
		if (shares == null || !shares.TryGetValue(channel.Id, out byte linkedValue))
		{
			return stored;
		}

		return stored with { Value = linkedValue };
	}

	/// <summary>
	/// The value stored for the channel: its override when set, else its fader state
	/// when one exists, else its home value — no palette link applied.
	/// </summary>
	public FaderProgramData Stored(FixtureRecord fixture, ChannelRecord channel)
	{
		// Overrides are keyed by channel id while fader states are keyed by DMX address, so an
		// override wins even when a fader sits on the same address.
		if (Program.Overrides.TryGetValue(channel.Id, out FaderProgramData? overridden))
		{
			return overridden;
		}

		if (FadersByAddress.TryGetValue(
			FaderState.DmxAddressOf(fixture, channel), out FaderState? fader))
		{
			return FaderProgramData.FromFaderState(fader);
		}

		return new FaderProgramData { Value = HomePosition.ForChannel(channel) };
	}

	/// <summary>
	/// What a linked intensity palette currently holds for the fixture's virtual
	/// dimmer. Null when the fixture has no intensity link or the link holds no
	/// share for its virtual dimmer.
	/// </summary>
	public byte? LinkedVirtualDimmer(FixtureRecord fixture)
	{
		IReadOnlyDictionary<Guid, byte>? shares = LinkShares(
			fixture, AttributeCategory.Intensity);
		return shares != null && shares.TryGetValue(
			VirtualDimmer.FaderId(fixture.Id), out byte linkedValue)
			? linkedValue
			: null;
	}

	/// <summary>
	/// The virtual dimmer level a fixture currently holds: its linked palette's
	/// intensity share when one is stored, else its stored effective value.
	/// </summary>
	public byte VirtualDimmerLevel(FixtureRecord fixture)
	{
		// A linked share of zero still wins, because only a missing share falls through to the
		// stored value.
		return LinkedVirtualDimmer(fixture)
			?? VirtualDimmer.Effective(Program.VirtualDimmerValues, fixture.Id);
	}

	/// <summary>
	/// Every virtual dimmer's current level, with each intensity-linked fixture's
	/// own link-resolved level layered over its stored value. Returns the stored
	/// dictionary itself when no linked level differs from it.
	/// </summary>
	public ImmutableDictionary<Guid, byte> VirtualDimmerLevels()
	{
		ImmutableDictionary<Guid, byte> stored = Program.VirtualDimmerValues;
		// With no links nothing can differ, so the stored dictionary is returned without a copy.
		if (Program.PaletteLinks.IsEmpty)
		{
			return stored;
		}

		ImmutableDictionary<Guid, byte>.Builder? builder = null;
		foreach (PaletteLinkKey key in Program.PaletteLinks.Keys)
		{
			// Links whose fixture is absent from the fixture map are skipped, and a builder is
			// created only on the first differing level, so unchanged input allocates nothing.
			if (key.Family == AttributeCategory.Intensity
				&& _fixtures.TryGetValue(key.FixtureId, out FixtureRecord? fixture)
				&& LinkedVirtualDimmer(fixture) is byte linked
				&& (!stored.TryGetValue(fixture.Id, out byte current) || current != linked))
			{
				(builder ??= stored.ToBuilder())[fixture.Id] = linked;
			}
		}

		return builder?.ToImmutable() ?? stored;
	}

	/// <summary>
	/// The per-channel share dictionary for the fixture's link on the given family,
	/// memoized per fixture and family. Null when the family is unlinked for the
	/// fixture.
	/// </summary>
	private IReadOnlyDictionary<Guid, byte>? LinkShares(
		FixtureRecord fixture, AttributeCategory family)
	{
		// A None family means the channel belongs to no palette family, so it can never be linked.
		if (Program.PaletteLinks.IsEmpty || family == AttributeCategory.None)
		{
			return null;
		}

		PaletteLinkKey linkKey = new PaletteLinkKey(fixture.Id, family);
		if (!Program.PaletteLinks.TryGetValue(linkKey, out Guid paletteId))
		{
			return null;
		}

		// A resolved share dictionary is cached per fixture and family; repeated channel lookups
		// on one fixture resolve the palette only once.
		_linkShares ??= [];
		if (!_linkShares.TryGetValue(linkKey, out IReadOnlyDictionary<Guid, byte>? shares))
		{
			_linkShares[linkKey] = shares = PaletteLinks.Resolve(
				_palettes, paletteId, family, fixture, _fixtures);
		}

		return shares;
	}

	/// <summary>
	/// Fader states indexed by DMX address, built on first stored-value lookup;
	/// the first state wins on a duplicated address.
	/// </summary>
	private Dictionary<int, FaderState> FadersByAddress
	{
		get
		{
			if (_fadersByAddress == null)
			{
				_fadersByAddress = new Dictionary<int, FaderState>(Program.States.Count);
				foreach (FaderState state in Program.States)
				{
					// TryAdd keeps the first state on a duplicated address instead of throwing.
					_fadersByAddress.TryAdd(state.DmxAddress, state);
				}
			}

			return _fadersByAddress;
		}
	}
}
